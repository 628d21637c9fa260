// Stand-in for System.Speech's voice, which Mono on Linux lacks: each text it is given to say is
// written to standard output as one line, "Voice: <text>".
using System;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer
    {
        public void SpeakAsync(string text)
        {
            Console.Out.WriteLine("Voice: " + text);
            Console.Out.Flush();
        }

        // What's said is written at once, so nothing is left to cancel.
        public void SpeakAsyncCancelAll() { }
    }
}
