using System.Collections.Generic;

namespace Braneto.Desktop;

internal sealed record SessionProfile(
    string Id,
    string Name,
    string Description,
    string Icon,
    string CommandLine,
    string Source,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    IReadOnlyList<string>? Tags = null,
    string? StartCommand = null,
    string? ShellIcon = null)
{
    public string Shell => ShellIcon ?? Icon;
}
