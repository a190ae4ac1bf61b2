using System.Text.RegularExpressions;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

// Turns text from a terminal into an existing path: drive letters,
// forward slashes, ~, :line:col suffixes, enclosing quotes and brackets.
//
// On Windows, Git Bash's "/c/..." is C:\...; any other /name is a path on
// another computer and is refused.
internal static partial class ChangePaths
{
    /// <summary>
    /// IsBroad treats any Windows path this short or shorter as a drive root.
    /// </summary>
    private const int DriveRootLength = 3; // "c:/"

    private const string HomePrefix = "~/";
    private const string HomePrefixWindows = @"~\";

    // FilesUnder walks at most this many entries -- which also keeps a
    // runaway symlink loop bounded.
    public const int MaxWalk = 5000;

    // Windows paths ignore case.
    private static readonly bool Unix = !OperatingSystem.IsWindows();
    public static readonly char Separator = Path.DirectorySeparatorChar;
    public static readonly StringComparer Comparer = Unix ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    public static readonly StringComparison Comparison = Unix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Folder names only match between two separators, so a directory's name needs a trailing
    /// separator added before testing.
    /// </summary>
    [GeneratedRegex(@"[\\/](\.git|\.vs|\.idea|\.claude|node_modules|bin|obj|\$Recycle\.Bin)[\\/]" +
        @"|(\.tmp|~|\.swp|\.lock)$" +
        @"|[\\/]ntuser\.[^\\/]*$" +
        @"|[\\/]\.[\w-]*(history|hst)$", RegexOptions.IgnoreCase)]
    public static partial Regex Ignored();

    // Git Bash styles every drive path /c/...
    [GeneratedRegex(@"^/([a-zA-Z])(?=/|$)/?")]
    private static partial Regex GitBashDrive();

    // :line:col, or in the second capture the (line,col) form of compiler
    // errors: "foo.ts(12,7): error TS2323:".
    [GeneratedRegex(@"(?::(\d+)(?::\d+)?|\((\d+)(?:,\s*\d+)?\)?)$")]
    private static partial Regex LineSuffix();

    // pwsh's Resolve-Path, over this OS's path rules: both the expansion and
    // every matcher that compares two paths want one canonical string.
    public static string Normalize(string path, string cwd)
    {
        path = path.Trim();
        if (path.Length == 0) return null;

        // Git Bash speaks Unix while Windows .NET doesn't: handing "/c/x/y"
        // straight to GetFullPath gives C:\c\x\y.
        // Drives become X:\; a Unix path that names no drive is for elsewhere.
        if (!Unix)
        {
            var drive = GitBashDrive().Match(path);
            if (drive is { Success: true })
            {
                char letter = char.ToUpperInvariant(drive.Groups[1].Value[0]);
                path = letter + @":\" + path[drive.Length..];
            }
            else if (path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal))
            {
                return null; // a Unix path that names no drive
            }

            path = path.Replace('/', '\\');
        }

        try
        {
            // On Windows a rooted "\x" still depends on the current drive, so
            // only a fully qualified path counts as absolute there.
            bool absolute = Unix ? Path.IsPathRooted(path) : Path.IsPathFullyQualified(path);
            if (!absolute)
            {
                // The folder itself must normalize with no folder of its own, so a relative cwd
                // gives null.
                if (cwd is null || Normalize(cwd, null) is not { } root) return null;
                path = Path.Combine(root, path);
            }

            // GetFullPath resolves "." and "..", giving the one canonical form matchers compare.
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (
            e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path yields null instead of throwing.
            return null;
        }
    }

    // The line is always first; a column after it is dropped.
    public static PrintedPath Clean(string text)
    {
        string path = text
            .Trim()
            .TrimStart('"', '\'', '`', '(', '[', '<')
            .TrimEnd('"', '\'', '`', ')', ']', '>', '.', ',', ';', ':');

        int? line = null;
        if (LineSuffix().Match(path) is { Success: true } match)
        {
            path = path[..match.Index];
            // A line too large for int leaves the line null; the suffix is still cut from the
            // path.
            line = int.TryParse(
                match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value,
                out int n) ? n : null;
        }

        return new(path, line);
    }

    // Windows paths with forward slashes still name files, but every matcher
    // in this file compares with the separator the platform uses.
    public static string AsSystem(string clean) => Unix ? clean : clean.Replace('/', '\\');

    /// <summary>
    /// Both prefixes are two characters, so one slice serves either. A bare "~" is left as is.
    /// </summary>
    public static string ExpandHome(string clean) =>
        clean.StartsWith(HomePrefix, StringComparison.Ordinal) ||
        clean.StartsWith(HomePrefixWindows, StringComparison.Ordinal)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                clean[HomePrefix.Length..])
            : clean;

    // On Windows, a /name that isn't a Git Bash drive is a path on another
    // machine: the other end of SSH, or WSL's Linux.
    public static bool IsElsewhere(string clean) =>
        !Unix && clean.StartsWith('/') && !GitBashDrive().IsMatch(clean);

    public static string ElsewhereMessage =>
        $"This file isn't on this {(Unix ? "machine (SSH)" : "PC (SSH or WSL)")}, so Braneto can't preview it.";

    // Inside the pane's folder the folder goes and the rest stays; outside
    // it the whole path shows, marked as outside.
    public static ShownPath Display(string path, string cwd)
    {
        // "C:\" trims to "C:", so the prefix test below still sees "C:\". Without a folder, a path
        // is never marked outside.
        string folder = cwd is not null && Normalize(cwd, null) is { } root
            ? TrimFolder(root).TrimEnd(Separator)
            : null;

        return folder is not null &&
            path.StartsWith(folder + Separator, Comparison)
            ? new(path[(folder.Length + 1)..], false)
            : new(path, folder is not null);
    }

    // Drops a trailing separator, but not from a root: "C:\" isn't "C:" as
    // a directory.
    public static string TrimFolder(string folder) =>
        folder.Length <= 1 || Path.GetPathRoot(folder) == folder
            ? folder
            : folder.TrimEnd(Separator);

    // Git wants / separators; the root may arrive with either.
    public static string RelativeForGit(string root, string path)
    {
        return Unix ? Path.GetRelativePath(root, path)
            : Path.GetRelativePath(root.Replace('/', '\\'), path).Replace('\\', '/');
    }

    // Too broad to walk: a root or drive, a folder right under /, home
    // itself, or the Windows folder.
    public static bool IsBroad(string folder)
    {
        string clean = TrimFolder(folder);
        string home = TrimFolder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        // On Unix, a last '/' at index 0 means one part under root, like "/usr".
        return Unix
            ? clean == "/" || clean.LastIndexOf('/') == 0 || string.Equals(clean, home, Comparison)
            : clean.Length <= DriveRootLength ||
                string.Equals(clean, home, Comparison) ||
                string.Equals(clean, TrimFolder(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows)), Comparison);
    }

    // The topmost part of a path that doesn't exist yet: what an edit there
    // creates. Null when it all exists.
    public static string NewRoot(string path)
    {
        string missing = null;
        string rest = TrimFolder(path);

        // Example: with "/a" existing, "/a/b/c/d.txt" gives "/a/b". Running out of parents returns
        // null.
        while (!string.IsNullOrEmpty(rest) && !Directory.Exists(rest))
        {
            if (File.Exists(rest)) return null; // an edit into a file: not ours to parent
            missing = rest;
            rest = Path.GetDirectoryName(rest);
        }

        return string.IsNullOrEmpty(rest) ? null : missing;
    }

    public static IEnumerable<FileInfo> FilesUnder(string root, bool top = true)
    {
        var start = new DirectoryInfo(root);
        // Breadth first, so folders nearer the root are listed before the cap is reached.
        var queue = new Queue<DirectoryInfo>([start]);
        int seen = 0;

        while (queue.Count > 0 && seen < MaxWalk)
        {
            var dir = queue.Dequeue();

            // A folder that disappears, or a permission error, shouldn't take
            // the whole listing -- and one directory shouldn't be able to turn
            // this into an unbounded scan either: the enumeration is under the
            // cap too, not just the loop.
            List<FileSystemInfo> entries;
            // The entries are read into a list here because C# allows no yield return inside a try
            // that has a catch. The Take keeps the running total at MaxWalk or less.
            try { entries = [.. dir.EnumerateFileSystemInfos().Take(MaxWalk - seen)]; }
            catch (Exception e) when (Storage.IsFileError(e)) { continue; }

            // Folders count toward the cap as well as files.
            seen += entries.Count;

            foreach (var entry in entries)
            {
                switch (entry)
                {
                    case DirectoryInfo d:
                        // Reparse points, such as symlinks and junctions, are never entered.
                        if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                            !Ignored().IsMatch(d.FullName + Separator))
                        {
                            queue.Enqueue(d);
                        }
                        break;

                    // With top false, files directly in the root are left out.
                    case FileInfo f when top || dir != start:
                        yield return f;
                        break;
                }
            }
        }
    }
}
