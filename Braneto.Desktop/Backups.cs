using System.Collections.Concurrent;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>The event names a backup point can record.</summary>
internal static class BackupEvents
{
    /// <summary>A prune.</summary>
    public const string Prune = "prune";

    /// <summary>A commit taken back off the branch.</summary>
    public const string UndoCommit = "undoCommit";

    /// <summary>Every event a backup point can record.</summary>
    public static readonly IReadOnlyList<string> All = ["prune", "undoCommit"];
}

/// <summary>One point in time the repository can return to.</summary>
/// <param name="Id">The point's id</param>
/// <param name="Event">Which event the point belongs to, for the label it shows as</param>
internal sealed record Backup(string Id, string At, string Event, string? Branch, string? Hash,
    string? Subject);

/// <summary>The outcome of restoring a backup point.</summary>
/// <param name="Branch">The branch restored into</param>
internal sealed record BackupRestoreResult(string Branch);
