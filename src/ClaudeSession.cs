using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalkCode;

// One Claude Code conversation. Each message runs `claude -p` once in Folder, resuming the
// conversation by its id, and its stream-json output is turned into ClaudeEvents.
public sealed class ClaudeSession : IDisposable
{
    // The mode and model are taken when the session is made; MainForm rebuilds it after a change.
    private readonly string _mode = AppSettings.Current.PermissionMode;
    private readonly string _model = AppSettings.Current.Model;
    private Process? _process;
    private bool _disposed;

    public ClaudeSession(string folder, string? sessionId)
    {
        Folder = folder;
        SessionId = sessionId;
    }

    public string Folder { get; }
    // Null for a new chat until Claude Code gives the id.
    public string? SessionId { get; private set; }
    public bool Working { get; private set; }
    public event Action<ClaudeEvent>? Event;

    // Starts one turn. A claude that can't be started throws.
    public void Send(string text)
    {
        var args = "-p --output-format stream-json --verbose --permission-mode " + _mode;
        if (_model != "") args += " --model " + _model;
        if (SessionId != null) args += " --resume " + SessionId;
        var p = new Process
        {
            StartInfo = new ProcessStartInfo("claude", args)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
        };
        p.Start();
        _process = p;
        Working = true;
        Raise("started", "");
        var errors = p.StandardError.ReadToEndAsync();
        new Thread(() =>
        {
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null) Read(line);
            p.WaitForExit();
            var error = errors.Result.Trim();
            if (p.ExitCode != 0 && error.Length > 0) Raise("error", error);
            Working = false;
            Raise("finished", "");
        }) { IsBackground = true }.Start();
        // net48 can't set the input's encoding, so the message is written as UTF-8 bytes. A claude
        // that ends before reading it says why itself.
        var bytes = new UTF8Encoding(false).GetBytes(text);
        try
        {
            p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            p.StandardInput.Close();
        }
        catch (IOException) { }
    }

    // Turns one line of stream-json into events. Lines that aren't JSON are skipped.
    internal void Read(string line)
    {
        JObject o;
        try { o = JObject.Parse(line); }
        catch (JsonException) { return; }
        var blocks = o["message"]?["content"] as JArray ?? new JArray();
        switch ((string?)o["type"])
        {
            case "system" when (string?)o["subtype"] == "init":
                SessionId = (string?)o["session_id"];
                Raise("session", SessionId ?? "");
                break;
            case "assistant":
                foreach (var b in blocks)
                {
                    if ((string?)b["type"] == "text") Raise("reply", (string?)b["text"] ?? "");
                    else if ((string?)b["type"] == "tool_use") Raise("step", Step((string?)b["name"] ?? "", b["input"]));
                }
                break;
            case "user":
                foreach (var b in blocks)
                    if ((string?)b["type"] == "tool_result" && (bool?)b["is_error"] == true) Raise("stepFailed", TextOf(b["content"]));
                break;
            case "result" when (bool?)o["is_error"] == true:
                Raise("error", (string?)o["result"] ?? (string?)o["subtype"] ?? "");
                break;
        }
    }

    private static string Step(string name, JToken? input)
    {
        string Arg(string key) => (string?)input?[key] ?? "";
        return name switch
        {
            "Bash" => "Running: " + Arg("command"),
            "Read" => "Reading " + Path.GetFileName(Arg("file_path")),
            "Edit" or "Write" => "Changing " + Path.GetFileName(Arg("file_path")),
            "Glob" or "Grep" => "Searching for " + Arg("pattern"),
            _ => "Using " + name,
        };
    }

    // A tool result's content is a string or a list of text blocks.
    private static string TextOf(JToken? content) =>
        content is JArray a ? string.Join("\n", a.Select(b => (string?)b["text"])) : (string?)content ?? "";

    private void Raise(string kind, string text)
    {
        if (!_disposed) Event?.Invoke(new ClaudeEvent(kind, text));
    }

    // Ends the running turn; the chat stays and the next Send resumes it.
    public void Stop()
    {
        try { if (_process is { HasExited: false }) _process.Kill(); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    public void Dispose()
    {
        _disposed = true;
        Stop();
    }

    // True when Claude Code says someone is signed in; false when it says not or can't be started.
    public static bool SignedIn()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("claude", "auth status") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
    }

    // Claude Code's own sign-in, in its own window. A start failure throws.
    public static void OpenSignIn() => Process.Start(new ProcessStartInfo("claude", "auth login --console") { UseShellExecute = true });
}
