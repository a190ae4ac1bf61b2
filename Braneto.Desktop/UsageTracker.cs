using System.IO;
using System.Text.RegularExpressions;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

// Follows Claude's transcript behind a Claude pane and turns it into usage
// numbers, off the UI thread. One 2s timer serves every tracked pane: there
// is no watcher to leak, so a pane that closes costs nothing at all.
internal sealed partial class UsageTracker : IDisposable
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    readonly Action<string, ClaudeUsage> _changed;
    readonly UsageSource _source;
    readonly Dictionary<string, (string Session, IUsageReader? Reader)> _panes = [];
    readonly System.Threading.Lock _lock = new();
    readonly System.Threading.Timer _timer;
    int _ticking;

    // The `projects` seam: production reads Claude's store, tests can point it
    // at another directory.
    public UsageTracker(Action<string, ClaudeUsage> changed, string? projects = null)
        : this(changed, ClaudeSource(projects ?? ProjectsDirectory()))
    {
    }

    public UsageTracker(Action<string, ClaudeUsage> changed, UsageSource source)
    {
        _changed = changed;
        _source = source;
        _timer = new System.Threading.Timer(_ => Tick(), null, Interval, Interval);
    }

    // Claude's transcript layout, which is the only one this tracker parses.
    public static UsageSource ClaudeSource(string projects) => new(
        Find: session => FindTranscript(projects, session),
        Open: (path, session) => new TranscriptUsage(path, session, false));

    public static string ProjectsDirectory() =>
        Path.Combine(ClaudeCodeFiles.ConfigDirectory(), "projects");

    // A fresh session starts a fresh transcript. A pane tracks Claude's
    // session id, which is a GUID and never a path.
    public void Track(string pane, string session)
    {
        // Only 8 to 64 letters, digits or hyphens pass, so a null or any id with a separator or
        // wildcard is ignored.
        if (session is null || !SessionId().IsMatch(session)) return;
        using (_lock.EnterScope())
        {
            // Re-tracking the same session keeps its open reader. A new session resets the reader
            // to null so the old transcript is dropped.
            if (_panes.TryGetValue(pane, out var current) && current.Session == session) return;
            _panes[pane] = (session, null);
        }
        // Don't wait for the timer: starting a session should show a number.
        ThreadPool.QueueUserWorkItem(_ => Tick());
    }

    public void Forget(string pane)
    {
        using (_lock.EnterScope()) _panes.Remove(pane);
    }

    // The transcript's name is the session id, so there is no decoding of the
    // project path back out of it, and no way for a session id to escape.
    public static string? FindTranscript(string projects, string session) =>
        FindFile(projects, session, session + ".jsonl");

    // The most recently written file under `folder` that matches `pattern`.
    public static string? FindFile(string folder, string session, string pattern)
    {
        // Checked again because this method is public. The session only gates the search;
        // `pattern` is the glob.
        if (!SessionId().IsMatch(session)) return null;
        try
        {
            // The search is recursive, so the newest same-named file across all project folders
            // wins. No match gives null.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories)
                    .MaxBy(File.GetLastWriteTimeUtc)
                : null;
        }
        catch (Exception e) when (Storage.IsFileError(e)) { return null; }
    }

    // A reentrant tick over a slow network drive would just queue work, so a
    // tick that finds one already running simply waits for the next.
    public void Tick()
    {
        // Only the caller that flips the flag from 0 to 1 runs the tick.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        // The finally clears the flag even when a read or callback throws, so later ticks still
        // run.
        try
        {
            List<(string Pane, string Session, IUsageReader? Reader)> panes;
            using (_lock.EnterScope())
                panes = [.. _panes.Select(p => (p.Key, p.Value.Session, p.Value.Reader))];
            foreach (var p in panes)
            {
                var pane = p.Pane;
                var session = p.Session;
                if (p.Reader is not { } reader)
                {
                    // Not discovered yet: Claude starts the pane and its
                    // transcript appears a moment later.
                    if (_source.Find(session) is not { } path) continue;
                    reader = _source.Open(path, session);
                    using (_lock.EnterScope())
                    {
                        // If the pane was forgotten or moved to another session meanwhile, the
                        // reader just opened is never stored.
                        if (!_panes.TryGetValue(pane, out var current) || current.Session != session)
                            continue; // the pane moved on while we were looking
                        _panes[pane] = (session, reader);
                    }
                }
                // The callback runs on a thread-pool thread, and only when Read reports a change.
                if (reader.Read()) _changed(pane, reader.Usage);
            }
        }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    public void Dispose() => _timer.Dispose();

    [GeneratedRegex(@"^[A-Za-z0-9-]{8,64}$")]
    private static partial Regex SessionId();
}
