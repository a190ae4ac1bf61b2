using static Braneto.Desktop.GitCommands;

namespace Braneto.Desktop;

/// <summary>
/// Worktrees for the page's tiles: one made beside the repository on a new or an existing branch,
/// with the repository's untracked setup files (those git ignores at its top, such as <c>.env</c>)
/// copied in; whether its branch is still checked out there; and its removal with the branch.
/// A failure is git's own, an IOException.
/// </summary>
internal sealed class Worktrees(LocalGitRunner git)
{
    internal sealed record Made(string Repo, string Path, string Branch, IReadOnlyList<string> Copied);

    internal sealed record State(bool Exists, bool CheckedOut);

    public Made Create(string folder, string branch, string? from)
    {
        if (string.IsNullOrWhiteSpace(branch)) throw new IOException("Name the worktree's branch.");
        var repo = Path.GetFullPath(GitView.Text(git, folder, ["rev-parse", "--show-toplevel"]).Trim());
        var path = Path.Combine(Path.GetDirectoryName(repo)!, Path.GetFileName(repo) + "-" + branch.Replace('/', '-'));
        git.Run(repo, string.IsNullOrEmpty(from)
            ? [Worktree, Add, path, branch]
            : [Worktree, Add, "-b", branch, path, from]);

        var copied = new List<string>();
        foreach (var name in GitView.Text(git, repo, ["ls-files", "--others", "--ignored", "--exclude-standard", "--directory"])
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (name.Contains('/') || !File.Exists(Path.Combine(repo, name))) continue;
            File.Copy(Path.Combine(repo, name), Path.Combine(path, name), overwrite: false);
            copied.Add(name);
        }
        return new(repo, path, branch, copied);
    }

    public State Status(string repo, string path, string branch)
    {
        var tree = GitCleanup.Worktrees(repo, git).FirstOrDefault(w => SamePath(w.Path, path));
        return new(tree is not null, tree?.Branch == branch);
    }

    public void Remove(string repo, string path, string branch, bool deleteBranch, bool force)
    {
        git.Run(repo, force ? [Worktree, RemoveWorktree, "--force", path] : [Worktree, RemoveWorktree, path]);
        if (!deleteBranch || string.IsNullOrEmpty(branch)) return;
        try { git.Run(repo, Branch, DeleteRef, branch); }
        catch (GitFailedException) when (force) { git.Run(repo, Branch, DeleteBranch, branch); }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
