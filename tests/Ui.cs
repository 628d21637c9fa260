using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

// One window at a time: the settings and the chats on disk are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalkCode.Tests;

// Drives the real MainForm as a user does and hears what it speaks (the voice stand-in writes
// "Voice: <text>" to Console.Out). HOME is a fresh folder for the whole run.
public abstract class Ui : IDisposable
{
    protected static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    protected static readonly string Projects = Path.Combine(Home, ".claude", "projects");
    protected static readonly string Login = Path.Combine(Home, ".claude", ".credentials.json");
    protected readonly string Work = Path.Combine(Home, "work" + Guid.NewGuid().ToString("N").Substring(0, 6));
    protected readonly StringWriter Spoken = new();
    protected MainForm Form = null!;

    protected Ui()
    {
        if (Directory.Exists(Projects)) Directory.Delete(Projects, true);
        Directory.CreateDirectory(Projects);
        Directory.CreateDirectory(Work);
        File.WriteAllText(Login, "{}");
        var s = AppSettings.Current;
        (s.PermissionMode, s.Model, s.SpeakReplies, s.SpeakSteps, s.SoundWhenFinished, s.EnterSends, s.Folder) = ("auto", "", true, false, false, true, Work);
        Console.SetOut(Spoken);
    }

    // Opens the window and waits for its start: the welcome when signed in, the sign-in question when not.
    protected void Start(bool waitForWelcome = true)
    {
        // xunit's own context would send the form's awaits to other threads.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new MainForm();
        Form.Show();
        if (waitForWelcome) Hear("TalkCode. Type your message");
    }

    protected void Until(Func<bool> done, string what)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("Waited for " + what + ". Heard:\n" + Spoken);
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    protected void Hear(string text) => Until(() => Spoken.ToString().Contains("Voice: " + text), "\"" + text + "\"");

    protected string Status => Form.Controls.OfType<StatusStrip>().Single().Items[0].Text;

    protected string[] Rows => Find<ListBox>("Conversation").Items.Cast<object>().Select(i => i.ToString()).ToArray();

    protected T Find<T>(string name, Control? within = null) where T : Control =>
        All(within ?? Form).OfType<T>().First(c => c.AccessibleName == name);

    protected static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // Clicks a menu item found by its text, as "File", "New Chat".
    protected void Click(params string[] path)
    {
        ToolStripItemCollection items = Form.MainMenuStrip.Items;
        ToolStripMenuItem item = null!;
        foreach (var text in path)
        {
            item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "").StartsWith(text));
            items = item.DropDownItems;
        }
        item.PerformClick();
    }

    // Presses a key in the focused box: the form's command keys first, then the box's KeyDown.
    protected void Key(Keys keys)
    {
        var args = new object[] { new Message(), keys };
        if ((bool)Form.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, args)) return;
        var box = All(Form).Last(c => c.Focused);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, new object[] { new KeyEventArgs(keys) });
    }

    protected void Type(string text)
    {
        var box = Find<TextBox>("Message to Claude");
        box.Focus();
        box.Text = text;
    }

    // Types a message, sends it, and waits for Claude to finish.
    protected void Say(string text)
    {
        var finished = Count("Claude finished.");
        Type(text);
        Click("Chat", "Send");
        Until(() => Count("Claude finished.") > finished, "Claude to finish");
    }

    protected int Count(string text) => Spoken.ToString().Split('\n').Count(l => l.Trim() == "Voice: " + text);

    // Answers the next dialog that opens: act gets it and what it says, once it is up.
    protected void Answer(Action<Form, string> act)
    {
        var known = Application.OpenForms.Cast<Form>().ToList();
        // A timer, not a stream of posted calls, so that the dialog's own loop can end.
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !known.Contains(f)) is not { } d) return;
            timer.Dispose();
            act(d, Shown(d));
        };
        timer.Start();
    }

    // A message box under Mono draws its text itself, so it is read from the box's fields.
    private static string Shown(Form d) => d.Text + ": " + string.Join(" ", d.GetType()
        .GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(d)));

    protected static void Press(Form d, string button) => All(d).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();

    protected static T Setting<T>(string name) =>
        JObject.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkCode", "settings.json")))[name]!.ToObject<T>()!;

    public void Dispose()
    {
        if (Form is { IsDisposed: false }) Form.Close();
        Application.DoEvents();
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }
}
