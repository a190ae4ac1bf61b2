using System;
using System.Collections.Generic;
using System.Linq;

namespace Braneto.Desktop;

/// <summary>
/// The "Shell" section of settings.yaml: the shells Braneto offers in the
/// new-tab menu and the desktop's shell integration.
/// </summary>
internal sealed record ShellSettings
{
    /// <summary>
    /// How many custom profiles are kept at most.
    /// </summary>
    public const int MaxProfiles = 50;
    const int MaxSerialPorts = 64;
    const int MaxNetworkConsoles = 64;
    const int MaxPort = 65535;
    const int MaxTags = 8;

    /// <summary>
    /// The profile a new tab opens.
    /// </summary>
    public string DefaultProfile { get; init; } = "";
    /// <summary>Profiles added by the user.</summary>
    public IReadOnlyList<CustomProfile> Profiles { get; init; } = [];
    /// <summary>
    /// Free-form notes about the profiles.
    /// </summary>
    public IReadOnlyDictionary<string, string> Notes { get; init; } = new Dictionary<string, string>();
    /// <summary>Shell integration in new shells.</summary>
    public bool Integration { get; init; } = true;
    public bool DynamicSources { get; init; } = true;
    /// <summary>
    /// Preset serial port connections. Only COM ports are kept.
    /// </summary>
    public IReadOnlyList<SerialSettings> SerialPorts { get; init; } = [];
    /// <summary>
    /// Saved network connections.
    /// </summary>
    public IReadOnlyList<NetworkConsole> NetworkConsoles { get; init; } = [];

    /// <summary>
    /// A serial port is kept only if it starts with "COM" in any case. "com3" and "COM3" count as
    /// one, and the first is kept. A network console needs an id, a name, a non-empty host and a
    /// port from 1 to 65535. The first console with a given id wins.
    /// </summary>
    public ShellSettings Normalize() => this with
    {
        Profiles = NormalizeProfiles(Profiles),
        SerialPorts = (SerialPorts ?? [])
            .Where(p => p.Port?.StartsWith("COM", StringComparison.OrdinalIgnoreCase) == true)
            .DistinctBy(p => p.Port.ToUpperInvariant())
            .Select(Braneto.Desktop.SerialPorts.Normalize)
            .Take(MaxSerialPorts).ToList(),
        NetworkConsoles = (NetworkConsoles ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Name)
                && SshConnections.IsSafe(c.Host) && c.Host.Length > 0
                && c.Port is > 0 and <= MaxPort)
            .DistinctBy(c => c.Id)
            .Select(Braneto.Desktop.SerialPorts.Normalize)
            .Take(MaxNetworkConsoles).ToList()
    };

    static List<CustomProfile> NormalizeProfiles(IReadOnlyList<CustomProfile> profiles)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A profile needs a name, command line and id. The id is recorded only after the other
        // checks pass, so an invalid profile does not block a later valid one with the same id.
        // Ids compare case-sensitively, and the first wins. Environment keys are trimmed and
        // compared ignoring case. The last value wins, stored under the first spelling seen. Null
        // environments and tags stay null.
        return (profiles ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && !string.IsNullOrWhiteSpace(p.CommandLine)
                && !string.IsNullOrWhiteSpace(p.Id) && ids.Add(p.Id))
            .Take(MaxProfiles)
            .Select(p => p with
            {
                Name = p.Name.Trim(),
                CommandLine = p.CommandLine.Trim(),
                WorkingDirectory = SettingChecks.Trimmed(p.WorkingDirectory),
                Environment = p.Environment?
                    .Where(kv => SettingChecks.IsVariableName(kv.Key.Trim()))
                    .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Value ?? "", StringComparer.OrdinalIgnoreCase),
                Tags = p.Tags?.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().Take(MaxTags).ToList(),
                Icon = SettingChecks.OneOf(p.Icon, SettingValues.ProfileIcon.All, "custom")
            })
            .ToList();
    }
}
