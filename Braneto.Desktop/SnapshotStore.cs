using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>Why a snapshot was taken.</summary>
internal static class SnapshotReasons
{
    public const string Timer = "timer";
    public const string AgentStart = "agentStart";
    public const string BeforeDiscard = "beforeDiscard";
    public const string BeforeRestore = "beforeRestore";
    public const string BeforeRemove = "beforeRemove";
    public const string Manual = "manual";
    /// <summary>
    /// Lists every reason above once, in declaration order. A new reason constant must be added
    /// here too, or code that enumerates All will not see it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Timer, AgentStart, BeforeDiscard, BeforeRestore, BeforeRemove, Manual,
    ];
}

/// <summary>A point in time: the uncommitted work as it stood when it was taken.</summary>
internal sealed record Snapshot(
    string Id,
    string At,
    string Reason,
    string Branch,
    IReadOnlyList<GitFile> Files,
    int Skipped);

/// <summary>What a restore set aside before it overwrote the working tree.</summary>
internal sealed record SnapshotRestoreResult(string Before);
