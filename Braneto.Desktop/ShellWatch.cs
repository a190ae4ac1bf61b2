/*
 * Takes a snapshot of a set of folders before the shell runs, then reports which files it created
 * (true) or changed (false), and can keep in-memory text copies of files as they were at the
 * start. Begin records the size and write time of each top-level file, starts one
 * FileSystemWatcher per folder and, when copying, reads files into Copies under a shared
 * CopyBudget. Watcher events arrive on other threads and go into _touched. Changes, called once
 * the shell is done, waits for those events to settle. It then merges them with a rescan of the
 * folders, a recheck of the snapshot, files beside reported paths and files under newly made
 * folders.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

// Remembers what a shell changed. The copies are kept in memory, with a cap.
internal sealed class ShellWatch : IDisposable
{
    /// <summary>
    /// When this count is reached, TryCopy returns false, which ends Begin's whole-tree copy loop.
    /// </summary>
    public const int MaxCopies = 500;
    public const long MaxCopyBytes = 16 * 1024 * 1024;
    private const int MaxFolders = 20;
    private const int WatcherBuffer = 64 * 1024;

    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Baseline for Changes: a path missing here counts as created, and a differing size or write
    /// time counts as changed.
    /// </summary>
    private readonly Dictionary<string, (long Size, DateTime Written)> _before =
        new(ChangePaths.Comparer);
    private readonly List<string> _folders = [];
    // Written by the watchers' threads, read by the shell's.
    private readonly ConcurrentDictionary<string, bool> _touched = new(ChangePaths.Comparer);
    /// <summary>
    /// Stopwatch ticks of the latest watcher report, swapped with Interlocked because watcher
    /// threads write it while the shell's thread reads it.
    /// </summary>
    private long _lastReport = Stopwatch.GetTimestamp();
    private readonly List<string> _newRoots = [];
    private string _home;
    /// <summary>
    /// Subfolders of the working folder seen at the start; any other subfolder found later is
    /// reported by MadeFolders as new.
    /// </summary>
    private readonly HashSet<string> _homeDirs = new(ChangePaths.Comparer);
    /// <summary>
    /// Changes waits at least CatchUp. It then polls every CatchUpStep until Quiet passes with no
    /// report, and stops at MaxCatchUp counted from the start of the wait.
    /// </summary>
    private static readonly TimeSpan CatchUp = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MaxCatchUp = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CatchUpStep = TimeSpan.FromMilliseconds(25);

    public DateTime Started { get; } = DateTime.UtcNow;
    public int Running { get; set; } = 1;
    public Dictionary<string, Blob> Copies { get; } = new(ChangePaths.Comparer);

    public bool WasThere(string path) => _before.ContainsKey(path);

    public static ShellWatch Begin(IReadOnlyList<string> named, string cwd,
        IEnumerable<string> listed, bool copy, CopyBudget budget)
    {
        ShellWatch watch = new();
        // A broad working folder is dropped here, so it is neither watched recursively nor copied
        // as a tree.
        string home = cwd is not null && !ChangePaths.IsBroad(cwd) ? cwd : null;
        // Folders watched with subfolders and copied as whole trees: the named folders plus home,
        // minus broad ones.
        HashSet<string> dirs = named.Append(home).OfType<string>()
            .Where(f => !ChangePaths.IsBroad(f)).ToHashSet(ChangePaths.Comparer);
        List<string> listedFolders = listed.Select(Path.GetDirectoryName).OfType<string>().ToList();
        // Example: named [a], home h, listed [a/x, b/y] gives a, h, b, in that order. Only
        // existing folders are kept, and only the first 20.
        List<string> folders = named.Append(home).OfType<string>().Concat(listedFolders)
            .Distinct(ChangePaths.Comparer).Where(Directory.Exists).Take(MaxFolders).ToList();
        // Folders reached only through listed files; their files get a baseline but are not
        // copied.
        HashSet<string> held = listedFolders.ToHashSet(ChangePaths.Comparer);
        held.ExceptWith(named.Append(home).OfType<string>());
        watch._newRoots.AddRange(named.Select(ChangePaths.NewRoot).OfType<string>().Distinct(ChangePaths.Comparer));
        if (cwd is not null) watch.NoteHome(cwd);
        foreach (string folder in folders)
            watch.Watch(folder, dirs.Contains(folder), copy && !held.Contains(folder), budget);
        // Any stops at the first false from TryCopy (copy count cap or time up), and break then
        // skips the remaining folders.
        if (copy)
            foreach (string folder in folders.Where(dirs.Contains))
                if (ChangePaths.FilesUnder(folder, false).Any(info => !watch.TryCopy(info, budget))) break;
        return watch;
    }

    // What was home before the shell raised a finger: read again at the end, what
    // is not there is what it brought with it.
    private void NoteHome(string home)
    {
        // _home is set only if enumeration succeeds, so after an error MadeFolders does not scan
        // home.
        try { foreach (DirectoryInfo d in new DirectoryInfo(home).EnumerateDirectories().Take(5000)) _homeDirs.Add(d.FullName); _home = home; }
        catch (Exception error) when (Storage.IsFileError(error) || error is ArgumentException) { }
    }

    private void Watch(string folder, bool subfolders, bool copy, CopyBudget budget)
    {
        _folders.Add(folder);
        try
        {
            foreach (FileInfo info in new DirectoryInfo(folder).EnumerateFiles().Take(5000))
            {
                _before[info.FullName] = (info.Length, info.LastWriteTimeUtc);
                if (copy) TryCopy(info, budget);
            }
            FileSystemWatcher watcher = new(folder)
            {
                IncludeSubdirectories = subfolders,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = WatcherBuffer,
            };
            // Created marks the path as new. Reported keeps the first flag seen, so a later
            // Changed does not clear it.
            watcher.Created += (_, arg) => Reported(arg.FullPath, true);
            watcher.Changed += (_, arg) => Reported(arg.FullPath, false);
            // Moved into the folder or renamed within it.
            watcher.Renamed += (_, arg) => Reported(arg.FullPath, false);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch (Exception error) when (Storage.IsFileError(error) || error is ArgumentException) { }
    }

    /// <summary>
    /// Returns false only when the count cap or the time is used up. Skipped files (too large,
    /// listed, ignored, already copied or not text) still return true so the scan goes on.
    /// </summary>
    private bool TryCopy(FileInfo info, CopyBudget budget)
    {
        if (Copies.Count >= MaxCopies) return false;
        if (budget.TimeIsUp) return false;
        if (info.Length <= budget.MaxFile && info.Length <= budget.Bytes
            && !budget.Listed(info.FullName) && !Copies.ContainsKey(info.FullName)
            && !ChangePaths.Ignored().IsMatch(info.FullName))
        {
            Blob blob = Blob.Read(info.FullName, budget.MaxFile, false);
            if (blob.IsText)
            {
                Copies[info.FullName] = blob;
                budget.Bytes -= blob.Size;
                // Files copied deep in a tree get a baseline here, which lets Changes compare them
                // even though the per-folder scan only reads top-level files.
                _before.TryAdd(info.FullName, (info.Length, info.LastWriteTimeUtc));
            }
        }
        return true;
    }

    public Dictionary<string, bool> Changes()
    {
        // Sleep, then look again, until no report has come for a quiet beat.
        if (_watchers.Any(w => w.IncludeSubdirectories)) WaitForReports();
        // Starts from a snapshot of the watcher reports.
        Dictionary<string, bool> found = new(_touched, ChangePaths.Comparer);
        AddWrittenBeside(found);
        foreach (string folder in _folders)
            try
            {
                // Rescans each folder's top level. Unknown files are marked created. A differing
                // file is marked changed via TryAdd, so a created flag from the watcher survives.
                foreach (FileInfo info in new DirectoryInfo(folder).EnumerateFiles().Take(5000))
                    if (!_before.TryGetValue(info.FullName, out (long Size, DateTime Written) was))
                        found[info.FullName] = true;
                    else if (was.Size != info.Length || was.Written != info.LastWriteTimeUtc)
                        found.TryAdd(info.FullName, false);
            }
            catch (Exception error) when (Storage.IsFileError(error)) { }
        // Rechecks baseline files not yet found, such as copied subfolder files. Files that no
        // longer exist are skipped.
        foreach (KeyValuePair<string, (long Size, DateTime Written)> then in _before)
            if (!found.ContainsKey(then.Key) && new FileInfo(then.Key) is { Exists: true } now)
                if (then.Value.Size != now.Length || then.Value.Written != now.LastWriteTimeUtc)
                    found[then.Key] = false;
        // Every file under a newly made folder counts as created. The separator is appended so the
        // ignore pattern can match the folder as a directory.
        foreach (string folder in MadeFolders().Distinct(ChangePaths.Comparer).Where(f => !ChangePaths.Ignored().IsMatch(f + ChangePaths.Separator)))
            foreach (FileInfo info in ChangePaths.FilesUnder(folder, true))
                found[info.FullName] = true;
        return found;
    }

    // Recorded by the watchers' threads as they hear of a file, read by the
    // shell's. Timestamped with the monotonic clock, so a wait cannot be ended by
    // a step of the system one.
    internal void Reported(string path, bool created)
    {
        _touched.TryAdd(path, created);
        // Uses the monotonic timestamp so that WaitForReports measures quiet time from the latest
        // report.
        Interlocked.Exchange(ref _lastReport, Stopwatch.GetTimestamp());
    }

    private void WaitForReports()
    {
        Stopwatch failsafe = Stopwatch.StartNew();
        Thread.Sleep(CatchUp);
        // The failsafe includes the first sleep, so the whole wait never exceeds MaxCatchUp plus
        // one step.
        while (failsafe.Elapsed < MaxCatchUp
            && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastReport)) < Quiet)
            Thread.Sleep(CatchUpStep);
    }

    // Looked at for new or changed contents of their own.
    private const int MaxRecheckedFolders = 50;

    /// <summary>
    /// For reported paths whose parent folder is not a watched root (up to 50 such folders), adds
    /// files in that folder written since Started as changed, without overriding existing flags.
    /// </summary>
    private void AddWrittenBeside(Dictionary<string, bool> found)
    {
        foreach (string folder in _touched.Keys.Select(Path.GetDirectoryName).OfType<string>()
            .Where(f => !_folders.Contains(f, ChangePaths.Comparer) && !ChangePaths.Ignored().IsMatch(f + ChangePaths.Separator))
            .Distinct(ChangePaths.Comparer).Take(MaxRecheckedFolders))
            try
            {
                foreach (FileInfo info in new DirectoryInfo(folder).EnumerateFiles().Take(5000))
                    if (info.LastWriteTimeUtc >= Started) found.TryAdd(info.FullName, false);
            }
            catch (Exception error) when (Storage.IsFileError(error)) { }
    }

    private List<string> MadeFolders()
    {
        // New roots counted from named paths, kept only if they now exist.
        List<string> made = _newRoots.Where(Directory.Exists).ToList();
        if (_home is not null)
            try
            {
                made.AddRange(new DirectoryInfo(_home).EnumerateDirectories().Take(5000).Select(d => d.FullName)
                    .Where(d => !_homeDirs.Contains(d)));
            }
            catch (Exception error) when (Storage.IsFileError(error)) { }
        return made;
    }

    public void Dispose()
    {
        // Stops the watchers. Later Changes calls skip the wait because _watchers is emptied.
        foreach (FileSystemWatcher watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }
}

/// <summary>
/// Shared limits for copying: Bytes is the remaining byte allowance that TryCopy reduces, MaxFile
/// caps a single file, the time runs from construction, and listed excludes paths.
/// </summary>
internal sealed class CopyBudget(long bytes, long maxFile, TimeSpan time, Func<string, bool> listed)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    public long Bytes { get; set; } = bytes;
    public long MaxFile { get; } = maxFile;
    public bool TimeIsUp => _clock.Elapsed > time;
    public bool Listed(string path) => listed(path);
}
