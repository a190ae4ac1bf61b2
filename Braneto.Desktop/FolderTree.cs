using System.IO;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>One entry of a tree: a subfolder and whether it has any of its own.</summary>
/// <param name="Name">The folder's name</param>
/// <param name="HasFolders">Whether the folder contains anything to expand</param>
/// <param name="Label">The drive's label, for a drives: entry</param>
internal sealed record TreeFolder(string Name, bool HasFolders, string? Label = null);

/// <summary>What can be read of one of the paths to expand.</summary>
/// <param name="Path">The folder that was asked about</param>
/// <param name="Full">Its full path, where it could be read</param>
/// <param name="Folders">The folders it contains</param>
internal sealed record TreeBranch(
    string Path, string? Full, IReadOnlyList<TreeFolder> Folders, string? Error = null,
    IReadOnlyList<FolderEntry>? Entries = null);

/// <summary>Which folders each one contains, so an expanded branch can mark the ones with a
/// chevron of their own instead of showing them bare.</summary>
/// <remarks>Over ssh, every path about to be expanded is answered in one round trip. Paths
/// that can't be read answer with no folders and an error.</remarks>
internal sealed class FolderTree(IProcessRunner runner)
{
    /// <summary>Reads the folders each of these contains, now.</summary>
    /// <param name="paths">Absolute paths, in order</param>
    public static List<TreeBranch> Here(IReadOnlyList<string> paths, bool files = false) =>
        paths.Select(p => Here(p, files)).ToList();

    private static TreeBranch Here(string path, bool files)
    {
        if (path == "drives:")
        {
            // A drive that isn't ready would fail when its label is read. Every drive is shown as
            // expandable without being read.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => new TreeFolder(d.Name, true, LocalFiles.DriveLabel(d))).ToList();
            return new(path, path, drives, null, files ? LocalFiles.List(path).Entries : null);
        }

        FolderListing listing;
        try { listing = LocalFiles.List(path); }
        catch (IOException e)
        {
            // The failure stays on this path, and the others still get read.
            return new(path, null, Array.Empty<TreeFolder>(), e.Message);
        }

        var folders = listing.Entries.Where(e => e.IsDirectory)
            .Select(e => new TreeFolder(e.Name,
                HasInside(Path.Combine(listing.Path, e.Name), files))).ToList();
        return new(path, listing.Path, folders, null, files ? listing.Entries : null);
    }

    /// <summary>Whether anything is inside <paramref name="folder"/> — any entry when files
    /// are listed, otherwise any subfolder.</summary>
    /// <remarks>Only the first entry is read: a folder with thousands of subfolders would
    /// otherwise cost seconds before its branch opens.</remarks>
    private static bool HasInside(string folder, bool files)
    {
        try
        {
            // When files are shown, a folder holding only files still gets a chevron.
            return files
                ? Directory.EnumerateFileSystemEntries(folder, "*", LocalFiles.ListOptions).Any()
                : Directory.EnumerateDirectories(folder, "*", LocalFiles.ListOptions).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder counts as empty; opening it shows the complaint.
            return false;
        }
    }

    /// <summary>Reads the folders each of these contains on the server.</summary>
    /// <remarks>One ssh run of a shell script answers for every path.</remarks>
    public List<TreeBranch> OnServer(FileServer server, IReadOnlyList<string> paths,
        bool files = false)
    {
        // The paths reach the script quoted, so the script expands a leading ~ itself.
        var request = ScriptRequest(server, Script, new[] { files ? WithFiles : FoldersOnly }
            .Concat(paths), ServerTimeout);
        // The script numbers its markers by position, so Parse maps "@@2" back to paths[2].
        return Parse(Succeeded(runner.Run(request)), paths, files);
    }

    /// <summary>How long ssh gets to hold up a new expand — long enough for a bad connection
    /// to repair itself, short enough that a server that went away stops the expand rather than
    /// hanging the window.</summary>
    private static readonly TimeSpan ServerTimeout = TimeSpan.FromMinutes(1);

    /// <summary>What an ssh script run is: the script rides in one quoted word, its operands
    /// after it.</summary>
    /// <remarks><c>sh -c 'script' sh a</c> sets <c>$0=sh</c> and <c>$1=a</c>; without the
    /// <c>sh</c>, the first operand would become <c>$0</c>.</remarks>
    public static ProcessRequest ScriptRequest(FileServer server, string script,
        IEnumerable<string> arguments, TimeSpan timeout)
    {
        // carriage returns would break the script's lines
        string s = script.Replace("\r", string.Empty, StringComparison.Ordinal);
        // The trailing "sh" fills $0, so the mode word becomes $1, which the script shifts off
        // before looping over the paths.
        string line = "sh -c " + SshGitRunner.Quote(s) + " sh "
            + string.Join(' ', arguments.Select(SshGitRunner.Quote));
        // BatchMode makes ssh fail rather than wait at a password prompt nobody can see.
        return new(SessionProfiles.SshCommand, Array.Empty<string>())
        {
            CommandLine = $"-T -o BatchMode=yes -o ConnectTimeout=15 {server.Ssh} "
                + SshGitRunner.QuoteArgument(line),
            Timeout = timeout,
        };
    }

    /// <summary>Returns the result's text if the server answered, and throws with stderr if it
    /// refused.</summary>
    public static string Succeeded(ProcessResult result)
    {
        if (!result.Succeeded)
        {
            // With no stderr at all, the exit code is the only detail left to report.
            throw new IOException(result.ErrorLines.LastOrDefault()
                ?? $"ssh failed ({result.ExitCode}).");
        }
        return result.Text;
    }

    /// <summary>Reads the marked output back: for each path its marker, its full path, its
    /// listing when files were asked for, and its subfolders with whether each has anything
    /// inside.</summary>
    /// <remarks>A path the script couldn't enter keeps its "can't be read" answer — one refused
    /// path never loses the answers about the rest.</remarks>
    public static List<TreeBranch> Parse(string output, IReadOnlyList<string> paths,
        bool files = false)
    {
        // Every path starts as unreadable, so one the output never reaches keeps an answer.
        var branches = paths.Select(p => new TreeBranch(p, null, Array.Empty<TreeFolder>(),
            p + " can't be read.")).ToList();
        // At -1, lines before the first marker (such as a login banner) are ignored.
        int at = -1;
        string? full = null;
        var folders = new List<TreeFolder>();
        var listing = new List<string>();
        void Finish()
        {
            // A path whose cd failed printed "!" instead of pwd, so full stays null and its "can't
            // be read" answer stands. A marker number beyond the paths asked about is dropped too.
            if (at < 0 || at >= branches.Count || full is null)
            {
                return;
            }
            // a link to a folder lists as a link in ls -la, but the folder loop found it,
            // so it counts as a folder too
            var names = folders.Select(o => o.Name).ToHashSet(StringComparer.Ordinal);
            // Folders sort before files, and each group sorts by name ignoring case.
            var entries = files
                ? Sftp.ParseListing(string.Join('\n', listing))
                    .Select(q => q.IsDirectory || !names.Contains(q.Name) ? q
                        : q with { IsDirectory = true })
                    .OrderBy(r => !r.IsDirectory)
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : null;
            branches[at] = new(paths[at], full, folders.OrderBy(t => t.Name,
                StringComparer.OrdinalIgnoreCase).ToList(), null, entries);
        }
        foreach (string line in output.Split('\n'))
        {
            // Output may arrive with CRLF endings, and a kept \r would end up in names.
            string l = line.TrimEnd('\r');
            if (l.StartsWith(BranchMark, StringComparison.Ordinal)
                && int.TryParse(l[BranchMark.Length..], out int number))
            {
                // The previous path's lines are stored before the collectors are reset for the new
                // marker.
                Finish();
                at = number;
                folders = new();
                listing = new();
                full = null;
            }
            else if (at >= 0 && l != FailedMark)
            {
                if (full is null)
                {
                    full = l;
                }
                else if (l.Length > 2 && l[1] == '\t' && l[0] is '0' or '1')
                {
                    // A subfolder line is its has-anything flag, a tab, then the name, such as
                    // "1\tsrc". Only the first tab is split on, so a name may hold tabs.
                    folders.Add(new(l[2..], l[0] == '1'));
                }
                else
                {
                    // Lines that are neither pwd nor subfolders are ls -la output, read only when
                    // files were asked for.
                    listing.Add(l);
                }
            }
        }
        // The last path has no following marker to store it.
        Finish();
        return branches;
    }

    /// <summary>
    /// These must match the script's echo "@@$i" and echo "!" lines, or no output is recognized.
    /// </summary>
    private const string BranchMark = "@@";
    private const string FailedMark = "!";
    /// <summary>
    /// These must match the script's [ "$mode" = files ] test; any other word lists folders only.
    /// </summary>
    private const string WithFiles = "files";
    private const string FoldersOnly = "folders";

    /// <summary>The script that answers: a marker per path, then its full path, its listing
    /// when files are asked for, and a line per subfolder.</summary>
    private const string Script = """
        mode=$1; shift
        i=0
        for p in "$@"; do
          echo "@@$i"; i=$((i+1))
          case $p in "~") p=$HOME;; "~/"*) p=$HOME/${p#\~/};; esac
          cd "$p" 2>/dev/null || { echo "!"; continue; }
          pwd
          [ "$mode" = files ] && LC_ALL=C ls -la
          for d in * .*; do
            case $d in .|..) continue;; esac
            [ -d "$d" ] || continue
            has=0
            for s in "$d"/* "$d"/.*; do
              case ${s##*/} in .|..) continue;; esac
              if [ "$mode" = files ]; then [ -e "$s" ] || [ -L "$s" ]; else [ -d "$s" ]; fi && { has=1; break; }
            done
            printf '%s\t%s\n' "$has" "$d"
          done
        done
        """;
}
