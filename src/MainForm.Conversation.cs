namespace TalkCode;

// The conversation itself: a chat is one Claude Code conversation on disk.
public sealed partial class MainForm
{
    /// <summary>
    /// At startup nothing is spoken, so the sign-in prompt or welcome isn't talked over.
    /// </summary>
    private void NewChat(bool speak = true) => OpenChat(null, speak ? "New chat." : null);

    // Open a chat (null for a new one). The saved conversation is shown and Claude
    // carries it on from there.
    private void OpenChat(Chat? chat, string? say)
    {
        // The old session is disposed before the screen is cleared and a new session built, so the
        // old one raises no more events; those it raised before are dropped below.
        _session?.Dispose();
        _list.Items.Clear();
        _reader.Clear();
        _lastReply = "";

        if (chat != null)
            foreach (var (who, text) in RecentChats.Messages(chat))
                _list.Items.Add(new Item(who, text));
        // Setting SelectedIndex raises SelectedIndexChanged, which shows the last message in the
        // reading box.
        if (_list.Items.Count > 0) _list.SelectedIndex = _list.Items.Count - 1;

        var folder = _settings.Folder;
        if (chat != null)
        {
            // PrepareToResume gives the folder to run in. If it fails, the screen is cleared and chat
            // becomes null so a new session starts in the settings folder with no id.
            try { folder = RecentChats.PrepareToResume(chat, _settings.Folder); }
            catch (Exception e) { MessageBox.Show(this, "That chat couldn't be opened: " + e.Message, "TalkCode"); chat = null; say = null; _list.Items.Clear(); _reader.Clear(); }
        }

        var session = _session = new ClaudeSession(folder, chat?.Id);
        // BeginInvoke runs each event on the UI thread, in order, without blocking whoever raised
        // it. Events still queued when another chat is opened are dropped.
        _session.Event += e => BeginInvoke(() => { if (_session == session) OnEvent(e); });
        Text = (chat != null ? chat.Title + " - " : "") + "TalkCode";
        SetStatus("Ready. Claude works in " + folder + ".");
        if (say != null) ScreenReader.Speak(this, say);
        _prompt.Focus();
    }

    private void ContinueLast()
    {
        // Only chats in the current folder count here. OpenRecent covers every folder.
        var last = RecentChats.For(_settings.Folder, 1).FirstOrDefault();
        if (last == null) { ScreenReader.Speak(this, "There are no chats in this folder yet."); return; }
        OpenChat(last, "Continuing: " + last.Title);
    }

    // A searchable list of the chats you've had in every folder, newest first.
    private void OpenRecent()
    {
        var chats = RecentChats.All();
        if (chats.Count == 0) { MessageBox.Show(this, "There are no saved chats yet.", "TalkCode"); return; }
        using var dialog = new Form { Text = "Open a Recent Chat", Size = new Size(700, 460), StartPosition = FormStartPosition.CenterParent, Font = Font, MinimizeBox = false, MaximizeBox = false };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Recent chats", IntegralHeight = false };
        // Rows are added in the order of chats. DeleteChat and the final open rely on row i being
        // chats[i].
        foreach (var c in chats) list.Items.Add($"{c.Title}, {FolderName(c.Folder)}, {c.When:MMMM d h:mm tt}{(c.Archived ? ", archived" : "")}");
        // Safe because an empty list returned above.
        list.SelectedIndex = 0;
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var open = new Button { Text = "&Open", DialogResult = DialogResult.OK, AutoSize = true };
        var delete = new Button { Text = "&Delete", AutoSize = true };
        row.Controls.AddRange(new Control[] { cancel, delete, open });
        dialog.Controls.Add(list);
        dialog.Controls.Add(row);
        dialog.AcceptButton = open;
        dialog.CancelButton = cancel;
        // Setting DialogResult closes the dialog, so a double-click opens like the Open button.
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        delete.Click += (_, _) => DeleteChat();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { e.Handled = true; DeleteChat(); } };

        // Delete the chat in the box, after asking.
        void DeleteChat()
        {
            var i = list.SelectedIndex;
            if (i < 0) return;
            var chat = chats[i];

            // The conversation already on screen can't be deleted.
            // Start a new chat, then this one can be.
            if (chat.Id == _session?.SessionId)
            {
                MessageBox.Show(dialog, "That chat is the one open now, so it can't be deleted. Start a new chat first (Control+N), then delete it.", "TalkCode");
                return;
            }
            // Button2 makes No the default, so pressing Enter never deletes.
            if (MessageBox.Show(dialog,
                    "Are you sure you want to delete the chat \"" + chat.Title + "\"?\n\nIt goes to the Recycle Bin, so you can get it back from there.",
                    "Delete Chat", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { list.Focus(); return; }
            try { RecentChats.Delete(chat); }
            catch (Exception e) { MessageBox.Show(dialog, "That chat couldn't be deleted: " + e.Message, "TalkCode"); list.Focus(); return; }
            // Both lists lose the same index, which keeps rows and chats aligned.
            chats.RemoveAt(i);
            list.Items.RemoveAt(i);
            // With nothing left the dialog closes as Cancel. The message is spoken on the main
            // form because the dialog is closing.
            if (list.Items.Count == 0) { dialog.DialogResult = DialogResult.Cancel; ScreenReader.Speak(this, "Chat deleted. There are no saved chats left."); return; }
            // The next chat is selected, or the previous one if the last was deleted. With 3 rows,
            // deleting row 2 selects row 1.
            list.SelectedIndex = Math.Min(i, list.Items.Count - 1);
            list.Focus();
            ScreenReader.Speak(dialog, "Chat deleted.");
        }
        // The SelectedIndex check guards against opening with no row selected.
        if (dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0)
            OpenChat(chats[list.SelectedIndex], "Opened: " + chats[list.SelectedIndex].Title);
    }

    // The project folder if the chat was in one, otherwise what's left.
    private static string FolderName(string folder)
    {
        // Without trimming, GetFileName returns "" for a trailing backslash. "C:\Work\App\" gives
        // "App". "C:\" trims to "C:", whose file name is "", so the full folder is shown.
        var f = folder.TrimEnd('\\');
        if (f.Contains("scratch-workspaces", StringComparison.OrdinalIgnoreCase)) return "Claude app";
        if (string.Equals(f, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)) return "home";
        var name = Path.GetFileName(f);
        return name.Length > 0 ? name : folder;
    }

    // The folder Claude works in; choosing one starts a new chat.
    private void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder Claude works in. Claude can read and change files in it.",
            SelectedPath = _settings.Folder,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.Folder = dialog.SelectedPath;
        _settings.Save();
        // Changing folder always starts a new chat, so the old conversation isn't carried into
        // another folder.
        OpenChat(null, "Claude now works in " + _settings.Folder + ". New chat.");
    }

    private void SignIn()
    {
        try { ClaudeSession.OpenSignIn(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "TalkCode"); }
    }

    private void Restart()
    {
        // The next message starts as a picked-up chat, with the new settings.
        if (_session == null || _session.Working) return;
        // Keeping the id lets the new session pick up the same conversation. Skipping while
        // working leaves a running turn uncut.
        var id = _session.SessionId;
        _session.Dispose();
        var session = _session = new ClaudeSession(_session.Folder, id);
        _session.Event += e => BeginInvoke(() => { if (_session == session) OnEvent(e); });
    }

    private void Send()
    {
        var text = _prompt.Text.Trim();
        if (text.Length == 0)
        {
            ScreenReader.Speak(this, "Type a message first.");
            return;
        }
        // OpenChat always leaves a session, so this only covers the case where there is none yet.
        if (_session == null) NewChat(speak: false);
        if (_session!.Working)
        {
            ScreenReader.Speak(this, "Claude is still working. Press Escape to stop it first.");
            return;
        }
        // The message is shown and the box cleared before sending. If sending throws, the error
        // appears as a Problem and the typed text is not put back.
        Add("You", text);
        _prompt.Clear();
        try { _session.Send(text); }
        catch (Exception e) { Add("Problem", e.Message); ScreenReader.Speak(this, e.Message); }
    }

    // Stop Claude. The chat stays.
    private void StopClaude()
    {
        var session = _session;
        if (session == null || !session.Working) { ScreenReader.Speak(this, "Claude isn't working on anything."); return; }
        session.Stop();
        SetStatus("Stopping...");
        ScreenReader.Speak(this, "Stopping Claude.");
    }

    // Progress and replies, already turned into plain words.
    private void OnEvent(ClaudeEvent e)
    {
        // Kinds not listed are ignored.
        switch (e.Kind)
        {
            case "started":
                SetStatus("Claude is working. Escape stops it.");
                ScreenReader.Speak(this, "Sent.");
                break;
            case "session":
                // The id is saved as soon as it arrives, before the reply.
                _settings.LastSessionId = e.Text;
                _settings.Save();
                break;
            case "reply":
                _lastReply = e.Text;
                Add("Claude", e.Text);
                // interrupt: false queues replies and steps behind earlier speech instead of
                // cutting it off.
                if (_settings.SpeakReplies) ScreenReader.Speak(this, e.Text, interrupt: false);
                break;
            case "step":
                Add("Step", e.Text);
                SetStatus(e.Text);
                if (_settings.SpeakSteps) ScreenReader.Speak(this, e.Text, interrupt: false);
                break;
            case "stepFailed":
                Add("Step failed", e.Text);
                break;
            case "error":
                Add("Problem", e.Text);
                ScreenReader.Speak(this, "Problem: " + e.Text, interrupt: false);
                break;
            case "finished":
                SetStatus("Claude finished. Type your next message.");
                if (_settings.SoundWhenFinished) System.Media.SystemSounds.Asterisk.Play();
                ScreenReader.Speak(this, "Claude finished.", interrupt: false);
                break;
        }
    }

    private void Add(string who, string text)
    {
        // The selection moves to a new message only when the list isn't focused. Someone arrowing
        // through it stays where they are, even on the last row.
        var follow = !_list.Focused || _list.SelectedIndex == _list.Items.Count - 1;
        _list.Items.Add(new Item(who, text));
        if (follow && !_list.Focused) _list.SelectedIndex = _list.Items.Count - 1;
    }

    private void ShowSelected()
    {
        if (_list.SelectedItem is Item item)
            _reader.Text = (item.Who + ":\r\n\r\n" + item.Text).Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private void CopySelected()
    {
        if (_list.SelectedItem is Item item) { Clipboard.SetText(item.Text); ScreenReader.Speak(this, "Copied."); return; }
        ScreenReader.Speak(this, "Select a message first.");
    }

    private void SayStatus()
    {
        var working = _session?.Working == true;
        // The mode is spoken as its stored id, such as "acceptEdits", not the menu label.
        ScreenReader.Speak(this, (working ? "Claude is working. " : "Claude is waiting for you. ") + _status.Text +
            $" Folder: {_settings.Folder}. Mode: {_settings.PermissionMode}.");
    }

    private void SetStatus(string s) => _status.Text = s;

    private ToolStripMenuItem Check(string text, Func<bool> get, Action<bool> set)
    {
        var item = new ToolStripMenuItem(text) { Checked = get(), CheckOnClick = true };
        // CheckOnClick flips Checked before this runs, so the new value is stored and saved at
        // once.
        item.CheckedChanged += (_, _) => { set(item.Checked); _settings.Save(); };
        return item;
    }

    internal static ToolStripMenuItem Command(string text, Keys keys, Action a)
    {
        var item = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        item.Click += (_, _) => a();
        return item;
    }
}
