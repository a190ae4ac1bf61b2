using System.Text.Json.Serialization;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// How a <see cref="Messaging.FromPage.GitChange"/> arrived: a full snapshot,
/// an edit, or git itself.
/// </summary>
internal static class ChangeSources
{
    public const string Snapshot = "snapshot";
    public const string Edit = "edit";
    public const string Git = "git";
}

/// <summary>
/// Which of a file's two views a diff stream was asked for.
/// </summary>
internal static class DiffSides
{
    public const string Staged = "staged";
    public const string Unstaged = "unstaged";

    // A file that git has never seen, which git's own diff will not show.
    public const string Untracked = "untracked";

    // What a git history list got back: one commit's change, both sides of it
    // being about the past and neither of them about the working tree.
    public const string Commit = "commit";
}

/// <summary>
/// The things a caller is allowed to ask the service to do. Deliberately not
/// "arbitrary git argv": every one of these is reversible or named, and nothing
/// here can change a remote or run a hook.
/// </summary>
internal static class GitActions
{
    public const string Stage = "stage";
    public const string Unstage = "unstage";
    public const string Discard = "discard";
    /// <summary>
    /// A separate action from Discard, so dropping every change is always asked for by its own
    /// name.
    /// </summary>
    public const string DiscardAll = "discard-all";
    public const string Delete = "delete";
    public const string Ignore = "ignore";

    // Changing where HEAD points, deliberately and as a word of its own: it is
    // the one thing here that discard-everything is not equal to, because a
    // branch holds commits.
    public const string Switch = "switch";
}

/// <summary>
/// Where <see cref="Messaging.FromPage.GitStatus"/> found a repository's head.
/// </summary>
/// <remarks>
/// A worktree's <c>.git</c> is a file naming the real git directory, not a
/// directory, and a linked worktree has a HEAD of its own that the main
/// repository's does not see.
/// </remarks>
internal static class GitBranch
{
    /// <summary>
    /// The prefix on the single line of a worktree's .git file. The real git directory's path
    /// follows it.
    /// </summary>
    private const string GitDirMark = "gitdir:";

    // git's own short form.
    private const int ShortHash = 7;
}

/// <summary>
/// How a hook's request was answered.
/// </summary>
internal enum HookReply
{
    /// <summary>
    /// Declared first, so default(HookReply) and any unset value read as Unknown. That matches the
    /// ok:false of HookReplies.Unknown.
    /// </summary>
    Unknown,
    Ok,
    SendEdit,
}

/// <summary>
/// Every state an agent pane can report. Kept as these strings because they
/// travel to the page and the API unchanged.
/// </summary>
internal static class AgentStates
{
    /// <summary>
    /// These go to the page and the API unchanged, so changing a spelling changes the state every
    /// reader sees.
    /// </summary>
    public const string Idle = "idle";
    public const string Working = "working";
    public const string NeedsInput = "needs-input";
    public const string Done = "done";
    public const string Error = "error";
    public const string Exited = "exited";
    public const string Attention = "attention";
}
