/*
 * Searches file names below a folder, either on this machine by walking the file system or on a
 * server by running Script over ssh. Results become FoundEntry records pairing the containing
 * folder with a FolderEntry. Here hands matches to a callback in batches as it walks. OnServer
 * sends the pattern and folder to Script and gives its output to Parse. Both cap results at Most
 * and report whether there were more.
 */
using System.Diagnostics;
using System.IO.Enumeration;

namespace Braneto.Desktop;

// One match: the folder that holds it and its line, so results from different folders merge.
internal sealed record FoundEntry(string Dir, FolderEntry Entry);

internal sealed class FileSearch(Services.IProcessRunner runner)
{
    /// <summary>
    /// Script's head -n 1001 must stay Most + 1, so that Parse can tell that more matches exist.
    /// </summary>
    public const int Most = 1000;
    private static readonly TimeSpan BatchEvery = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan ServerTimeout = TimeSpan.FromMinutes(5);
    private const string ModifiedFormat = "yyyy-MM-dd HH:mm";
    private const string FailedMark = "!";
    /// <summary>
    /// A line is type, size, time and path; splitting into at most four parts keeps any tab inside
    /// the path in the path.
    /// </summary>
    private const int LineFields = 4;
    private const int PathField = 3;

    // GNU find prints type, size and time itself; a find without -printf (such as BusyBox)
    // gives only the type and path. One line past Most shows there are more.
    private const string Script = """
        p=$2
        case $p in "~") p=$HOME;; "~/"*) p=$HOME/${p#\~/};; esac
        cd "$p" 2>/dev/null || { echo "!"; exit 0; }
        pwd
        if find . -maxdepth 0 -printf '' >/dev/null 2>&1; then
          find "$PWD" -mindepth 1 -iname "$1" -printf '%y\t%s\t%TY-%Tm-%Td %TH:%TM\t%p\n' 2>/dev/null
        else
          find "$PWD" -mindepth 1 -iname "$1" 2>/dev/null | while IFS= read -r f; do
            if [ -d "$f" ]; then printf 'd\t0\t\t%s\n' "$f"; else printf 'f\t0\t\t%s\n' "$f"; fi
          done
        fi | head -n 1001
        """;

    /// <summary>
    /// Text without * or ? matches any name containing it, ignoring case. Otherwise the whole name
    /// must fit the wildcard pattern, so "*.cs" matches "A.CS" but not "a.csx".
    /// </summary>
    public static bool Matches(ReadOnlySpan<char> name, string text) =>
        text.AsSpan().IndexOfAny("*?") < 0
            ? name.Contains(text, StringComparison.OrdinalIgnoreCase)
            : FileSystemName.MatchesSimpleExpression(text.AsSpan(), name, true);

    // Searches this machine below the folder (or on every ready drive), reporting matches in
    // batches; true when it stopped after Most matches.
    public static bool Here(
        string folder, string text, Action<IReadOnlyList<FoundEntry>> found, CancellationToken cancel)
    {
        // The value "drives:" means every ready drive root rather than one folder.
        List<string> roots = folder == "drives:"
            ? [.. DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name)]
            : [LocalFiles.List(folder).Path];
        // Entries marked System or ReparsePoint are skipped entirely, so links and junctions are
        // neither listed nor descended into.
        EnumerationOptions options = new()
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
        };
        List<FoundEntry> pending = [];
        int count = 0;
        Stopwatch elapsed = Stopwatch.StartNew();
        foreach (string root in roots)
        {
            FileSystemEnumerable<FoundEntry> hits = new(
                root,
                (ref FileSystemEntry e) =>
                    new FoundEntry(e.Directory.ToString(), new FolderEntry(
                        e.FileName.ToString(),
                        e.IsDirectory,
                        e.IsDirectory ? 0 : e.Length,
                        e.LastWriteTimeUtc.ToLocalTime().ToString(ModifiedFormat, System.Globalization.CultureInfo.InvariantCulture),
                        "",
                        null)),
                options)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) =>
                {
                    // Checking here, once per entry examined, notices cancellation even while few
                    // names match.
                    cancel.ThrowIfCancellationRequested();
                    return Matches(e.FileName, text);
                }
            };
            foreach (FoundEntry item in hits)
            {
                cancel.ThrowIfCancellationRequested();
                // The count rises before the add, so the 1001st match flushes the pending batch
                // without itself and stops. At most Most matches are ever reported.
                if (++count > Most)
                {
                    found(pending);
                    return true;
                }
                pending.Add(item);
                // Batches are sent by elapsed time, not size. The final call below can pass an
                // empty list.
                if (elapsed.Elapsed >= BatchEvery)
                {
                    found(pending);
                    pending = [];
                    elapsed.Restart();
                }
            }
        }
        found(pending);
        return false;
    }

    public (List<FoundEntry> Entries, bool More) OnServer(
        FileServer server, string folder, string text, CancellationToken cancel)
    {
        // Text without a wildcard matches anywhere in the name, as Matches does here.
        string pattern = text.AsSpan().IndexOfAny("*?") >= 0 ? text : "*" + text + "*";
        // This blocks the calling thread until the server script finishes, fails or is cancelled.
        var run = runner.RunAsync(
            FolderTree.ScriptRequest(server, Script, [pattern, folder], ServerTimeout), cancel)
            .GetAwaiter().GetResult();
        return Parse(FolderTree.Succeeded(run), folder);
    }

    public static (List<FoundEntry> Entries, bool More) Parse(string output, string folder)
    {
        List<string> lines = [.. output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)];
        // Script prints "!" when it can't enter the folder; empty output is treated the same way.
        if (lines.Count == 0 || lines[0] == FailedMark)
        {
            throw new IOException(folder + " can't be read.");
        }
        List<FoundEntry> entries = [];
        // The first line is the folder's pwd, not a match.
        foreach (string line in lines.Skip(1))
        {
            string[] parts = line.Split('\t', LineFields);
            // The path is absolute on the server, so its last slash splits the folder from the name.
            int cut = parts.Length == LineFields ? parts[PathField].LastIndexOf('/') : -1;
            if (cut >= 0)
            {
                string path = parts[PathField];
                // A path such as "/etc" has its slash at 0, giving folder "/" and name "etc".
                string dir = cut == 0 ? "/" : path[..cut];
                // An unparsable size leaves 0. The BusyBox branch prints 0 and an empty time
                // anyway.
                long.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out long size);
                bool isFolder = parts[0] == "d";
                entries.Add(new FoundEntry(dir, new FolderEntry(path[(cut + 1)..], isFolder, isFolder ? 0 : size, parts[2], "", null)));
            }
        }
        bool more = entries.Count > Most;
        return (more ? entries[..Most] : entries, more);
    }
}
