using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;

namespace TalkCode;

// The chats Claude Code keeps on disk: one transcript a conversation,
// <home>\.claude\projects\<folder>\<session id>.jsonl, one JSON object a line.
public static class RecentChats
{
    private static readonly string Projects = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");

    // Every chat with at least one message of the user's, newest first. Unreadable files are skipped.
    public static List<Chat> All()
    {
        var app = AppSessions();
        var chats = new List<Chat>();
        if (!Directory.Exists(Projects)) return chats;
        foreach (var path in Directory.GetDirectories(Projects).SelectMany(d => Directory.GetFiles(d, "*.jsonl")))
        {
            try
            {
                var lines = Lines(path).ToList();
                var first = lines.FirstOrDefault(o => Said(o).Any(m => m.Who == "You"));
                if (first == null) continue;
                var id = Path.GetFileNameWithoutExtension(path);
                var words = Regex.Replace(Said(first).First().Text, @"\s+", " ").Trim();
                var title = words.Length > 80 ? words.Substring(0, 80) + "..." : words;
                var archived = false;
                if (app.TryGetValue(id, out var session))
                {
                    title = (string?)session["title"] ?? title;
                    archived = (bool?)session["isArchived"] ?? false;
                }
                chats.Add(new Chat(id, title, (string?)first["cwd"] ?? "", File.GetLastWriteTime(path), archived, path));
            }
            catch (Exception) { }
        }
        return chats.OrderByDescending(c => c.When).ToList();
    }

    // The newest chats in one folder; case and a trailing separator don't count.
    public static IEnumerable<Chat> For(string folder, int count) =>
        All().Where(c => string.Equals(Trim(c.Folder), Trim(folder), StringComparison.OrdinalIgnoreCase)).Take(count);

    // The conversation in order: the user's words as "You", Claude's text as "Claude".
    public static List<(string Who, string Text)> Messages(Chat chat) => Lines(chat.Path).SelectMany(Said).ToList();

    // The folder to resume the chat in. Claude Code finds a session only under the project folder
    // of the folder it runs in, so a chat whose folder is gone is copied to the fallback's.
    public static string PrepareToResume(Chat chat, string fallbackFolder)
    {
        if (Directory.Exists(chat.Folder)) return chat.Folder;
        var project = ProjectFolder(fallbackFolder);
        Directory.CreateDirectory(project);
        File.Copy(chat.Path, Path.Combine(project, Path.GetFileName(chat.Path)), true);
        return fallbackFolder;
    }

    public static void Delete(Chat chat) =>
        FileSystem.DeleteFile(chat.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

    private static IEnumerable<JObject> Lines(string path) => File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(JObject.Parse);

    private static string ProjectFolder(string folder) => Path.Combine(Projects, Regex.Replace(folder, "[^A-Za-z0-9]", "-"));

    private static string Trim(string folder) => folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    // What one transcript line says. Meta lines and lines of only tool results aren't the user's words.
    private static IEnumerable<(string Who, string Text)> Said(JObject o)
    {
        var content = o["message"]?["content"];
        var texts = content is JArray blocks
            ? blocks.Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"] ?? "")
            : new[] { (string?)content ?? "" };
        if ((string?)o["type"] == "user" && (bool?)o["isMeta"] != true)
        {
            var text = string.Join("\n", texts);
            if (text.Trim().Length > 0) yield return ("You", text);
        }
        else if ((string?)o["type"] == "assistant")
        {
            foreach (var text in texts) yield return ("Claude", text);
        }
    }

    // The Claude desktop app's own record of the sessions it ran, by Claude Code session id.
    private static Dictionary<string, JObject> AppSessions()
    {
        var sessions = new Dictionary<string, JObject>();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code-sessions");
        if (!Directory.Exists(folder)) return sessions;
        foreach (var path in Directory.GetFiles(folder, "local_*.json", System.IO.SearchOption.AllDirectories))
        {
            try
            {
                var o = JObject.Parse(File.ReadAllText(path));
                if ((string?)o["cliSessionId"] is { } id) sessions[id] = o;
            }
            catch (Exception) { }
        }
        return sessions;
    }
}
