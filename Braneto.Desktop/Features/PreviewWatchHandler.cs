using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop.Features;

/// <summary>
/// The files the preview shows, watched: a write, a delete or a save through a rename tells the page, which reads the file
/// again. Each <c>preview:watch</c> names the whole set; an empty one ends the watch.
/// </summary>
internal sealed class PreviewWatchHandler(PageChannel page) : IMessageHandler, IDisposable
{
    private const int MaxWatched = 20;
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(200);
    private readonly Lock _lock = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly Dictionary<string, Timer> _pending = [];

    public void Register(MessageRouter router) => router.On<PreviewWatch>(m => Watch(m.Paths ?? []));

    private void Watch(IReadOnlyList<string> paths)
    {
        using (_lock.EnterScope())
        {
            Stop();

            // Told back as the page named it, so the page knows its own path.
            foreach (string path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().Take(MaxWatched))
            {
                if (ChangePaths.Normalize(path, null) is not { } full ||
                    Path.GetDirectoryName(full) is not { } folder || !Directory.Exists(folder))
                {
                    continue;
                }

                try
                {
                    var watcher = new FileSystemWatcher(folder, Path.GetFileName(full))
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    };
                    FileSystemEventHandler tell = (_, _) => Touched(path, full);
                    watcher.Changed += tell;
                    watcher.Created += tell;
                    watcher.Deleted += tell;
                    watcher.Renamed += (_, _) => Touched(path, full);
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    // A write arrives as several events; only the quiet after them is told.
    private void Touched(string path, string full)
    {
        using (_lock.EnterScope())
        {
            if (_pending.TryGetValue(path, out Timer? timer))
            {
                timer.Change(Settle, Timeout.InfiniteTimeSpan);
                return;
            }

            _pending[path] = new Timer(_ => Tell(path, full), null, Settle, Timeout.InfiniteTimeSpan);
        }
    }

    private void Tell(string path, string full)
    {
        using (_lock.EnterScope())
        {
            if (_pending.Remove(path, out Timer? timer))
            {
                timer.Dispose();
            }
        }

        page.Post(new PreviewFileChanged(path, File.Exists(full)));
    }

    private void Stop()
    {
        _watchers.ForEach(w => w.Dispose());
        _watchers.Clear();

        foreach (Timer timer in _pending.Values)
        {
            timer.Dispose();
        }

        _pending.Clear();
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            Stop();
        }
    }
}
