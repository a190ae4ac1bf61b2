using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging
{
    internal static partial class FromPage
    {
        /// <summary>Git View: the backup branches on a repo's remote.</summary>
        internal sealed partial record GitViewBackups : IPageMessage
        {
            /// <summary>
            /// The out parameters must keep this order, since a caller's (requestId, remote, root)
            /// takes values by position and, with all three typed string?, a swap would still
            /// compile.
            /// </summary>
            public void Deconstruct(out string? RequestId, out string? Remote, out string? Root)
            {
                RequestId = this.RequestId;
                Remote = this.Remote;
                Root = this.Root;
            }
        }

        /// <summary>Git View: restore a backup.</summary>
        internal sealed record GitViewBackupRestore(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null,
            string? Id = null
        ) : IPageMessage
        {
            /// <summary>
            /// The page names each message by its Type string, so this text must match what the
            /// page sends, including case.
            /// </summary>
            public static string Type => "gitview:backupRestore";
        }

        /// <summary>Git View: stage or unstage specific lines within one file, given as indices
        /// of removed and added lines.</summary>
        internal sealed record GitViewStageLines(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null,
            string? Path = null,
            string? Side = null,
            string? Action = null,
            IReadOnlyList<int>? Removed = null,
            IReadOnlyList<int>? Added = null
        ) : IPageMessage
        {
            public static string Type => "gitview:stageLines";
        }

        /// <summary>Git View: the repo's registered worktrees.</summary>
        internal sealed record GitViewWorktrees(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null
        ) : IPageMessage
        {
            public static string Type => "gitview:worktrees";
        }

        /// <summary>Git View: remove a worktree.</summary>
        internal sealed record GitViewWorktreeRemove(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null,
            string? Path = null,
            bool Force = false
        ) : IPageMessage
        {
            /// <summary>
            /// A message that leaves out Force gets false, so the removal is not forced.
            /// </summary>
            public static string Type => "gitview:worktreeRemove";
        }

        /// <summary>Git View: the branches that are candidates for pruning.</summary>
        internal sealed record GitViewPruneCandidates(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null
        ) : IPageMessage
        {
            public static string Type => "gitview:pruneCandidates";
        }

        /// <summary>Git View: prune the given branches.</summary>
        internal sealed record GitViewPruneBranches(
            string? RequestId = null,
            string? Remote = null,
            string? Root = null,
            IReadOnlyList<string>? Branches = null
        ) : IPageMessage
        {
            public static string Type => "gitview:pruneBranches";
        }

        /// <summary>Dropdown export: a tab layout to be written under a user-chosen name.</summary>
        internal sealed partial record LayoutExport(
            string? Name = null,
            JsonElement Layout = default
        ) : IPageMessage
        {
            /// <summary>
            /// Layout defaults to default(JsonElement), whose ValueKind is Undefined, and reading
            /// such an element throws InvalidOperationException, so check ValueKind before using
            /// it.
            /// </summary>
            public static string Type => "layout:export";
        }
    }
}
