/*
 * Records for messages the page sends to native code about file operations and GitHub workflow
 * runs. Each one implements IPageMessage and exposes a static Type string as its message tag.
 * Every parameter has a default, so a record can be built with only some of its values set.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// Typed types for messages from JS to native.
internal static partial class FromPage
{
    /// A single file operation request.
    internal sealed record FilesOp(
        string Id = "",
        string? RequestId = null,
        string? Op = null,
        string? Path = null,
        string? To = null) : IPageMessage
    {
        /// <summary>
        /// Type is static, so the tag can be read from the record type without an instance.
        /// </summary>
        public static string Type => "files:op";
    }

    /// <summary>
    /// Holds a list of Paths next to a target Dir, and either one may be null.
    /// </summary>
    internal sealed record FilesPut(
        string Id = "",
        string? RequestId = null,
        string? Dir = null,
        IReadOnlyList<string>? Paths = null) : IPageMessage
    {
        public static string Type => "files:put";
    }

    internal sealed record FilesPick(
        string Id = "",
        string? RequestId = null,
        string? Dir = null) : IPageMessage
    {
        public static string Type => "files:pick";
    }

    internal sealed record FilesGetTo(
        string Id = "",
        string? RequestId = null,
        IReadOnlyList<string>? Paths = null) : IPageMessage
    {
        public static string Type => "files:getTo";
    }

    /// <summary>
    /// To defaults to an empty string rather than null, unlike the other optional fields here.
    /// </summary>
    internal sealed record FilesCopyTo(
        string Id = "",
        string? RequestId = null,
        string To = "",
        string? Dir = null,
        IReadOnlyList<FileCopy>? Items = null) : IPageMessage
    {
        public static string Type => "files:copyTo";
    }

    /// <summary>
    /// Uses SearchId where the other file records use RequestId.
    /// </summary>
    internal sealed record FilesSearch(
        string Id = "",
        string? SearchId = null,
        string? Dir = null,
        string? Text = null) : IPageMessage
    {
        public static string Type => "files:search";
    }

    // ---- GitHub -----------------------------------------------------------

    /// Ask native for the current workflow runs for a repo.
    internal sealed record GitHubRuns(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Branch = null) : IPageMessage
    {
        /// <summary>
        /// Has no Id field, unlike every file record above.
        /// </summary>
        public static string Type => "github:runs";
    }
}
