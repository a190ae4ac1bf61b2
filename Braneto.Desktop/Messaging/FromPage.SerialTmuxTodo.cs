using System.Text.Json;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages sent from the page to the host: serial and network consoles, tmux, the
/// hosted-session helper, the test driver and the Todo pane.
/// </summary>
internal static partial class FromPage
{
    internal sealed record SerialBreak(string Id = "") : IPageMessage
    {
        public static string Type => "serial:break";
    }

    internal sealed record SerialHex(string Id = "", bool On = false) : IPageMessage
    {
        public static string Type => "serial:hex";
    }

    internal sealed record SerialEol(string Id = "", string? Eol = null) : IPageMessage
    {
        public static string Type => "serial:eol";
    }

    internal sealed record HostShutdown() : IPageMessage
    {
        public static string Type => "host:shutdown";
    }

    internal sealed record TmuxStart(string Id = "", string? Command = null) : IPageMessage
    {
        public static string Type => "tmux:start";
    }

    internal sealed record TmuxWrite(string Id = "", string? Text = null) : IPageMessage
    {
        public static string Type => "tmux:write";
    }

    internal sealed record TmuxStop(string Id = "") : IPageMessage
    {
        public static string Type => "tmux:stop";
    }

    internal sealed record TestReady() : IPageMessage
    {
        public static string Type => "test:ready";
    }

    /// <summary>The page's answer to a <c>test:eval</c>: the script's result or its error.</summary>
    internal sealed record TestResult(string Id = "", JsonElement? Result = null, string? Error = null) : IPageMessage
    {
        public static string Type => "test:result";
    }

    internal sealed record TodoRepoCheck(string? Folder = null) : IPageMessage
    {
        public static string Type => "todo:repoCheck";
    }

    internal sealed record TodoIssueInfo(string? RequestId = null, string? Folder = null) : IPageMessage
    {
        public static string Type => "todo:issueInfo";
    }
}
