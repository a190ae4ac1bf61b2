/*
 * Finds a repository's worktrees and stale local branches and removes them on request. Worktrees()
 * splits git's NUL-separated porcelain listing into one block per tree and runs a status in each
 * live one to count its changes. Remove() looks the path up in a fresh listing and refuses the
 * main, current or locked tree. Candidates() picks a base branch and flags the other local
 * branches as merged, gone or old, and Prune() recomputes that list so a request can only delete
 * names it still holds.
 */
using System.Globalization;
using static Braneto.Desktop.GitCommands;

namespace Braneto.Desktop;

static class GitCleanup
{
    /// <summary>
    /// Strips the remote part from a base such as "origin/main", leaving "main".
    /// </summary>
    const string OriginPrefix = Origin + "/";
    static readonly string[] Protected = ["main", "master", "develop"];
    const int OldDays = 90;

    /// <summary>List the worktrees of a repository.</summary>
    public static IReadOnlyList<GitWorktree> Worktrees(string root, GitRunner git) =>
        GitView.Text(git, root, [Worktree, List, Porcelain, Options.NulTerminated])
            .Split("\0\0", StringSplitOptions.RemoveEmptyEntries)
            .Select((block, index) => ReadWorktree(root, git, block, index == 0))
            .ToList();

    /// <summary>
    /// The caller passes main as true only for the first block, which is the main worktree.
    /// </summary>
    static GitWorktree ReadWorktree(string root, GitRunner git, string block, bool main)
    {
        var fields = block.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        // Returns the text after "name " in the first matching field, or "" if there is none;
        // "branch refs/heads/feature" gives "refs/heads/feature", and a detached tree has no
        // branch field, so its branch becomes null.
        string Value(string name) => fields.FirstOrDefault(f => f.StartsWith(name + " ", StringComparison.Ordinal))?[(name.Length + 1)..] ?? "";

        var path = Value("worktree");
        var branch = Value("branch");
        var prunable = fields.Any(f => f == "prunable" || f.StartsWith("prunable ", StringComparison.Ordinal));
        // A prunable tree gets 0 without running status in its directory.
        var changes = prunable ? 0 : Changes(path, git);
        return new(
            path,
            branch.Length == 0 ? null : branch[Refs.HeadsPrefix.Length..],
            Value("HEAD"),
            main,
            SamePath(path, root, git),
            changes,
            fields.Any(f => f == "locked" || f.StartsWith("locked ", StringComparison.Ordinal)),
            prunable);
    }

    /// <summary>
    /// Counts distinct paths, so a.txt staged and modified again plus untracked b.txt gives 2.
    /// </summary>
    static int Changes(string root, GitRunner git)
    {
        var status = GitOutput.Status(root, GitView.Text(git, root, GitView.StatusCommand));
        return status.Staged
            .Concat(status.Unstaged)
            .Concat(status.Untracked)
            .Concat(status.Conflicted)
            .Select(f => f.Path).Distinct(StringComparer.Ordinal).Count();
    }

    static bool SamePath(string a, string b, GitRunner git)
    {
        static string Normal(string p) => p.TrimEnd('/', '\\').Replace('\\', '/');
        // Case is ignored only for a local runner on Windows, where "C:\Repo\" and "c:/repo" match
        // after trimming and turning slashes forward.
        var comparison = git is LocalGitRunner && OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(Normal(a), Normal(b), comparison);
    }

    /// <summary>Remove a linked worktree.</summary>
    public static GitActionDone Remove(string root, string path, bool force, GitRunner git)
    {
        // The path must match a worktree git lists right now; a null path never matches.
        var tree = Worktrees(root, git).FirstOrDefault(w => path != null && SamePath(w.Path, path, git))
            ?? throw new ArgumentException("That worktree isn't in the repository.");
        if (tree.Main || tree.Current || tree.Locked)
        {
            throw new InvalidOperationException("The main, current or locked worktree cannot be removed.");
        }

        if (!force && tree.Changes > 0)
        {
            throw new InvalidOperationException($"It has {tree.Changes} uncommitted changes.");
        }

        // A forced removal discards uncommitted work, so a snapshot of the tree is taken first
        // unless it is prunable.
        if (force && !tree.Prunable)
        {
            GitSnapshots.Before(tree.Path, "beforeRemove", git);
        }

        git.Run(root,  force
            ? new[] { Worktree, RemoveWorktree, Options.Force, Options.Paths, tree.Path }
            : new[] { Worktree, RemoveWorktree, Options.Paths, tree.Path });
        return new(true, null);
    }

    /// <summary>Branches already merged into the default branch, or with a gone upstream, or untouched for 90 days.</summary>
    public static PruneCandidates Candidates(string root, GitRunner git)
    {
        var branches = GitView.Branches(root, git).Where(b => !b.Remote).ToList();
        var baseBranch = DefaultBranch(root, git, branches);
        if (baseBranch is null)
        {
            return new(null, []);
        }
        var worktrees = Worktrees(root, git);
        var baseName = baseBranch.StartsWith(OriginPrefix, StringComparison.Ordinal)
            ? baseBranch[OriginPrefix.Length..] : baseBranch;
        var candidates = new List<PruneCandidate>();
        // Skips the current branch, the base under either spelling, the protected names and any
        // branch checked out in a worktree.
        foreach (var branch in branches.Where(b =>
            !b.Current
            && b.Name != baseBranch
            && b.Name != baseName
            && !Protected.Contains(b.Name)
            && worktrees.All(w => w.Branch != b.Name)))
        {
            // Counts commits on the branch that the base lacks; 0 means merged. Reasons add up: 0
            // unmerged and a last commit 120 days ago gives merged and old.
            var unmerged = int.Parse(GitView.Text(git, root, [RevList, "--count", baseBranch + GitCommands.Range + branch.Ref]).Trim(), CultureInfo.InvariantCulture);
            var reasons = new List<string>();
            if (unmerged == 0)
            {
                reasons.Add("merged");
            }
            if (branch.Gone)
            {
                reasons.Add("gone");
            }
            var lastCommit = DateTimeOffset.Parse(branch.Date, CultureInfo.InvariantCulture);
            if (lastCommit < DateTimeOffset.UtcNow.AddDays(-OldDays))
            {
                reasons.Add("old");
            }
            if (reasons.Count > 0)
            {
                candidates.Add(new(branch.Name, reasons, branch.Date, unmerged, null));
            }
        }
        return new(baseBranch, candidates);
    }

    static string DefaultBranch(string root, GitRunner git, IReadOnlyList<GitBranchInfo> branches)
    {
        try
        {
            // Gives a short name such as "origin/main"; if git fails, the first protected name
            // that exists locally is used, or null.
            return GitView.Text(git, root, [SymbolicRef, QuietLong, Short, Refs.RemotesPrefix + Origin + "/" + Head]).Trim();
        }
        catch (GitFailedException)
        {
            return Protected.FirstOrDefault(name => branches.Any(b => b.Name == name));
        }
    }

    /// <summary>Delete branches, each keeping its tip in a backup ref.</summary>
    public static PruneResult Prune(string root, IReadOnlyList<string> branches, GitRunner git)
    {
        var selected = (branches ?? []).Distinct(StringComparer.Ordinal).ToList();
        // Only what Candidates() offered may go - the request isn't trusted with the protected branches.
        var allowed = Candidates(root, git).Branches.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        if (selected.Any(b => !allowed.Contains(b)))
        {
            throw new ArgumentException("A selected branch is no longer a cleanup candidate.");
        }
        // Backups are taken for every branch before the first delete, and only with a local
        // runner.
        var backups = git is LocalGitRunner
            ? selected.Select(b => GitBackups.Take(root, b, "prune", git)).ToList()
            : [];
        foreach (var each in selected)
        {
            // -D deletes unmerged branches too, which gone or old candidates may be.
            git.Run(root, new[] { Branch, DeleteBranch, Options.Paths, each });
        }
        return new(selected, backups);
    }
}
