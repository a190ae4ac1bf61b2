namespace Braneto.Desktop.Messaging;

/// <summary>
/// A task defined for a repo, together with the <see cref="File"/> it was read from.
/// </summary>
internal sealed record RepoTask(
    string Label,
    string Command,
    string? Cwd,
    IReadOnlyDictionary<string, string>? Env,
    string? Group,
    bool IsDefault,
    bool Hidden,
    IReadOnlyList<string>? DependsOn,
    string? File);
