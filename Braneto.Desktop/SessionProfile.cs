using System.Collections.Generic;

namespace Braneto.Desktop;

/// <summary>
/// Something a tab can open: a local shell, an agent in one, a WSL distribution, an SSH host, a serial port or network
/// console, a running container or pod. A profile made without a source is a local one.
/// </summary>
internal sealed record SessionProfile
{
    /// <param name="agent">The agent the tab starts once its shell is up.</param>
    /// <param name="shell">The icon of the shell an agent profile stands in; the profile's own icon otherwise.</param>
    public SessionProfile(
        string id,
        string name,
        string description,
        string icon,
        string commandLine,
        string source = ProfileSources.Local,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IReadOnlyList<string>? tags = null,
        string? agent = null,
        string? shell = null)
    {
        Id = id;
        Name = name;
        Description = description;
        Icon = icon;
        CommandLine = commandLine;
        Source = source;
        WorkingDirectory = workingDirectory;
        Environment = environment;
        Tags = tags;
        StartCommand = agent;
        ShellIcon = shell;
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    public string Icon { get; init; }
    public string CommandLine { get; init; }
    public string Source { get; init; }
    public string? WorkingDirectory { get; init; }
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    public string? StartCommand { get; init; }
    public string? ShellIcon { get; init; }

    public string Shell => ShellIcon ?? Icon;
}
