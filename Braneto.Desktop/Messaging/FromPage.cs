/*
 * Defines the records for messages that pages send to the desktop side, each paired with a static
 * Type tag string such as "forward:start". Every positional parameter has a default, so a record
 * can be built with any field left out.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Typed messages arriving from the pages, one record per message type tag.
/// </summary>
internal static partial class FromPage
{
    internal sealed partial record SshKnown : IPageMessage
    {
    }

    internal sealed record ForwardStart(string Id = "") : IPageMessage
    {
        /// <summary>
        /// The tag is a static property marked new, so it hides a same-named inherited member and
        /// is read from the record type, not from an instance.
        /// </summary>
        public new static string Type => "forward:start";
    }

    internal sealed record ForwardStop(string Id = "") : IPageMessage
    {
        public new static string Type => "forward:stop";
    }

    internal sealed record EarlierAdd(string Id = "", string[]? Lines = null) : IPageMessage
    {
        public new static string Type => "earlier:add";
    }

    internal sealed record EarlierSearch(string? RequestId = null, string? Query = null) : IPageMessage
    {
        public new static string Type => "earlier:search";
    }

    /// <summary>
    /// Count defaults to 0 when it is not supplied.
    /// </summary>
    internal sealed record EarlierTail(string? RequestId = null, string Id = "", int Count = 0)
        : IPageMessage
    {
        public new static string Type => "earlier:tail";
    }

    internal sealed record EarlierMove(string From = "", string To = "") : IPageMessage
    {
        public new static string Type => "earlier:move";
    }

    internal sealed record EarlierDelete(string Id = "") : IPageMessage
    {
        public new static string Type => "earlier:delete";
    }

    /// <summary>
    /// Ids stays null when not supplied, which differs from an empty array.
    /// </summary>
    internal sealed record EarlierKeep(string[]? Ids = null) : IPageMessage
    {
        public new static string Type => "earlier:keep";
    }

    internal sealed record FilesList(string Id = "", string? RequestId = null, string? Path = null)
        : IPageMessage
    {
        public new static string Type => "files:list";
    }

    /// <summary>
    /// Paths may be null, and Files defaults to false.
    /// </summary>
    internal sealed record FilesTree(
        string Id = "",
        string? RequestId = null,
        IReadOnlyList<string>? Paths = null,
        bool Files = false) : IPageMessage
    {
        public new static string Type => "files:tree";
    }
}
