namespace Braneto.Desktop;

// Reads .git and parses git's own output. No CLI write path.
internal static class GitBranch
{
    private const string GitDirMark = "gitdir:";
    private const int ShortHash = 7;
    private const string RefMark = "ref: ", HeadsPrefix = "refs/heads/";

    /// <summary>The branch checked out where <paramref name="folder"/> is, read from its HEAD (a worktree's
    /// own, through the gitdir its .git file names): the short hash when detached, and
    /// <paramref name="fallback"/> outside a repository or when HEAD can't be read.</summary>
    public static string? Of(string? folder, string? fallback)
    {
        try
        {
            if (GitStatus.RootOf(folder) is not { } root) return fallback;
            string git = Path.Combine(root, GitCommands.DotGit);
            if (File.Exists(git))
            {
                string mark = File.ReadLines(git).FirstOrDefault() ?? "";
                if (!mark.StartsWith(GitDirMark, StringComparison.Ordinal)) return fallback;
                git = Path.GetFullPath(mark[GitDirMark.Length..].Trim(), root);
            }
            string head = File.ReadAllText(Path.Combine(git, GitCommands.Head)).Trim();
            if (head.StartsWith(RefMark, StringComparison.Ordinal))
            {
                string name = head[RefMark.Length..];
                return name.StartsWith(HeadsPrefix, StringComparison.Ordinal) ? name[HeadsPrefix.Length..] : name;
            }
            return head.Length >= ShortHash ? head[..ShortHash] : fallback;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return fallback; }
    }
}
