using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows.Forms.Automation;

namespace TalkCode;

// Speaks through the screen reader that's running (JAWS, NVDA, Narrator or any other), or the
// Windows voice if none is.
public static class ScreenReader
{
    private const uint SPI_GETSCREENREADER = 0x0046;
    private static SpeechSynthesizer? _voice;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

    // interrupt cuts off what is being said; otherwise the text waits its turn.
    public static void Speak(Control owner, string text, bool interrupt = true)
    {
        if (SystemParametersInfo(SPI_GETSCREENREADER, 0, out var running, 0) && running)
        {
            Notify(owner, text, interrupt);
            return;
        }
        _voice ??= new SpeechSynthesizer();
        if (interrupt) _voice.SpeakAsyncCancelAll();
        _voice.SpeakAsync(text);
    }

    // Screen readers read UI Automation notifications. This call stands alone because Mono's
    // Windows Forms has no RaiseAutomationNotification and its JIT can't compile a method that holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Notify(Control owner, string text, bool interrupt) =>
        owner.AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other,
            interrupt ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.ImportantAll, text);
}
