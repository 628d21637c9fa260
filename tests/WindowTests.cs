/*
 * Checks the main window itself. That covers the start state, options that are saved and read back
 * at the next start, and New Chat. It also covers moving focus between the message box, the
 * conversation list and the reading box, the keys help, and closing while a turn is running.
 */
using System.Reflection;
using Xunit;

namespace TalkCode.Tests;

public class WindowTests : Ui
{
    [Fact]
    public void Starts_with_a_new_chat_ready_in_the_chosen_folder()
    {
        Start();
        Assert.Equal("Ready. Claude works in " + Work + ".", Status);
        Assert.Empty(Rows);
    }

    [Fact]
    public void Options_are_saved_at_once_and_there_at_the_next_start()
    {
        Start();
        Click("Options", "What Claude May Do", "Plan only");
        // Changing an option speaks that it applies from the next message.
        Hear("Changed. It applies to your next message.");
        Click("Options", "Model", "Haiku");
        Click("Options", "Speak Claude's Steps");
        Assert.Equal("plan", Setting<string>("PermissionMode"));
        Assert.Equal("haiku", Setting<string>("Model"));
        Assert.True(Setting<bool>("SpeakSteps"));

        Form.Close();
        // Clearing AppSettings' private static _current makes the second Start load the settings
        // again instead of reusing those from the first.
        typeof(AppSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Start();
        // Options is the third menu and What Claude May Do its first item; each mode item keeps
        // its value in Tag.
        var options = (ToolStripMenuItem)Form.MainMenuStrip.Items[2];
        var mode = (ToolStripMenuItem)options.DropDownItems[0];
        Assert.Equal("plan", mode.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Checked).Tag);
        Assert.True(options.DropDownItems.Cast<ToolStripItem>().OfType<ToolStripMenuItem>().Single(i => i.Text.Contains("S&teps")).Checked);
    }

    [Fact]
    public void New_chat_clears_the_conversation_and_starts_another_session()
    {
        Start();
        Say("first");
        Click("File", "New Chat");
        Hear("New chat.");
        Assert.Empty(Rows);
        Say("second");
        // Two transcripts show that New Chat started a second session.
        Assert.Equal(2, Directory.GetFiles(Projects, "*.jsonl", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void F6_Enter_and_Escape_move_between_the_boxes_and_the_selected_message_is_read()
    {
        Start();
        Say("hello");
        var list = Find<ListBox>("Conversation");
        var reader = Find<TextBox>("Reading box");
        Key(Keys.F6);
        Assert.True(list.Focused);
        list.SelectedIndex = 0;
        // The reading box shows the speaker, a blank line and then the text, joined with CRLF.
        Assert.Equal("You:\r\n\r\nhello", reader.Text);
        // Enter moves from the list to the reading box, Escape moves back, and Shift+F6 returns to
        // the message box.
        Key(Keys.Enter);
        Assert.True(reader.Focused);
        Key(Keys.Escape);
        Assert.True(list.Focused);
        Key(Keys.F6 | Keys.Shift);
        Assert.True(Find<TextBox>("Message to Claude").Focused);
        Click("Chat", "Go to the Reading Box");
        Assert.True(reader.Focused);
    }

    [Fact]
    public void Help_Keys_shows_the_keys()
    {
        Start();
        var shown = "";
        Answer((d, text) => { shown = text; Press(d, "OK"); });
        Click("Help", "Keys");
        Assert.StartsWith("TalkCode keys: Enter: send your message", shown);
    }

    [Fact]
    public void Exit_closes_the_window_and_ends_the_running_turn_quietly()
    {
        Start();
        Type("run sleep 1");
        Click("Chat", "Send");
        Until(() => Rows.Contains("Step: Running: sleep 1"), "the step");
        Click("File", "Exit");
        Until(() => Form.IsDisposed, "the window to close");
        // The pause outlasts the one-second command, and DoEvents runs anything still queued, so a
        // late finish would be counted.
        Thread.Sleep(1500);
        Application.DoEvents();
        Assert.Equal(0, Count("Claude finished."));
        // The turn was ended: Claude's reply never reached the transcript.
        Assert.Single(File.ReadAllLines(Directory.GetFiles(Projects, "*.jsonl", SearchOption.AllDirectories).Single()));
    }
}
