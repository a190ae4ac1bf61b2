/*
 * Records for messages the desktop host sends to the page, covering phone viewers and presence,
 * layout import, lookup, export and errors, and change listings, content and diffs. Each record
 * except PhoneViewers declares a static Type string that tags its kind. Some tags are shared
 * between records.
 */
using System.Text.Json.Nodes;

namespace Braneto.Desktop.Messaging;

internal static partial class ToPage
{
    /// <summary>
    /// Snapshot of live viewers for a phone, by session ID.
    /// </summary>
    internal sealed partial record PhoneViewers : IHostMessage;

    /// <summary>
    /// A phone just (re)connected: every viewer should consume its one-shot
    /// attention signal.
    /// </summary>
    internal sealed record PhoneSeen(string Id) : IHostMessage
    {
        public static string Type => "phone:seen";
    }

    internal sealed record ImportedLayout(string RequestId, JsonObject Layout, IReadOnlyList<string> Warnings, string Path) : IHostMessage
    {
        public static string Type => "layout";
    }

    internal sealed record LayoutFound(string RequestId, JsonObject Layout, IReadOnlyList<string> Warnings, string Path) : IHostMessage
    {
        public static string Type => "layout:found";
    }
    internal sealed record NoLayoutFound(string RequestId) : IHostMessage
    {
        /// <summary>
        /// Same tag as LayoutFound, so both the found and not-found cases arrive under one message
        /// type.
        /// </summary>
        public static string Type => "layout:found";

        /// <summary>
        /// This has no setter or initializer, so it is always null, which sets this message apart
        /// from LayoutFound.
        /// </summary>
        public JsonObject? Layout { get; }
    }

    internal sealed record LayoutExported(string Path) : IHostMessage
    {
        public static string Type => "layout:exported";
    }

    internal sealed record LayoutError(string Message) : IHostMessage
    {
        public static string Type => "layout:error";
    }

    internal sealed record ChangesList(string Id, object Files) : IHostMessage
    {
        public static string Type => "changes:list";
    }

    internal sealed record ChangeContent(string RequestId, ChangeView View, string? Error) : IHostMessage
    {
        public static string Type => "changes:content";
    }

    internal sealed partial record ChangesDiffed(string RequestId, IReadOnlyList<int[]> Ops, int Added, int Removed) : IHostMessage
    {
        /// <summary>
        /// Ops holds the diff operations as integer arrays, sent alongside the Added and Removed
        /// counts.
        /// </summary>
        public static string Type => "changes:diffed";
    }
}
