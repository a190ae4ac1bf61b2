using System.IO;
using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The assistant's folder-snippet scan and save, each off the message loop. And the per-folder file watch that tells the page
/// when snippets.yml or tasks.json changes on disk, so the editor and the shortcut popup do not show what the disk no longer holds.
/// Eight folders stay watched; the ninth turns the oldest away.
/// </summary>
internal sealed class RepoSnippetsHandler(PageChannel page) : IMessageHandler, IDisposable
{
    private readonly PageChannel _page = page;
    private const int MaxWatched = 8;
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);
    private readonly Lock _lock = new();
    private readonly List<(string Root, List<FileSystemWatcher> Watchers)> _watched = [];
    private readonly Dictionary<string, Timer> _pending = new(ChangePaths.Comparer);

    /// <summary>
    /// The saves, one behind the other. Two tabs in one folder save by themselves, and without the line they race: each writes its
    /// own copy of snippets.yml and the later rename takes the file, quietly emptying the folder's sidebar block. Each works on
    /// what the last one left, so nothing is lost.
    /// </summary>
    private readonly InOrder<RepoSnippetsSave> _saves = new(m =>
    {
        string? error = null;

        try
        {
            RepoSnippets.Write(m.Root ?? "", m.Snippets ?? [], m.OnlyMe);
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is ArgumentException)
        {
            error = e.Message;
        }

        // Echo the result either way, so the tab it came from stops saving; the new list follows as a disk-changed tell.
        page.Post(new RepoSnippetsSaved(m.RequestId, error));
    });

    public void Register(MessageRouter router)
    {
        router.On<RepoSnippetsAsk>(message => Task.Run(() =>
            {
                RepoSnippetsFound reply = RepoSnippets.Read(message.RequestId, message.Folder ?? "");
                _page.Post(reply);

                // The very tab the user just opened watches too, so an edit made somewhere else shows while it sits open.
                if (reply.Root is { } root)
                {
                    Watch(root);
                }
            }));
        router.On<RepoSnippetsSave>(message => _saves.Add(message));
    }

    private void Watch(string root)
    {
        using (_lock.EnterScope())
        {
            int index = _watched.FindIndex(w => ChangePaths.Comparer.Equals(w.Root, root));

            if (index >= 0)
            {
                (string Root, List<FileSystemWatcher> Watchers) found = _watched[index];
                _watched.RemoveAt(index);
                _watched.Add(found); // most recently looked at folders stay watched
                return;
            }

            _watched.Add((root, Watchers(root)));

            while (_watched.Count > MaxWatched)
            {
                _watched[0].Watchers.ForEach(w => w.Dispose());
                _watched.RemoveAt(0);
            }
        }
    }

    // Each folder the pane reads from gets its own watcher; a file save rewrites through a temp then renames, so the watch has
    // to catch both directions.
    private List<FileSystemWatcher> Watchers(string root)
    {
        List<FileSystemWatcher> made = [];

        foreach (string folder in new[] { root, Path.Combine(root, ".braneto"), Path.Combine(root, ".vscode") })
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            var watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            FileSystemEventHandler tell = (_, e) => Touched(root, e.FullPath);
            watcher.Changed += tell;
            watcher.Created += tell;
            watcher.Deleted += tell;
            watcher.Renamed += (_, e) => { Touched(root, e.OldFullPath); Touched(root, e.FullPath); };

            try
            {
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
            }

            made.Add(watcher);
        }

        return made;
    }

    // Editors and build tools write files all day in folders with VS Code open, and the assistant's pane cares about only a few
    // names — so the rest never reach the queue.
    private void Touched(string root, string path)
    {
        string name = Path.GetFileName(path);

        if (!(name == ".braneto" || name == ".vscode" || name == "snippets.yml" || name == "tasks.json"
            || name == ".braneto.yml" || VsCodeWorkspace.IsWorkspaceFile(name)))
        {
            return;
        }

        // A write arrives as several events; only the quiet after them is worth a redraw.
        using (_lock.EnterScope())
        {
            if (_pending.TryGetValue(root, out Timer? timer))
            {
                timer.Change(Settle, System.Threading.Timeout.InfiniteTimeSpan);
                return;
            }

            _pending[root] = new Timer(_ => Tell(root), null, Settle, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void Tell(string root)
    {
        using (_lock.EnterScope())
        {
            if (_pending.Remove(root, out Timer? timer))
            {
                timer.Dispose();
            }

            // Rebuild the folder's watch, so a subfolder created since it was asked about is watched too.
            int index = _watched.FindIndex(w => ChangePaths.Comparer.Equals(w.Root, root));

            if (index >= 0)
            {
                _watched[index].Watchers.ForEach(w => w.Dispose());
                _watched[index] = (root, Watchers(root));
            }
        }

        _page.Post(new RepoSnippetsChanged(root));
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            foreach ((_, List<FileSystemWatcher> watchers) in _watched)
            {
                watchers.ForEach(w => w.Dispose());
            }

            foreach (Timer timer in _pending.Values)
            {
                timer.Dispose();
            }

            _watched.Clear();
            _pending.Clear();
        }
    }
}
