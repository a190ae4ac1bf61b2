using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

// What the agents in each terminal changed, one ChangePane per terminal: the
// files their edit tools wrote and the files their shell commands changed,
// with copies from before and after while the copies fit in maxBytes.
internal sealed class ChangeStore(long maxBytes)
{
    private const long BytesPerKb = 1024;

    // How long a shell command may spend copying the files it might change
    // before it runs: the hook that starts it waits for the copies.
    private static readonly TimeSpan CopyTime = TimeSpan.FromSeconds(1);

    // A read from before an edit whose edit never came is dropped after this.
    private static readonly TimeSpan PendingFor = TimeSpan.FromHours(1);

    private readonly Lock _lock = new();
    private readonly Dictionary<string, ChangePane> _panes = [];

    // Raised with the terminal whose list changed.
    public event Action<string>? Changed;

    // The largest file a copy or a preview reads whole.
    public static long MaxBytes(AppSettings settings) => settings.Changes.MaxFileKb * BytesPerKb;

    public T Read<T>(string paneId, Func<ChangePane?, T> read)
    {
        using (_lock.EnterScope()) return read(_panes.GetValueOrDefault(paneId));
    }

    public void Locked(Action action)
    {
        using (_lock.EnterScope()) action();
    }

    // The terminal is gone or starting again: its list goes with it.
    public void Forget(string id)
    {
        ChangePane? pane;
        using (_lock.EnterScope())
            if (_panes.Remove(id, out pane)) pane.StopWatching();
        if (pane is not null) Changed?.Invoke(id);
    }

    public void Clear()
    {
        List<string> ids;
        using (_lock.EnterScope())
        {
            ids = [.. _panes.Keys];
            foreach (var pane in _panes.Values) pane.StopWatching();
            _panes.Clear();
        }
        foreach (string id in ids) Changed?.Invoke(id);
    }

    // One terminal's list, or one file of it.
    public void Clear(string id, string? path)
    {
        using (_lock.EnterScope())
        {
            if (!_panes.TryGetValue(id, out var pane)) return;
            if (path is null) pane.Files.Clear();
            else pane.Files.Remove(ChangePaths.Normalize(path, null) ?? path);
        }
        Changed?.Invoke(id);
    }

    // A local hook's event, before it is answered: an edit tool's file is read
    // before the tool writes it, and a shell tool's folders are watched while
    // it runs. The turn's end closes a watch whose command never reported back.
    public void Hooked(AgentEvent e, AppSettings settings)
    {
        var changes = settings.Changes;
        if (!changes.Enabled) return;

        if (e.Event == "PreToolUse" && e.File is not null)
        {
            if (changes.Source != "git") ReadBefore(e, settings);
        }
        else if (e.Tool is not null && ClaudeTools.WatchedTools.Contains(e.Tool))
        {
            if (e.Event == "PreToolUse" && changes.ShellFiles) Watch(e, settings);
            else if (e.Event == "PostToolUse") _ = Task.Run(() => Watched(e.Pane, e.Tool, settings, all: false));
        }
        else if (e.Event is "Stop" or "StopFailure" or "SessionEnd")
        {
            _ = Task.Run(() => Watched(e.Pane, ClaudeTools.Bash, settings, all: true));
        }
    }

    // An agent's finished edit: the file as the disk has it now, and before
    // it the read from the tool's start, or failing that the file as the
    // tool's answer carried it.
    public void Edited(EditContent edit, AppSettings settings)
    {
        if (!settings.Changes.Enabled || ChangePaths.Normalize(edit.File, edit.Cwd) is not { } path) return;

        long max = MaxBytes(settings);
        Blob after;
        try { after = Blob.Read(path, max); }
        catch (Exception ex) when (Storage.IsFileError(ex)) { return; }

        using (_lock.EnterScope())
        {
            var pane = PaneOf(edit.Pane, edit.Session, edit.Cwd, settings);
            Blob? before = pane.Pending.Remove(path, out var seen) ? seen.Seen
                : edit.Original is { } original && !edit.Truncated
                    ? Blob.From(Blob.EncodeLike(after.Raw ?? [], original), max, false)
                    : null;
            Record(pane, path, edit.Tool, "edit", before, after, settings, Kept());
        }
        Changed?.Invoke(edit.Pane);
    }

    private void ReadBefore(AgentEvent e, AppSettings settings)
    {
        if (ChangePaths.Normalize(e.File!, e.Cwd) is not { } path) return;

        Blob seen;
        try { seen = Blob.Read(path, MaxBytes(settings)); }
        catch (Exception ex) when (Storage.IsFileError(ex)) { return; }

        using (_lock.EnterScope())
        {
            var pane = PaneOf(e.Pane, e.Session, e.Cwd, settings);
            foreach (string old in pane.Pending.Where(p => DateTime.UtcNow - p.Value.At > PendingFor)
                .Select(p => p.Key).ToList())
                pane.Pending.Remove(old);
            pane.Pending[path] = (seen, DateTime.UtcNow);
        }
    }

    // A shell command starts: its folders are watched, and its files copied,
    // until the last command running in the pane ends.
    private void Watch(AgentEvent e, AppSettings settings)
    {
        string? cwd = e.Cwd is null ? null : ChangePaths.Normalize(e.Cwd, null);
        List<string> named = (e.Dirs ?? [])
            .Select(d => ChangePaths.Normalize(ChangePaths.ExpandHome(d), cwd)).OfType<string>().ToList();

        HashSet<string> listed;
        long room;
        using (_lock.EnterScope())
        {
            var pane = PaneOf(e.Pane, e.Session, cwd, settings);
            if (pane.Watch is { } running)
            {
                running.Running++;
                return;
            }
            listed = pane.Files.Keys.ToHashSet(ChangePaths.Comparer);
            room = Math.Max(0, maxBytes - Kept());
        }

        ShellWatch watch;
        try
        {
            watch = ShellWatch.Begin(named, cwd, listed, settings.Changes.Source != "git",
                new CopyBudget(room, MaxBytes(settings), CopyTime, listed.Contains));
        }
        catch (Exception ex) when (Storage.IsFileError(ex)) { return; }

        using (_lock.EnterScope())
        {
            if (!_panes.TryGetValue(e.Pane, out var pane))
            {
                watch.Dispose();
            }
            else if (pane.Watch is { } other)
            {
                other.Running++;
                watch.Dispose();
            }
            else
            {
                pane.Watch = watch;
            }
        }
    }

    // A shell command ended: once none is left running, what the commands
    // changed is recorded. `all` ends the watch whatever is still running.
    private void Watched(string id, string tool, AppSettings settings, bool all)
    {
        ShellWatch watch;
        using (_lock.EnterScope())
        {
            if (!_panes.TryGetValue(id, out var pane) || pane.Watch is not { } w) return;
            if (!all && --w.Running > 0) return;
            watch = w;
            pane.Watch = null;
        }

        long max = MaxBytes(settings);
        List<(string Path, Blob? Before, Blob After)> found = [];
        try
        {
            foreach (var (path, created) in watch.Changes())
            {
                if (found.Count == ChangePane.MaxFiles) break;
                if (ChangePaths.Ignored().IsMatch(path) || Directory.Exists(path)) continue;

                Blob? before = watch.Copies.GetValueOrDefault(path)
                    ?? (created && !watch.WasThere(path) ? Blob.Missing : null);
                Blob after;
                try { after = Blob.Read(path, max); }
                catch (Exception ex) when (Storage.IsFileError(ex)) { continue; }
                if (before is { Exists: false } && !after.Exists) continue; // made and gone again
                found.Add((path, before, after));
            }
        }
        catch (Exception ex) when (Storage.IsFileError(ex)) { }
        finally { watch.Dispose(); }

        if (found.Count == 0) return;
        using (_lock.EnterScope())
        {
            if (!_panes.TryGetValue(id, out var pane)) return;
            long kept = Kept();
            foreach (var (path, before, after) in found)
                kept += Record(pane, path, tool, "shell", before, after, settings, kept);
        }
        Changed?.Invoke(id);
    }

    // The pane, made on first use. With Keep at "session", a new agent session
    // starts a new list.
    private ChangePane PaneOf(string id, string? session, string? cwd, AppSettings settings)
    {
        if (!_panes.TryGetValue(id, out var pane)) _panes[id] = pane = new ChangePane();
        if (session is not null && session != pane.Session)
        {
            if (pane.Session is not null && settings.Changes.Keep == "session") pane.Files.Clear();
            pane.Session = session;
        }
        pane.Cwd = cwd ?? pane.Cwd;
        return pane;
    }

    // One change to one file; the bytes its new copies take. Copies are kept
    // while they fit; past that, and with git as the source, the file is
    // live: listed, with the disk and HEAD to compare.
    private long Record(ChangePane pane, string path, string? tool, string source,
        Blob? before, Blob after, AppSettings settings, long kept)
    {
        bool known = pane.Files.ContainsKey(path);
        var file = pane.FileOf(path, tool);
        file.Edits++;
        file.Source = source;
        file.Counts = null;

        long cost = Cost(before) + Cost(after);
        if (file.Live || settings.Changes.Source == "git" || kept + cost > maxBytes)
        {
            if (!file.Live && settings.Changes.Source != "git")
                file.Note = "No room left for copies: comparing the file as it is now with the last commit.";
            file.Live = true;
            file.BeforeUnknown = true;
            file.First = file.LastBefore = file.After = null;
            cost = 0;
        }
        else
        {
            if (!known)
            {
                file.First = before;
                file.BeforeUnknown = before is null;
            }
            file.LastBefore = before ?? file.After;
            file.After = after;
            if (after.TooLarge || before is { TooLarge: true })
                file.Note = $"Over {settings.Changes.MaxFileKb:N0} KB: no copy is kept.";
        }

        pane.Trim();
        return cost;
    }

    // The bytes the copies hold, each copy once.
    private long Kept()
    {
        HashSet<Blob> seen = new(ReferenceEqualityComparer.Instance);
        return _panes.Values.SelectMany(p => p.Files.Values)
            .SelectMany(f => new[] { f.First, f.LastBefore, f.After })
            .OfType<Blob>().Where(seen.Add).Sum(Cost);
    }

    private static long Cost(Blob? blob) => blob?.Raw?.Length ?? 0;
}
