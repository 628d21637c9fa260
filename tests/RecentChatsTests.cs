/*
 * Writes transcript files the way Claude Code keeps them, one JSON object per line in a projects
 * folder named after the working folder. It then checks what RecentChats and the File menu make of
 * them: listing, order, titles, opening, continuing, deleting and choosing a folder. Transcript
 * sets each file's write time, and that time decides the order. User and Claude build the two
 * message shapes. OpenRecent handles the Recent chats dialog before clicking the menu, keeps the
 * dialog's rows and lets each test act on it.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace TalkCode.Tests;

public class RecentChatsTests : Ui
{
    // A transcript as Claude Code keeps it, last written at `when`.
    private static string Transcript(string folder, string id, DateTime when, params object[] lines)
    {
        // Every character that isn't an ASCII letter or digit becomes a hyphen, so /home/u/work
        // becomes -home-u-work.
        var dir = Path.Combine(Projects, Regex.Replace(folder, "[^A-Za-z0-9]", "-"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, id + ".jsonl");
        // Strings are written as they are, so a test can write a line that isn't JSON; other
        // objects are serialized.
        File.WriteAllLines(path, lines.Select(l => l as string ?? JsonConvert.SerializeObject(l)));
        // The time is set after writing, because writing the file would change it.
        File.SetLastWriteTime(path, when);
        return path;
    }

    /// <summary>
    /// content can be a plain string or an array of parts; meta lines are the ones the title search
    /// skips.
    /// </summary>
    private static object User(string folder, object content, bool meta = false) => new { type = "user", cwd = folder, isMeta = meta, message = new { role = "user", content } };

    private static object Claude(string text) => new { type = "assistant", message = new { role = "assistant", content = new[] { new { type = "text", text } } } };

    private string[] OpenRecent(Action<Form, ListBox> act)
    {
        // The handler runs during the Click below, so rows is filled by the time it is returned.
        var rows = Array.Empty<string>();
        Answer((d, _) =>
        {
            var list = Find<ListBox>("Recent chats", d);
            rows = list.Items.Cast<string>().ToArray();
            act(d, list);
        });
        Click("File", "Open a Recent Chat");
        return rows;
    }

    [Fact]
    public void Open_a_Recent_Chat_lists_every_chat_newest_first_and_carries_one_on()
    {
        Transcript(Work, "old", DateTime.Now.AddHours(-1), User(Work, "old one"), Claude("Hello."));
        Transcript(Path.Combine(Home, "elsewhere"), "new", DateTime.Now, User(Path.Combine(Home, "elsewhere"), "new one"));
        Start();
        var rows = OpenRecent((d, list) => { list.SelectedIndex = 1; Press(d, "Open"); });
        // A row starts with the title and the last part of the chat's folder; the newer chat from
        // the other folder comes first.
        Assert.StartsWith("new one, elsewhere, ", rows[0]);
        Assert.StartsWith("old one, " + Path.GetFileName(Work) + ", ", rows[1]);
        Hear("Opened: old one");
        Assert.Equal(new[] { "You: old one", "Claude: Hello." }, Rows);
        // The window title becomes the chat's title followed by the app name.
        Assert.Equal("old one - TalkCode", Form.Text);
        Say("and now");
        Assert.Equal("Claude: You said \"and now\". Mode: auto. Model: default.", Rows.Last());
        // The two lines written here plus the new message and its reply make four, so the chat
        // went on instead of starting over.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(Projects, Regex.Replace(Work, "[^A-Za-z0-9]", "-"), "old.jsonl")).Length);
    }

    [Fact]
    public void Delete_asks_first_and_refuses_the_open_chat()
    {
        var open = Transcript(Work, "open", DateTime.Now, User(Work, "open one"));
        var other = Transcript(Work, "other", DateTime.Now.AddHours(-1), User(Work, "other one"));
        Start();
        // Continuing makes "open" the open chat, and it is also the newest in the list.
        Click("File", "Continue the Last Chat");
        Hear("Continuing: open one");
        string refused = "", asked = "";
        var left = OpenRecent((d, list) =>
        {
            // The first Delete uses the row that is already selected, the open chat, so it is
            // refused in a box.
            Answer((box, text) => { refused = text; Press(box, "OK"); });
            Press(d, "Delete");
            Answer((box, text) => { asked = text; Press(box, "Yes"); });
            list.SelectedIndex = 1;
            // After the question is answered Yes, the other chat leaves the list while the dialog
            // stays open.
            Press(d, "Delete");
            Assert.Equal(new[] { "open one" }, list.Items.Cast<string>().Select(r => r.Split(',')[0]));
            // Cancel closes the dialog without opening anything.
            Press(d, "Cancel");
        });
        Assert.Contains("it can't be deleted", refused);
        Assert.Contains("delete the chat \"other one\"?", asked);
        Assert.True(File.Exists(open));
        Assert.False(File.Exists(other));
        Hear("Chat deleted.");
    }

    [Fact]
    public void With_no_chats_Open_and_Continue_say_so()
    {
        Start();
        Click("File", "Continue the Last Chat");
        Hear("There are no chats in this folder yet.");
        var shown = "";
        Answer((d, text) => { shown = text; Press(d, "OK"); });
        Click("File", "Open a Recent Chat");
        Assert.Contains("There are no saved chats yet.", shown);
    }

    [Fact]
    public void Continue_the_Last_Chat_opens_the_newest_chat_of_this_folder()
    {
        Transcript(Work, "older", DateTime.Now.AddHours(-2), User(Work, "older"));
        Transcript(Work, "newer", DateTime.Now.AddHours(-1), User(Work, "newer"), Claude("Yes."));
        // This chat is the newest of all but lives in another folder, so Continue passes it over.
        Transcript(Home, "elsewhere", DateTime.Now, User(Home, "elsewhere"));
        Start();
        Click("File", "Continue the Last Chat");
        Hear("Continuing: newer");
        Assert.Equal(new[] { "You: newer", "Claude: Yes." }, Rows);
    }

    [Fact]
    public void Choose_the_Folder_saves_it_and_the_next_chat_runs_there()
    {
        var chosen = Path.Combine(Home, "chosen");
        Directory.CreateDirectory(chosen);
        Start();
        Answer((d, _) =>
        {
            // Mono's folder dialog: its tree takes the path as a user's clicks would.
            var tree = All(d).OfType<TreeView>().Single();
            tree.GetType().GetProperty("SelectedPath")!.SetValue(tree, chosen);
            Press(d, "OK");
        });
        Click("File", "Choose the Folder");
        Hear("Claude now works in " + chosen + ". New chat.");
        // The chosen folder is saved as the Folder setting right away.
        Assert.Equal(chosen, Setting<string>("Folder"));
        Say("here");
        // The new chat's transcript is found under the chosen folder, titled by its first message.
        Assert.Equal("here", RecentChats.For(chosen, 1).Single().Title);
    }

    [Fact]
    public void A_chat_whose_folder_is_gone_goes_on_in_the_chosen_folder()
    {
        var gone = Path.Combine(Home, "gone");
        // The transcript names a folder that was never created.
        Transcript(gone, "lost", DateTime.Now, User(gone, "lost one"), Claude("Still here."));
        Start();
        OpenRecent((d, _) => Press(d, "Open"));
        Hear("Opened: lost one");
        // The chat opens, but the status still names the chosen folder, where the next message
        // runs.
        Assert.Equal("Ready. Claude works in " + Work + ".", Status);
        Say("go on");
        Assert.Equal("Claude: You said \"go on\". Mode: auto. Model: default.", Rows.Last());
    }

    [Fact]
    public void Titles_order_and_messages_follow_the_transcripts_and_the_app()
    {
        // The meta line is skipped. The text part's spaces collapse, so "  Fix\nthe   build  "
        // becomes "Fix the build". The tool result line is not a message.
        Transcript(Work, "tools", DateTime.Now.AddHours(-1),
            User(Work, "<command>meta</command>", meta: true),
            User(Work, new[] { new { type = "text", text = "  Fix\nthe   build  " } }),
            Claude("On it."),
            User(Work, new[] { new { type = "tool_result", text = "output" } }),
            Claude("Fixed."));
        // A first message of 100 letters gives a title of its first 80 and "...".
        Transcript(Work, "long", DateTime.Now.AddHours(-2), User(Work, new string('a', 100)));
        Transcript(Work, "app", DateTime.Now, User(Work, "from the app"));
        // This chat has no user message and the next is broken JSON, so neither is listed: five
        // transcripts give three chats.
        Transcript(Work, "silent", DateTime.Now, Claude("No one asked."));
        Transcript(Work, "broken", DateTime.Now, "{ not json");
        // The session record sits in a nested folder under ApplicationData. Its cliSessionId ties
        // it to the "app" transcript, whose title and archived flag it supplies.
        var sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code-sessions", "deep");
        Directory.CreateDirectory(sessions);
        File.WriteAllText(Path.Combine(sessions, "local_1.json"), """{"cliSessionId":"app","title":"Named in the app","isArchived":true}""");

        var chats = RecentChats.All();
        // Newest first: "app" was written now, "tools" an hour ago and "long" two hours ago.
        Assert.Equal(new[] { "Named in the app", "Fix the build", new string('a', 80) + "..." }, chats.Select(c => c.Title));
        Assert.Equal(new[] { true, false, false }, chats.Select(c => c.Archived));
        // Messages keep the raw text, unlike the title, and leave out the tool result.
        Assert.Equal(new[] { ("You", "  Fix\nthe   build  "), ("Claude", "On it."), ("Claude", "Fixed.") }, RecentChats.Messages(chats[1]));
        // The folder matches despite different case and a trailing slash.
        Assert.Equal("app", RecentChats.For(Work.ToUpperInvariant() + "/", 1).Single().Id);
    }
}
