namespace TalkCode;

// One saved Claude Code conversation: its session id, its title, the folder it ran in, when it
// was last written and its transcript file.
public sealed record Chat(string Id, string Title, string Folder, DateTime When, bool Archived, string Path);
