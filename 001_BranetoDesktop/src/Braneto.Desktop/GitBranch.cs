namespace Braneto.Desktop;

// Reads .git and parses git's own output. No CLI write path.
internal static class GitBranch
{
    private const string GitDirMark = "gitdir:";
    private const int ShortHash = 7;
}
