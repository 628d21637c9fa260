/*
 * Builds the main window and wires its keys and menus to the chat methods of the other part of
 * this class. The window stacks three panes: the conversation list, a read-only reading box and
 * the message box. It also has a status strip and a menu bar. Keyboard handlers move focus between
 * the panes, and Escape stops Claude while it works. When the form is first shown it opens a new
 * chat, then checks sign-in on a worker thread and offers to sign in. The one _session field is
 * shared by the menu, the key handlers and closing; it is replaced when a chat opens or settings
 * change, and disposed when the form closes.
 */
namespace TalkCode;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each entry is an Item whose ToString gives a one-line preview; selecting an entry fills the
    /// reading box with the full text.
    /// </summary>
    private readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        HorizontalScrollbar = true,
        AccessibleName = "Conversation",
    };

    /// <summary>
    /// Holds the whole text of the selected message, so long replies can be read line by line
    /// without being edited.
    /// </summary>
    private readonly TextBox _reader = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = SystemColors.Window,
        AccessibleName = "Reading box",
    };

    /// <summary>
    /// AcceptsReturn lets Enter reach PromptKeyDown, which decides whether Enter sends or makes a
    /// new line.
    /// </summary>
    private readonly TextBox _prompt = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        AccessibleName = "Message to Claude",
    };

    private readonly StatusStrip _statusStrip = new();
    /// <summary>
    /// Spring makes the label take all the strip's free width, so long status text isn't cut short
    /// early.
    /// </summary>
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private ClaudeSession? _session;
    /// <summary>
    /// Empty until the first reply of the current chat; Ctrl+R speaks it.
    /// </summary>
    private string _lastReply = "";
    /// <summary>
    /// Shared settings; each handler that changes one saves at once.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Current;

    public MainForm()
    {
        Text = "TalkCode";
        // Keeps the form's current font if the system gives no message box font.
        Font = System.Drawing.SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(1000, 760);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        // Conversation over reading box over message box.
        var top = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330, TabStop = false };
        // Nested split: the reading box above the message box, both below the conversation.
        var bottom = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 220, TabStop = false };
        top.Panel1.Controls.Add(_list);
        bottom.Panel1.Controls.Add(_reader);
        bottom.Panel2.Controls.Add(_prompt);
        top.Panel2.Controls.Add(bottom);
        _statusStrip.Items.Add(_status);
        // The Fill split is added before the two strips, so the docked strips take their edges
        // first and the split fills what is left.
        Controls.Add(top);
        Controls.Add(_statusStrip);
        MainMenuStrip = BuildMenu();
        Controls.Add(MainMenuStrip);

        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        _list.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops Enter from going any further once focus has moved to the
            // reading box.
            if (e.KeyCode == Keys.Enter) { _reader.Focus(); e.Handled = e.SuppressKeyPress = true; }
        };
        _prompt.KeyDown += PromptKeyDown;
        _reader.KeyDown += (_, e) =>
        {
            // Escape goes back to the list only while Claude is idle; while it works,
            // ProcessCmdKey takes Escape first and stops Claude.
            if (e.KeyCode == Keys.Escape && !(_session?.Working ?? false)) { _list.Focus(); e.Handled = true; }
        };

        Shown += async (_, _) =>
        {
            NewChat(speak: false);
            _prompt.Focus();
            // The sign-in check runs on the thread pool so the window stays responsive; the await
            // resumes on the UI thread before any message box is shown.
            if (await Task.Run(ClaudeSession.SignedIn) == false)
            {
                SetStatus("Not signed in. Use File, Sign In.");
                if (MessageBox.Show(this,
                        "TalkCode needs you to sign in once, with an Anthropic Console account. That gives TalkCode its own API key: you pay Anthropic only for what you use. If you don't have an account, you can make one on the sign-in page.\n\nSign in now? A window opens and your browser shows the Anthropic sign-in page.",
                        "TalkCode", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    SignIn();
            }
            else
            {
                ScreenReader.Speak(this, "TalkCode. Type your message and press Enter.");
            }
        };
        // Ends the session's work with the window.
        FormClosed += (_, _) => _session?.Dispose();
    }

    /// <summary>
    /// Each Command item carries a shortcut key, so these keys work from any pane of the form.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var bar = new MenuStrip();

        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.AddRange(new ToolStripItem[]
        {
            Command("&New Chat", Keys.Control | Keys.N, () => NewChat()),
            Command("&Open a Recent Chat...", Keys.Control | Keys.O, OpenRecent),
            Command("Continue the &Last Chat", Keys.Control | Keys.L, ContinueLast),
            Command("Choose the &Folder Claude Works In...", Keys.Control | Keys.Shift | Keys.O, ChooseFolder),
            new ToolStripSeparator(),
            Command("Sign &In (Anthropic Console Account)...", Keys.None, SignIn),
            new ToolStripSeparator(),
            Command("E&xit", Keys.Alt | Keys.F4, Close),
        });

        var chat = new ToolStripMenuItem("&Chat");
        chat.DropDownItems.AddRange(new ToolStripItem[]
        {
            Command("&Send", Keys.Control | Keys.Enter, Send),
            Command("S&top Claude", Keys.Control | Keys.OemPeriod, StopClaude),
            Command("&Repeat Claude's Last Reply", Keys.Control | Keys.R, () => ScreenReader.Speak(this, _lastReply.Length > 0 ? _lastReply : "Claude hasn't replied yet.")),
            Command("&What's Happening", Keys.Control | Keys.W, SayStatus),
            Command("&Copy the Selected Message", Keys.Control | Keys.Shift | Keys.C, CopySelected),
            new ToolStripSeparator(),
            Command("Go to the C&onversation", Keys.Control | Keys.D1, () => _list.Focus()),
            Command("Go to the Rea&ding Box", Keys.Control | Keys.D2, () => _reader.Focus()),
            Command("Go to the &Message Box", Keys.Control | Keys.D3, () => _prompt.Focus()),
        });

        var options = new ToolStripMenuItem("&Options");
        var perm = new ToolStripMenuItem("&What Claude May Do");
        // Each item keeps its mode in Tag; a click checks only the item whose Tag matches, so
        // exactly one mode shows as chosen.
        foreach (var (mode, label) in new[]
        {
            ("auto", "&Auto: Claude goes ahead with safe actions (recommended)"),
            ("acceptEdits", "&Change files, but run no commands without asking"),
            ("plan", "&Plan only: Claude explains, changes nothing"),
            ("bypassPermissions", "&Everything, without checks (careful)"),
        })
        {
            var item = new ToolStripMenuItem(label) { Checked = _settings.PermissionMode == mode, Tag = mode };
            item.Click += (_, _) =>
            {
                _settings.PermissionMode = mode;
                _settings.Save();
                foreach (ToolStripMenuItem sibling in perm.DropDownItems) sibling.Checked = (string?)sibling.Tag == mode;
                // Restart rebuilds an idle session with the same id, so the saved mode takes
                // effect on the next message.
                Restart();
                ScreenReader.Speak(this, "Changed. It applies to your next message.");
            };
            perm.DropDownItems.Add(item);
        }

        var model = new ToolStripMenuItem("&Model");
        // An empty id is the Default item; ids are matched the same way as the permission modes
        // above.
        foreach (var (id, label) in new[] { ("", "&Default"), ("opus", "&Opus"), ("sonnet", "&Sonnet"), ("fable", "&Fable"), ("haiku", "&Haiku") })
        {
            var item = new ToolStripMenuItem(label) { Checked = _settings.Model == id, Tag = id };
            item.Click += (_, _) =>
            {
                _settings.Model = id;
                _settings.Save();
                foreach (ToolStripMenuItem sibling in model.DropDownItems) sibling.Checked = (string?)sibling.Tag == id;
                Restart();
                ScreenReader.Speak(this, "Changed. It applies to your next message.");
            };
            model.DropDownItems.Add(item);
        }

        // Check items save settings on every toggle, so no separate save step is needed.
        options.DropDownItems.AddRange(new ToolStripItem[]
        {
            perm,
            model,
            new ToolStripSeparator(),
            Check("Speak Claude's &Replies", () => _settings.SpeakReplies, v => _settings.SpeakReplies = v),
            Check("Speak Claude's S&teps", () => _settings.SpeakSteps, v => _settings.SpeakSteps = v),
            Check("&Sound When Claude Finishes", () => _settings.SoundWhenFinished, v => _settings.SoundWhenFinished = v),
            Check("&Enter Sends (Shift+Enter for a New Line)", () => _settings.EnterSends, v => _settings.EnterSends = v),
        });

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Command("&Keys", Keys.F1, () => MessageBox.Show(this, HelpText, "TalkCode keys")));

        bar.Items.AddRange(new ToolStripItem[] { file, chat, options, help });
        return bar;
    }

    private void PromptKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+Enter and Ctrl+Enter fall through here: Shift+Enter inserts a new line, and
        // Ctrl+Enter reaches the Send menu shortcut instead.
        if (e.KeyCode == Keys.Enter && _settings.EnterSends && !e.Shift && !e.Control)
        {
            e.Handled = e.SuppressKeyPress = true;
            Send();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is taken here only while Claude works; otherwise it passes to the focused
        // control.
        if (keyData == Keys.Escape && _session?.Working == true) { StopClaude(); return true; }
        if (keyData == Keys.F6 || keyData == (Keys.F6 | Keys.Shift))
        {
            Control[] order = { _list, _reader, _prompt };
            var current = Array.FindIndex(order, c => c.ContainsFocus);
            // With three panes, F6 from the list (0) goes to 1, and Shift+F6 from 0 goes to
            // (0+2)%3 = 2, one step back. If none has focus, current is -1, so F6 gives 0 and
            // Shift+F6 gives 1.
            var next = keyData == Keys.F6 ? (current + 1) % order.Length : (current + 2) % order.Length;
            order[next].Focus();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // The conversation on screen; Enter reads one message in the reading box.
    private sealed class Item
    {
        /// <summary>
        /// One conversation line: who spoke and the full text, which the reading box shows.
        /// </summary>
        public Item(string who, string text) { Who = who; Text = text; }
        public string Who { get; }
        public string Text { get; }

        public override string ToString()
        {
            // Line breaks become spaces so each message is one list row; a 500-character message
            // shows its first 300 characters plus a note pointing to the reading box.
            var line = Text.Replace("\r", " ").Replace("\n", " ");
            return Who + ": " + (line.Length > 300 ? line[..300] + " (more in the reading box)" : line);
        }
    }

    /// <summary>
    /// Shown by F1; the raw string literal drops the common indentation of its lines.
    /// </summary>
    private const string HelpText = """
        Enter: send your message (Shift+Enter for a new line). Ctrl+Enter also sends.
        Escape or Ctrl+Period: stop Claude.
        Ctrl+1: the conversation. Ctrl+2: the reading box. Ctrl+3: the message box. F6 moves between them.
        In the conversation, arrow through the messages; Enter reads the selected one in the reading box. Escape goes back.
        Ctrl+R: repeat Claude's last reply. Ctrl+W: what's happening.
        Ctrl+N: new chat. Ctrl+O: open a recent chat. Ctrl+L: continue the last chat.
        Ctrl+Shift+O: choose the folder Claude works in. Ctrl+Shift+C: copy the selected message.
        Options: what Claude may do, the model, and what's spoken.

        TalkCode uses Claude Code from Anthropic, signed in with your Anthropic Console account (File, Sign In). It speaks through JAWS, NVDA, Narrator or any screen reader that's running, or the Windows voice if none is.
        """;
}
