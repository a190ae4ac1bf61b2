using System.Text.RegularExpressions;

namespace Braneto.Desktop;

/// <summary>
/// A Windows folder as WSL sees it, and a WSL command line that starts there. A drive's folder is under
/// <c>/mnt/&lt;drive&gt;</c>; a folder inside a distribution (<c>\\wsl$\Distro\…</c> or <c>\\wsl.localhost\Distro\…</c>) is
/// the path within it; a Linux path is already one.
/// </summary>
internal static partial class WslFolders
{
    private const string MountRoot = "/mnt/";
    private const string CdOption = "--cd";

    [GeneratedRegex(@"^[A-Za-z]:([\\/]|$)")]
    private static partial Regex DrivePath();

    [GeneratedRegex(@"^[\\/]{2}(wsl\$|wsl\.localhost)[\\/][^\\/]+", RegexOptions.IgnoreCase)]
    private static partial Regex DistributionShare();

    [GeneratedRegex(@"--cd\s+(""[^""]*""|\S+)")]
    private static partial Regex CdArgument();

    /// <summary>
    /// The folder's path inside WSL; null when it has none, or when the drive folder is gone, so that the caller starts
    /// the shell the way it starts one whose folder is missing.
    /// </summary>
    public static string? LinuxFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        path = path.Trim();
        if (path.StartsWith('/')) return path;
        if (DistributionShare().Match(path) is { Success: true } share)
            return "/" + path[share.Length..].Replace('\\', '/').Trim('/');
        if (!DrivePath().IsMatch(path) || !Directory.Exists(path)) return null;
        return (MountRoot + char.ToLowerInvariant(path[0]) + "/" + path[2..].Replace('\\', '/').Trim('/')).TrimEnd('/');
    }

    /// <summary>The WSL command line with its <c>--cd</c> set to the folder, or given one when it has none.</summary>
    public static string StartingIn(string commandLine, string folder)
    {
        var cd = CdOption + " \"" + folder + "\"";
        return CdArgument().IsMatch(commandLine)
            ? CdArgument().Replace(commandLine, cd.Replace("$", "$$"), 1)
            : commandLine + " " + cd;
    }
}
