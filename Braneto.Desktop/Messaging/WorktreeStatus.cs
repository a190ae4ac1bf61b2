namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Re-check whether <c>Branch</c> in <c>Repo</c> is checked out at <c>Path</c>, off HostApp's main
    /// thread. Replies with a <c>worktree:status</c> event.
    /// </summary>
    internal sealed record WorktreeStatus(string? RequestId = null, string? Repo = null, string? Path = null, string? Branch = null) : IPageMessage
    {
        /// <summary>
        /// The reply event uses the same name as this request, so the two are told apart by
        /// direction, and RequestId pairs them. Every field defaults to null.
        /// </summary>
        public static string Type => "worktree:status";

        /// <summary>Correlates the <c>worktree:status</c> reply.</summary>
        public string? RequestId { get; init; } = RequestId;
        /// <summary>The repo root the worktree belongs to.</summary>
        public string? Repo { get; init; } = Repo;
        /// <summary>The worktree path whose checkout state to re-check.</summary>
        public string? Path { get; init; } = Path;
        /// <summary>The branch the worktree is checked out at.</summary>
        public string? Branch { get; init; } = Branch;
    }
}
