using Newtonsoft.Json;

namespace TalkCode;

// What the user chose, kept between starts in TalkCode\settings.json under the application data folder.
public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkCode", "settings.json");
    private static AppSettings? _current;

    // Loaded once, on first use. A missing or unreadable file gives the defaults.
    public static AppSettings Current => _current ??= Load();

    public string PermissionMode { get; set; } = "auto";
    // "" is Claude Code's default model.
    public string Model { get; set; } = "";
    public bool SpeakReplies { get; set; } = true;
    public bool SpeakSteps { get; set; }
    public bool SoundWhenFinished { get; set; } = true;
    public bool EnterSends { get; set; } = true;
    public string Folder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string? LastSessionId { get; set; }

    private static AppSettings Load()
    {
        try { return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch (Exception) { return new AppSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
