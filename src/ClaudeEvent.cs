namespace TalkCode;

// One piece of Claude's progress in plain words. Kind is started, session, reply, step,
// stepFailed, error or finished.
public sealed record ClaudeEvent(string Kind, string Text);
