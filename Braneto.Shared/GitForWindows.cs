namespace Braneto.Shared;

/// <summary>The paths inside the Git for Windows installation directory.</summary>
internal static class GitForWindows
{
    /// <summary>The installation directory name under a machine's Program Files.</summary>
    public const string Folder = "Git";
    /// <summary>The per-account installer's location under the user's local programs directory.</summary>
    public const string UserPrograms = "Programs";
    /// <summary>
    /// Bin, BashExe and GitExe are single path segments, without separators, that callers join
    /// under Folder.
    /// </summary>
    public const string Bin = "bin";
    public const string BashExe = "bash.exe";
    public const string GitExe = "git.exe";
}
