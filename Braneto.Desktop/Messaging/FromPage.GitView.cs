/*
 * Declares the messages a page can send for its Git views. Each one is a record that holds the
 * request's values and has a static Type string naming it. Most members default to null or zero,
 * so a record can be built with only the values a given request sets.
 */
using System.Text.Json.Serialization;


namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    internal sealed partial record GitFolders(
        IReadOnlyList<string> Folders,
        bool Force) : IPageMessage
    {
        /// <summary>
        /// This tag starts with git:, not the gitview: used by the other records here.
        /// </summary>
        public static string Type => "git:status";
    }

    internal sealed record GitViewStatus(
        string? RequestId = null,
        string? Remote = null,
        string? Folder = null) : IPageMessage
    {
        public static string Type => "gitview:status";
    }

    internal sealed record GitViewDiff(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Path = null,
        string? OldPath = null,
        string? Side = null,
        string? Hash = null) : IPageMessage
    {
        public static string Type => "gitview:diff";
    }

    internal sealed record GitViewLog(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        int Skip = 0,
        int Limit = GitViewLog.DefaultLimit,
        string? Ref = null,
        bool All = false,
        string? Path = null) : IPageMessage
    {
        /// <summary>
        /// Also serves as the Limit parameter's default, which must be a compile-time constant, so
        /// a GitViewLog built without Limit or Skip gets Limit 100 and Skip 0.
        /// </summary>
        public const int DefaultLimit = 100;
        public static string Type => "gitview:log";
    }

    internal sealed record GitViewCommit(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Hash = null) : IPageMessage
    {
        public static string Type => "gitview:commit";
    }

    internal sealed record GitViewSearch(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Query = null) : IPageMessage
    {
        public static string Type => "gitview:search";
    }

    internal sealed partial record GitViewSearchCode(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Query = null,
        int Batch = 0) : IPageMessage
    {
        /// <summary>
        /// Batch is an int that defaults to 0, as Skip does in GitViewLog.
        /// </summary>
        public static string Type => "gitview:searchCode";
    }
}
