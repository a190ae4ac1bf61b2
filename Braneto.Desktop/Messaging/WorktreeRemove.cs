namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Remove the worktree of <c>Repo</c> at <c>Path</c> (which the page already checked has no
    /// uncommitted changes unless <c>Force</c> is set); when <c>DeleteBranch</c> is set, also delete
    /// <c>Branch</c> there (retrying with <c>-D</c> if the plain delete fails). Replies with a
    /// <c>worktree:removed</c> event.
    /// </summary>
    internal sealed record WorktreeRemove(string? RequestId = null, string? Repo = null, string? Path = null, string? Branch = null, bool DeleteBranch = false, bool Force = false) : IPageMessage
    {
        /// <summary>
        /// With both flags false by default, a bare message removes the worktree and keeps its
        /// branch. The worktree must go before the branch delete, because git refuses to delete a
        /// branch that is still checked out in a worktree. The -D retry covers unmerged branches
        /// that -d rejects.
        /// </summary>
        public static string Type => "worktree:remove";

        /// <summary>Correlates the <c>worktree:removed</c> reply.</summary>
        public string? RequestId { get; init; } = RequestId;
        /// <summary>The repo root the worktree belongs to.</summary>
        public string? Repo { get; init; } = Repo;
        /// <summary>The worktree path (the directory that becomes a tile) to remove.</summary>
        public string? Path { get; init; } = Path;
        /// <summary>The branch the worktree is checked out at — used for the optional branch delete.</summary>
        public string? Branch { get; init; } = Branch;
        /// <summary>When true, also run <c>git branch -d</c> (then <c>-D</c> on failure) on
        /// <c>Branch</c> after removing the worktree.</summary>
        public bool DeleteBranch { get; init; } = DeleteBranch;
        /// <summary>When true, remove the worktree even if it has uncommitted changes.</summary>
        public bool Force { get; init; } = Force;
    }
}
