namespace Braneto.Desktop;

/// <summary>What to launch: the resolved executable and its argument string, kept apart so
/// the launch is honest about what it runs (and testable away from the filesystem).</summary>
internal readonly record struct CommandParts(string File, string Arguments);
