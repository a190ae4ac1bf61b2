using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Outbound control messages sent host → page.  Grouped under one root type
/// purely for discoverability — each member is still its own leaf type.
/// </summary>
internal static partial class ToPage
{
    /// <summary>
    /// Outcome of a save-as-download.
    /// </summary>
    internal sealed partial record FilesSaved : IHostMessage
    {
    }

    internal sealed record FilesFound(string SearchId, IReadOnlyList<FoundEntry> Found, bool Done = false, bool Stopped = false, string? Error = null) : IHostMessage
    {
        /// <summary>Message type string ("files:found").</summary>
        public static string Type => "files:found";
    }

    internal sealed record FilesQueued(string RequestId, IEnumerable<string> Files) : IHostMessage
    {
        /// <summary>Message type string ("files:queued").</summary>
        public static string Type => "files:queued";
    }

    internal sealed record GitHubResult(string RequestId, object? Data, string? Error) : IHostMessage
    {
        /// <summary>Message type string ("github:result").</summary>
        public static string Type => "github:result";
    }

    internal sealed record HistoryStatsResult(string RequestId, HistoryStats Stats) : IHostMessage
    {
        /// <summary>Message type string ("history:stats").</summary>
        public static string Type => "history:stats";
    }

    internal sealed record HistoryRemoved(string RequestId, HistoryRemoval Result, bool DryRun) : IHostMessage
    {
        /// <summary>Message type string ("history:removed").</summary>
        public static string Type => "history:removed";
    }

    internal sealed record HistoryExported(string RequestId, string? Path, string? Error) : IHostMessage
    {
        /// <summary>Message type string ("history:exported").</summary>
        public static string Type => "history:exported";
    }

    internal sealed record HistoryOverLimit(long Bytes, long Limit) : IHostMessage
    {
        /// <summary>Message type string ("history:overLimit").</summary>
        public static string Type => "history:overLimit";
    }

    internal sealed partial record NotepadSaved(string RequestId, string Path, string? Error = null) : IHostMessage
    {
        /// <summary>Message type string ("notepad:saved").</summary>
        public static string Type => "notepad:saved";
    }
}
