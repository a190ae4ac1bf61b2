/*
 * Host-to-page message records for compaction output, file search results, SSH import, known
 * hosts, credentials and errors, port-forward status and earlier-search hits. Each record that
 * implements IHostMessage pairs its payload with a static Type string made of a topic prefix and
 * an event name.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages the host sends to the page.
/// </summary>
internal static partial class ToPage
{
    internal sealed partial record CompactLines(string Id, string Session, IReadOnlyList<CompactLine> Lines, bool All = false)
        : IHostMessage
    {
        /// <summary>
        /// The All parameter defaults to false, so callers that omit it send false.
        /// </summary>
        public static string Type => "compact:lines";
    }

    internal sealed record CompactFilesFound(string RequestId, IReadOnlyList<string> Paths) : IHostMessage
    {
        public static string Type => "compact:filesFound";
    }

    /// <summary>
    /// Hosts is typed as object, so any shape of host data can be carried.
    /// </summary>
    internal sealed record SshImported(object Hosts, IReadOnlyList<string> Notes) : IHostMessage
    {
        public static string Type => "ssh:imported";
    }

    internal sealed record SshKnown(IReadOnlyList<string> Keys, IReadOnlyList<SshHost> Hosts) : IHostMessage
    {
        public static string Type => "ssh:known";
    }

    /// <summary>
    /// Saved holds one boolean per string key.
    /// </summary>
    internal sealed record SshCredentials(
        IReadOnlyDictionary<string, bool> Saved,
        bool Available,
        string Store) : IHostMessage
    {
        public static string Type => "ssh:credentials";
    }

    internal sealed record SshError(string Message) : IHostMessage
    {
        public static string Type => "ssh:error";
    }

    internal sealed record ForwardStatus(string Id, string State, string Message) : IHostMessage
    {
        public static string Type => "forward:status";
    }

    /// <summary>
    /// ForwardState has no Type and is not an IHostMessage; it only appears as a value in the
    /// ForwardAll dictionary.
    /// </summary>
    internal sealed record ForwardState(string State, string Message);

    internal sealed record ForwardAll(IReadOnlyDictionary<string, ForwardState> States) : IHostMessage
    {
        public static string Type => "forward:all";
    }

    internal sealed partial record EarlierFound(string RequestId, IReadOnlyList<EarlierHit> Hits) : IHostMessage
    {
        public static string Type => "earlier:found";
    }
}
