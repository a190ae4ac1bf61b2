using System.Text.Json.Nodes;

namespace Braneto.Desktop.Messaging;

#if LEFT_OUT // page messages that no handler takes and that repeat other wire types
// ---- page → host ----
internal static partial class FromPage {
    internal sealed record GetRepos(string? RequestId) : IPageMessage {
        public static string Type => "gitview:getRepos";
    }

    internal sealed record GetState(string RequestId, string Path) : IPageMessage {
        public static string Type => "gitview:getState";
    }

    internal sealed record Git(string RequestId, string Path, string Action,
                               JsonObject? Args) : IPageMessage {
        public static string Type => "git:action";
    }

    internal sealed record CreateWorktree(string RequestId, string Repo,
                                          string? Branch, string? Path,
                                          string? Copy, bool? BumpClaude) : IPageMessage {
        public static string Type => "worktree:create";
    }

    internal sealed record RemoveWorktree(string RequestId, string Repo, string Path,
                                          bool? DeleteBranch) : IPageMessage {
        public static string Type => "worktree:remove";
    }

    internal sealed record GetWorktrees(string RequestId, string Repo) : IPageMessage {
        public static string Type => "worktree:get";
    }

    internal sealed record IncrementClickCount() : IPageMessage {
        public static string Type => "doodle:clicked";
    }

    internal sealed record Resize(
        int Columns,
        int Rows
    ) : IPageMessage {
        public static string Type => "terminal:resize";
    }

    internal sealed record OpenLink(
        string Url,
        string? Path,
        int? Line,
        int? Column,
        string? Cwd
    ) : IPageMessage {
        public static string Type => "terminal:openLink";
    }
}
#endif

// ---- host → page ----
internal static partial class ToPage {
#if LEFT_OUT // a copy: ToPage.ChangesDiffed is built from ToPage.LayoutsChanges.cs
    internal sealed record ChangesDiffed(
        string RequestId,
        IReadOnlyList<int[]> Ops,
        int Added,
        int Removed
    ) : IHostMessage {
        public static string Type => "changes:diffed";
    }
#endif

    internal sealed record PreviewFileChanged(string Path, bool Exists) : IHostMessage {
        public static string Type => "preview:fileChanged";
    }

    internal sealed record ChangeResolved(string RequestId, string? Path, int? Line,
                                          string? Error,
                                          bool Folder = false) : IHostMessage {
        public static string Type => "changes:resolved";
    }
    internal sealed record ChangesFound(string RequestId, IReadOnlyList<ChangeHit> Hits,
                                        string? Error) : IHostMessage {
        public static string Type => "changes:found";
    }

    internal sealed record GitStates(IReadOnlyList<GitFolderState> States) : IHostMessage {
        public static string Type => "git:status";
    }

    internal sealed record GitViewResult(string RequestId, object? Data,
                                       string? Error) : IHostMessage {
        public static string Type => "gitview:result";
    }

    internal sealed record WorktreeCreated(string RequestId, string Repo, string Path,
                                           string Branch, object? Copied) : IHostMessage {
        public static string Type => "worktree:reply";
        public bool Ok { get; } = true;
    }
    internal sealed record WorktreeState(string RequestId, object? Status) : IHostMessage {
        public static string Type => "worktree:reply";
        public bool Ok { get; } = true;
    }
    internal sealed record WorktreeDone(string RequestId) : IHostMessage {
        public static string Type => "worktree:reply";
        public bool Ok { get; } = true;
    }
    internal sealed record WorktreeFailed(string RequestId, string Error) : IHostMessage {
        public static string Type => "worktree:reply";
        public bool Ok { get; } = false;
    }
}
