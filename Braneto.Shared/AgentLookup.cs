/*
 * Finds the first executable file for a command name by walking PATH entries in order, trying each
 * PATHEXT extension on Windows (minus .ps1) or the bare name elsewhere. Each entry is expanded and
 * normalised to a full path without a trailing separator. It is passed over when it equals the
 * optional skip directory, does not exist, or holds any file starting with "braneto-hook". The
 * one-argument overload reads PATH and PATHEXT from the environment and skips no directory.
 */
namespace Braneto.Shared;

/// <summary>Locates a CLI on PATH, skipping folders that hold this hook's own files.</summary>
internal static class AgentLookup
{
    public const string WindowsExe = ".exe";

    /// <summary>
    /// Used whenever PATHEXT is unset or only whitespace.
    /// </summary>
    private const string DefaultPathExt = ".COM;.EXE;.BAT;.CMD";
    /// <summary>
    /// Any one of the three execute bits is enough for a Unix file to qualify.
    /// </summary>
    private const UnixFileMode Executable = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    public static string? FindReal(string name, string? path, string? pathExt, string? skipDirectory = null)
    {
        // Normalised the same way as each PATH entry so that "C:\tools\" and "C:\tools" compare
        // equal; a null skip never equals a real directory.
        string? skip = skipDirectory is null ? null : Normalize(skipDirectory);

        // Candidates are tried in PATHEXT order, as PowerShell resolves them, without launching PowerShell; .ps1 scripts are skipped.
        IEnumerable<string> extensions = OperatingSystem.IsWindows() ? (string.IsNullOrWhiteSpace(pathExt) ? DefaultPathExt : pathExt).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(ext => !ext.Equals(".ps1", StringComparison.OrdinalIgnoreCase)) : [""];

        // A null PATH splits to nothing, so the method returns null.
        foreach (string raw in (path ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string directory;
            try
            {
                // ExpandEnvironmentVariables leaves unknown tokens unchanged.
                directory = Normalize(Environment.ExpandEnvironmentVariables(raw.Trim('"')));
                // The folder scan in IsAgentFolder is the costliest check, so it runs only after
                // the skip and existence tests pass.
                if (string.Equals(directory, skip, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(directory) || IsAgentFolder(directory)) continue;
            }
            // Invalid PATH entries are skipped rather than aborting the lookup.
            catch (Exception exn) when (exn is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException) { continue; }

            foreach (string extension in extensions)
            {
                // The extension is lowercased, so "claude" with ".EXE" yields "claude.exe".
                string candidate = Path.Combine(directory, name + extension.ToLowerInvariant());
                // On Windows, existence alone qualifies a file, since the extension was already
                // filtered through PATHEXT.
                if (File.Exists(candidate) && (OperatingSystem.IsWindows() || (File.GetUnixFileMode(candidate) & Executable) != 0)) return candidate;
            }
        }
        return null;
    }

    public static string? FindReal(string name) => FindReal(name, Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("PATHEXT"));

    private static string Normalize(string directory) => Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// This is a prefix match, so a file like "braneto-hook.exe" or "braneto-hook.json" marks the
    /// folder.
    /// </summary>
    private static bool IsAgentFolder(string directory) => Directory.EnumerateFiles(directory, "braneto-hook*").Any();
}
