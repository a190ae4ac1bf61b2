/*
 * Declares the inbound message records for the GitHub, history, notepad and phone features,
 * grouped by the prefix of each record's static Type tag, such as "history:remove". Each record
 * implements IPageMessage and holds only its payload fields, with no logic.
 */
namespace Braneto.Desktop.Messaging;

/// <summary>
/// Inbound message types and payloads.
/// </summary>
internal static partial class FromPage
{
    internal sealed partial record GitHubPrFor(
        string RequestId = null!,
        string Root = null!,
        string Branch = null!) : IPageMessage
    {
        public static string Type { get; } = "github:prFor";
    }

    /// <summary>
    /// Every parameter has a default, so a record can be built with none given; its string fields
    /// then hold null despite their non-nullable type, because of the null! defaults.
    /// </summary>
    internal sealed record GitHubPrCreate(
        string RequestId = null!,
        string Root = null!,
        string Base = null!,
        string Head = null!,
        string Title = null!,
        string Body = null!,
        bool Draft = false) : IPageMessage
    {
        public static string Type { get; } = "github:prCreate";
    }

    internal sealed record HistoryStatsRequest(
        string RequestId = null!,
        string[] Open = null!) : IPageMessage
    {
        public static string Type { get; } = "history:stats";
    }

    /// <summary>
    /// DryRun defaults to true, so a remove message that does not set it is marked as a dry run.
    /// </summary>
    internal sealed record HistoryRemove(
        string RequestId = null!,
        HistoryPlan Plan = null!,
        bool DryRun = true) : IPageMessage
    {
        public static string Type { get; } = "history:remove";
    }

    internal sealed record HistoryExport(
        string RequestId = null!,
        HistoryOpenTerminal[] Open = null!) : IPageMessage
    {
        public static string Type { get; } = "history:export";
    }

    /// <summary>
    /// Text defaults to an empty string rather than null, unlike the other string fields here, and
    /// Ask defaults to false.
    /// </summary>
    internal sealed record NotepadSave(
        string RequestId = null!,
        string Path = null!,
        string Name = null!,
        string Text = "",
        bool Ask = false) : IPageMessage
    {
        public static string Type { get; } = "notepad:save";
    }

    internal sealed record NotepadOpen(
        string RequestId = null!) : IPageMessage
    {
        public static string Type { get; } = "notepad:open";
    }

    /// <summary>
    /// PhoneStatus and PhonePair carry no fields, so only their Type tag tells them apart.
    /// </summary>
    internal sealed record PhoneStatus() : IPageMessage
    {
        public static string Type { get; } = "phone:status";
    }

    internal sealed record PhonePair() : IPageMessage
    {
        public static string Type { get; } = "phone:pair";
    }

    internal sealed partial record PhoneTakeBack(
        string Id = "") : IPageMessage
    {
        /// <summary>
        /// Unlike most records here, PhoneTakeBack has no RequestId, and its Id defaults to an
        /// empty string rather than null.
        /// </summary>
        public static string Type { get; } = "phone:takeBack";
    }
}
