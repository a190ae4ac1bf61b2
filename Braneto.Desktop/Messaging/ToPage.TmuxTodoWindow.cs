using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>The shapes of every host -&gt; WebView message. The host serialises these values to JSON.</summary>
internal static partial class ToPage
{
    /// <summary>Output bytes for a tmux window, base64. The frontend appends them to that tile's own live xterm.</summary>
    internal sealed partial record TmuxData : IHostMessage;

    /// <summary>A tmux client exited gracefully (detached, or its tmux session was killed).</summary>
    internal sealed record TmuxExit(string Id, int Code) : IHostMessage
    {
        /// <summary>
        /// Being static, the tag belongs to the record type rather than to any instance, so every
        /// TmuxExit carries this same value.
        /// </summary>
        public static string Type => "tmux:exit";
    }

    /// <summary>A tmux client process couldn't start (or impossibly raced its exit handler) - fail the tile, no retry.</summary>
    internal sealed record TmuxFailed(string Id, int Code, string Error) : IHostMessage
    {
        public static string Type => "tmux:exit";
    }

    /// <summary>
    /// Run a JavaScript script in the WebView and relay its serialised result back as a <c>testEval</c>.
    /// The hidden inspection endpoint (see <c>Hidden/EvalEndpoint.cs</c>) posts this in response to a
    /// loopback <c>/eval</c> request; the result comes back as a <c>FromPage.TestEvalResult</c>. Production
    /// UI never sends this.
    /// </summary>
    internal sealed record TestEval(string Id, string Code) : IHostMessage
    {
        public static string Type => "test:eval";
    }

    /// <summary>Whether the folder chosen for a Todo pane is a GitHub checkout (of anyone's repo at all).</summary>
    internal sealed record TodoRepoChecked(string Folder, bool OnGitHub) : IHostMessage
    {
        public static string Type => "todo:repoChecked";
    }

    /// <summary>The remote <c>owner/name</c> and open issue labels of a Todo pane's GitHub repo (from <c>JavaScript/lib/todo.mjs</c>).</summary>
    internal sealed record TodoIssueInfo(string RequestId, string Repo, IReadOnlyList<string> Labels, string Error = null) : IHostMessage
    {
        /// <summary>
        /// Error has a default, so a successful reply can be built from RequestId, Repo and Labels
        /// alone.
        /// </summary>
        public static string Type => "todo:issueInfo";
    }

    /// <summary>Result of creating a Todo pane's GitHub issue (from <c>JavaScript/lib/todo.mjs</c>): its URL and, when parseable, its number.</summary>
    internal sealed record TodoIssueCreated(string RequestId, string Url, int? Number, string Error = null) : IHostMessage
    {
        /// <summary>
        /// Number is nullable for results whose URL yields no parseable number. Error is optional
        /// here too, so successful replies need not supply it.
        /// </summary>
        public static string Type => "todo:issueCreated";
    }

    /// <summary>
    /// Whether the host window is maximized, minimized and focused right now.
    /// </summary>
    internal sealed record WindowState(bool Maximized, bool Minimized, bool Active) : IHostMessage
    {
        /// <summary>
        /// All three flags travel in one message, so each update reports the whole window state,
        /// not just the flag that changed.
        /// </summary>
        public static string Type => "windowState";
    }

    /// <summary>A Web pane title bar was dragged (moved in the main window, or - when <see cref="Dropped"/> - dropped over the site's tile).</summary>
    internal sealed partial record WindowDragged(string Name, double? X, double? Y, bool Dropped) : IHostMessage
    {
        /// <summary>Discriminates the FromPage, ToPage subtype.</summary>
        public static string Type
        {
            get => "window:dragged";
        }
    }
}
