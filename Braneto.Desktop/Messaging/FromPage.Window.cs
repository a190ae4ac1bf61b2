using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages sent from the page to the host.
/// </summary>
internal static partial class FromPage
{
    /// <summary>
    /// Asks the host to create an issue for a todo.
    /// </summary>
    internal sealed partial record TodoIssueCreate : IPageMessage
    {
        /// <summary>Correlates the answer with this request.</summary>
        public string? RequestId { get; init; }

        /// <summary>The folder the issue concerns.</summary>
        public string? Folder { get; init; }

        /// <summary>The issue's title.</summary>
        public string? Title { get; init; }

        /// <summary>The issue's body.</summary>
        public string? Body { get; init; }

        /// <summary>The labels the issue carries.</summary>
        public IReadOnlyList<string>? Labels { get; init; }

        /// <inheritdoc />
        public static string Type => "todo:issueCreate";
    }

    /// <summary>Asks the host to do something with the window.</summary>
    ///<param name="Action">The action to take.</param>
    ///<param name="Edge">The edge the action concerns, where one is.</param>
    ///<param name="Name">The caller's name for itself.</param>
    internal sealed record Window(string? Action = null, string? Edge = null, string? Name = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "window";
    }

    /// <summary>Asks the host for a capture of this window.</summary>
    ///<param name="RequestId">Correlates the answer with the request it answers.</param>
    internal sealed record WindowCapture(string? RequestId = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "window:capture";
    }
    /// <summary>Announces that a picture is being dragged, with the point it is held at and its size.</summary>
    ///<param name="Image">The image being dragged.</param>
    ///<param name="X">The horizontal position of the grab.</param>
    ///<param name="Y">The vertical position of the grab.</param>
    ///<param name="Width">The image's width.</param>
    ///<param name="Height">The image's height.</param>
    internal sealed record DragPicture(string? Image = null, double X = 0, double Y = 0, double Width = 0, double Height = 0) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "window:dragPicture";
    }
    /// <summary>Announces that the page has loaded its script and is ready to talk.</summary>
    internal sealed record Ready : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "ready";
    }

    /// <summary>Reports an error that happened in the page.</summary>
    internal sealed record PageError(string? Message = null, string? Where = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "page:error";
    }

    /// <summary>
    /// The operator's answer to the host's question on quitting.
    /// </summary>
    internal sealed record QuitAnswer(string? Answer = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "quit:answer";
    }

    ///<summary>Asks for an OS notification.</summary>
    internal sealed record Notify(string Id = "", string? Title = null, string? Body = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "notify";
    }

    ///<summary>Asks for one notification, by id, to be withdrawn.</summary>
    internal sealed record NotifyWithdraw(string Id = "") : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "notify:withdraw";
    }

    /// <summary>Asks the host to show a count as a badge.</summary>
    ///<param name="Count">The number to show.</param>
    internal sealed record Badge(int Count = 0) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "badge";
    }

    /// <summary>Asks the host to open a link.</summary>
    ///<param name="Url">The link to open.</param>
    internal sealed partial record OpenUrl(string? Url = null) : IPageMessage
    {
        /// <inheritdoc />
        public static string Type => "open:url";
    }
}
