/*
 * Runs the write-side git operations for a repository at root: pushing, committing and undoing the
 * last commit. Each goes through a GitRunner, reading state with GitView.Text and changing it with
 * Write. Push first calls PushInfo to find the branch, remote and upstream, then builds its
 * refspec from them. Undo refuses commits already on a remote or a detached HEAD before resetting.
 */
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

internal static class GitWrites {
    private static readonly TimeSpan PushTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CommitTimeout = PushTimeout;
    private const string Origin = "origin", Parent = "HEAD~1";

    public static GitPushInfo PushInfo(string root, GitRunner git) {
        var branch = GitView.Text(git, root, "symbolic-ref", "--quiet", "--short", "HEAD").Trim();
        var upstream = GitView.Text(git, root, "for-each-ref", "--format=%(upstream:short)", $"refs/heads/{branch}").Trim();
        // With no upstream the remote is assumed to be origin; otherwise the branch's configured
        // remote is read.
        var remote = upstream.Length == 0 ? Origin : GitView.Text(git, root, "config", "--get", $"branch.{branch}.remote").Trim();
        var target = GitView.Text(git, root, "remote", "get-url", "--push", remote).Trim();
        // Without an upstream, the commits to push are those on HEAD that no ref under that remote
        // has; otherwise it is upstream..HEAD.
        var range = upstream.Length == 0 ? new[] { "HEAD", "--not", $"--remotes={remote}" } : new[] { $"{upstream}..HEAD" };
        // Each log line holds hash, subject and author name, separated by NUL bytes.
        var commits = GitView.Text(git, root, ["log", "--format=%H%x00%s%x00%an", .. range])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r').Split('\0'))
            .Select(fields => new GitPushCommit(fields[0], fields[1], fields[2]))
            .ToList();
        var hook = git.HasPrePushHook(root);
        return new GitPushInfo(branch, remote, target, upstream.Length == 0 ? null : upstream, upstream.Length == 0, commits, hook);
    }

    public static GitPushOutput Push(string root, GitRunner git) {
        var info = PushInfo(root, git);
        // An upstream such as "origin/main" loses the remote name and slash, leaving "main" as the
        // destination branch.
        var name = info.NewBranch ? info.Branch : info.Upstream!.Substring(info.Remote.Length + 1);
        var destination = $"HEAD:refs/heads/{name}";
        var args = info.NewBranch ? new[] { "push", "--set-upstream", "--", Origin, destination } : new[] { "push", "--", info.Remote, destination };
        return new(git.Write(root, args, PushTimeout));
    }

    public static GitCreatedCommit Commit(string root, string message, bool all, GitRunner git) {
        if (string.IsNullOrWhiteSpace(message)) {
            throw new ArgumentException("Enter a commit message.");
        }
        if (all) {
            git.Write(root, ["add", "--all"]);
        }
        git.Write(root, ["commit", "--message", message], CommitTimeout);
        return new(GitView.Text(git, root, "rev-parse", "HEAD").Trim());
    }

    public static object? Undo(string root, GitRunner git) {
        git.Run(root, ["rev-parse", "--verify", Parent]);
        // Any remote-tracking ref containing HEAD means the commit was already pushed.
        if (GitView.Text(git, root, "for-each-ref", "--contains=HEAD", "--format=%(refname)", "refs/remotes/").Trim().Length > 0) {
            throw new InvalidOperationException("This commit is already on a remote branch.");
        }
        var branch = GitView.Text(git, root, "branch", "--show-current").Trim();
        if (branch.Length == 0) {
            throw new InvalidOperationException("Check out a branch before undoing a commit.");
        }
        // A backup is taken only for the local runner type.
        if (git is LocalGitRunner) {
            GitBackups.Take(root, branch, "undoCommit", git);
        }
        // A soft reset moves the branch to the parent but keeps the undone commit's changes
        // staged.
        git.Write(root, ["reset", "--soft", Parent]);
        return null;
    }
}
