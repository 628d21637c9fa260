/*
 * Drives the main window through the Ui helpers the way a user would: typing, pressing keys,
 * clicking menu paths and waiting to hear spoken text. It then checks the conversation rows, the
 * speech and the transcript files that result. The last two tests use ClaudeSession directly. One
 * runs a session that ends in an error and watches its events. The other feeds stream-json lines
 * into Read and checks how each line becomes a plain ClaudeEvent. Most tests call Start first; the
 * sign-in and PATH tests change the login file or PATH before the window opens.
 */
using System.Collections.Concurrent;
using Xunit;

namespace TalkCode.Tests;

public class ChatTests : Ui
{
    [Fact]
    public void Enter_sends_and_the_reply_is_shown_and_spoken()
    {
        Start();
        Type("hello");
        Key(Keys.Enter);
        // Hearing "Claude finished." first means the turn is over by the time Rows is read.
        Hear("Claude finished.");
        // The expected reply repeats the message, the mode and the model, so this row also checks
        // that auto and default went out with the message.
        Assert.Equal(new[] { "You: hello", "Claude: You said \"hello\". Mode: auto. Model: default." }, Rows);
        Hear("Sent.");
        Hear("You said \"hello\". Mode: auto. Model: default.");
    }

    [Fact]
    public void Steps_failed_steps_and_problems_reach_the_conversation()
    {
        Start();
        // Speak Claude's Steps starts off, so this click turns it on; that is why the Running step
        // is heard below.
        Click("Options", "Speak Claude's Steps");
        Say("run echo hi; false");
        // One command gives three rows in order: a Step row naming the command, a Step failed row
        // with its output, and Claude's reply.
        Assert.Equal(new[] { "You: run echo hi; false", "Step: Running: echo hi; false", "Step failed: hi", "Claude: The command failed: hi" }, Rows);
        Hear("Running: echo hi; false");
        // With the login file gone, the next message becomes a Problem row that is also spoken.
        File.Delete(Login);
        Say("again");
        Assert.StartsWith("Problem: Not signed in.", Rows.Last());
        Hear("Problem: Not signed in.");
    }

    [Fact]
    public void Empty_and_second_messages_are_refused_and_Stop_keeps_the_chat()
    {
        Start();
        // With nothing running, Stop only speaks a notice and adds no row.
        Click("Chat", "Stop Claude");
        Hear("Claude isn't working on anything.");
        Click("Chat", "Send");
        Hear("Type a message first.");
        Type("run sleep 30");
        Click("Chat", "Send");
        // Waiting for the step row makes sure the turn is under way, so the second Send meets a
        // working Claude and is refused.
        Until(() => Rows.Contains("Step: Running: sleep 30"), "the step");
        Type("more");
        Click("Chat", "Send");
        Hear("Claude is still working. Press Escape to stop it first.");
        // Escape stops the running turn, and "Claude finished." is still heard after "Stopping
        // Claude.".
        Key(Keys.Escape);
        Hear("Stopping Claude.");
        Hear("Claude finished.");
        Say("more");
        Assert.Equal("Claude: You said \"more\". Mode: auto. Model: default.", Rows.Last());
        // A single transcript after the stopped turn and the next message shows that both went to
        // the same session.
        Assert.Single(Directory.GetFiles(Projects, "*.jsonl", SearchOption.AllDirectories));
    }

    [Fact]
    public void Repeat_What_s_Happening_and_Copy_speak_about_the_chat()
    {
        Start();
        Click("Chat", "Repeat Claude's Last Reply");
        Hear("Claude hasn't replied yet.");
        Click("Chat", "Copy the Selected Message");
        Hear("Select a message first.");
        Say("hello");
        Click("Chat", "Repeat Claude's Last Reply");
        // The reply is counted twice: it was spoken when it arrived and again by Repeat.
        Assert.Equal(2, Count("You said \"hello\". Mode: auto. Model: default."));
        Click("Chat", "What's Happening");
        // The spoken state joins the waiting state, the last event, the next step, the folder and
        // the mode in one line.
        Hear("Claude is waiting for you. Claude finished. Type your next message. Folder: " + Work + ". Mode: auto.");
        Find<ListBox>("Conversation").SelectedIndex = 0;
        Click("Chat", "Copy the Selected Message");
        Hear("Copied.");
        // Only the message text reaches the clipboard, without the "You: " shown in the row.
        Assert.Equal("hello", Clipboard.GetText());
    }

    [Fact]
    public void The_chosen_mode_and_model_reach_the_next_message_of_the_same_chat()
    {
        Start();
        Say("one");
        Click("Options", "What Claude May Do", "Plan only");
        Click("Options", "Model", "Opus");
        Say("two");
        // The second reply carries the new mode and model, and the single transcript shows the
        // same chat went on.
        Assert.Equal("Claude: You said \"two\". Mode: plan. Model: opus.", Rows.Last());
        Assert.Single(Directory.GetFiles(Projects, "*.jsonl", SearchOption.AllDirectories));
    }

    [Fact]
    public void Speak_Replies_and_Enter_Sends_off_are_obeyed()
    {
        Start();
        // Replies are spoken at start, so this click turns them off.
        Click("Options", "Speak Claude's Replies");
        Say("quiet");
        Assert.StartsWith("Claude: You said \"quiet\"", Rows.Last());
        Assert.DoesNotContain("You said", Spoken.ToString());
        // With Enter Sends off, Enter leaves the text in the box, and "Sent." stays at the one
        // count from the quiet message.
        Click("Options", "Enter Sends");
        Type("not yet");
        Key(Keys.Enter);
        Assert.Equal("not yet", Find<TextBox>("Message to Claude").Text);
        Assert.Equal(1, Count("Sent."));
    }

    [Fact]
    public void Not_signed_in_asks_at_start_and_File_Sign_In_signs_in()
    {
        File.Delete(Login);
        var asked = "";
        // waitForWelcome is false because a sign-in question opens instead of the usual start.
        Start(waitForWelcome: false);
        // Answer handles the dialog that opens next; here it keeps the question text and agrees to
        // sign in.
        Answer((d, text) => { asked = text; Press(d, "Yes"); });
        Until(() => File.Exists(Login), "the sign-in");
        Assert.Contains("Sign in now?", asked);
        Assert.Equal("Not signed in. Use File, Sign In.", Status);
        File.Delete(Login);
        // With the file gone again, File, Sign In writes it again.
        Click("File", "Sign In");
        Until(() => File.Exists(Login), "the sign-in");
    }

    [Fact]
    public void Without_claude_on_PATH_sign_in_and_send_say_what_went_wrong()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Claude can't be found on this PATH, so starting it fails; the finally block puts PATH
        // back for the other tests.
        Environment.SetEnvironmentVariable("PATH", "/nowhere");
        try
        {
            var failure = "";
            Start(waitForWelcome: false);
            // The outer handler sets up the inner one before pressing Yes, so the box that reports
            // the failed sign-in is caught and its text kept.
            Answer((d, _) =>
            {
                Answer((box, text) => { failure = text; Press(box, "OK"); });
                Press(d, "Yes");
            });
            Until(() => failure != "", "the failure");
            Type("hi");
            Click("Chat", "Send");
            Assert.Equal("You: hi", Rows[0]);
            // Sending still adds the user's row, and the failure becomes the next row as a
            // Problem.
            Assert.StartsWith("Problem: ", Rows[1]);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void A_claude_that_fails_with_a_message_is_a_problem()
    {
        // The queue is concurrent because events may arrive off the test thread while Until reads
        // them.
        var events = new ConcurrentQueue<ClaudeEvent>();
        // The session id "gone" names no conversation, so Claude's own error text becomes an error
        // event between started and finished.
        using var session = new ClaudeSession(Work, "gone");
        session.Event += events.Enqueue;
        session.Send("hi");
        Until(() => events.Any(e => e.Kind == "finished"), "the end");
        Assert.Equal(new[] { "started ", "error No conversation found with session ID: gone", "finished " }, events.Select(e => e.Kind + " " + e.Text));
        Assert.False(session.Working);
    }

    [Fact]
    public void Stream_json_lines_become_plain_events()
    {
        var events = new List<ClaudeEvent>();
        // Read is called directly, so the parsing is checked without running Claude.
        var session = new ClaudeSession(Work, null);
        session.Event += events.Add;
        // Each kind of line maps in its own way. A line that isn't JSON gives nothing, and init
        // gives the session id. Text gives a reply. Tools become steps: Read and Write show only
        // the file name, Glob shows its pattern, and other tools show their name. A tool result
        // that fails gives stepFailed with the text from its content. A failed result gives an
        // error with its subtype, and a successful result adds no event.
        foreach (var line in new[]
        {
            "not json",
            """{"type":"system","subtype":"init","session_id":"abc"}""",
            """{"type":"assistant","message":{"content":[{"type":"text","text":"Hi"},{"type":"tool_use","name":"Read","input":{"file_path":"/src/App.cs"}},{"type":"tool_use","name":"Write","input":{"file_path":"/src/B.cs"}},{"type":"tool_use","name":"Glob","input":{"pattern":"*.cs"}},{"type":"tool_use","name":"WebFetch","input":{}}]}}""",
            """{"type":"user","message":{"content":[{"type":"tool_result","content":"fine"},{"type":"tool_result","is_error":true,"content":[{"type":"text","text":"boom"}]}]}}""",
            """{"type":"result","is_error":true,"subtype":"error_max_turns"}""",
            """{"type":"result","is_error":false,"result":"done"}""",
        })
            session.Read(line);
        Assert.Equal("abc", session.SessionId);
        Assert.Equal(new[] { "session abc", "reply Hi", "step Reading App.cs", "step Changing B.cs", "step Searching for *.cs", "step Using WebFetch", "stepFailed boom", "error error_max_turns" },
            events.Select(e => e.Kind + " " + e.Text));
    }
}
