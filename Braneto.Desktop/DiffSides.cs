namespace Braneto.Desktop;

// The side a diff reads from and the primitive git applies, kept in one place: GitLine.Side carries
// the first, GitAction.Kind the rest.
internal static class DiffSides
{
    /// <summary>
    /// These are wire strings, so renaming one changes what GitLine.Side or GitAction.Kind carries.
    /// </summary>
    public const string Staged = "staged";
    public const string Unstaged = "unstaged";
    public const string Untracked = "untracked";
    public const string Commit = "commit";
}
