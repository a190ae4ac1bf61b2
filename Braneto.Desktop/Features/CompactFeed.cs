using System.Threading;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Follows each compact pane's live session. A pane asks to be watched when it
/// starts one; that session's log is read on a timer until the pane moves on.
/// The tail, the reader and its log belong to the follow, but the pane's buffer
/// belongs to the page. So there is no message saying a session was closed:
/// if the page is still asking, the feed is, and a buffer found by session id
/// is the one they share. Whatever is left over goes when the page goes.
/// </summary>
internal sealed class CompactFeed : IMessageHandler, IDisposable
{
    /// <summary>
    /// Posts go to the page, logs are found on disk, and reads run on a timer.
    /// </summary>
    public CompactFeed(PageChannel page) : this(
        page.Post,
        FindFile,
        work => new TimerRepeating(work))
    {
    }

    internal CompactFeed(
        Action<ToPage.CompactLines> post,
        Func<string, string, string?> find,
        Func<Action, IRepeating> repeat)
    {
        // These are set before repeat gets Tick, so a timer that fires at once still finds them.
        _post = post;
        _find = find;
        _reads = repeat(Tick);
    }

    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

    // Looking for a log on disk lists a directory, which is not worth doing
    // twice a second while one has not been written yet.
    private const int FindEvery = 4;

    // A single codex entry can be the screenshot itself, as base64.
    private const int MaxLine = 16 * 1024 * 1024;

    private readonly Action<ToPage.CompactLines> _post;
    private readonly Func<string, string, string?> _find;
    private readonly Dictionary<string, Follow> _panes = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    private readonly IRepeating _reads;
    /// <summary>
    /// It is 1 while a tick runs, so a tick that comes in over a slow one is dropped rather than
    /// read the same tails twice.
    /// </summary>
    private int _ticking;

    /// One live session. The tail is opened when the log appears, and read from
    /// there the whole time; that is what prevents re-replaying its history.
    private sealed class Follow(string session, string agent)
    {
        public string Session { get; } = session;
        public string Agent { get; } = agent;
        public ICompactReader Reader { get; } = agent == "codex" ? new CompactCodex() : new CompactClaude();
        public CompactLog Log { get; } = new();
        public TranscriptTail? Tail { get; set; }
        /// <summary>
        /// This counts only ticks without a tail, since the find is skipped once a tail exists.
        /// </summary>
        public int Misses { get; set; }
        /// <summary>
        /// It starts at 1, so the first read of a new follow sends the whole log.
        /// </summary>
        private int _sendAll = 1;

        public void AskForAll() => Volatile.Write(ref _sendAll, 1);

        /// Whether this time is the first one, and so sends everything rather
        /// than the lines that changed.
        public bool TakeSendAll() => Interlocked.Exchange(ref _sendAll, 0) == 1;
    }

    public void Register(MessageRouter router)
    {
        router.On<FromPage.CompactWatch>(Watch);
    }

    public void Watch(FromPage.CompactWatch m)
    {
        using (_lock.EnterScope())
        {
            // An empty session means the pane has stopped, and its follow is dropped with its
            // tail.
            if (string.IsNullOrEmpty(m.Session))
            {
                _panes.Remove(m.Id);
            }
            else if (_panes.TryGetValue(m.Id, out var follow) && follow.Session == m.Session)
            {
                // The same session asked again keeps its tail and only resends everything, so the
                // log is not read from the start again.
                follow.AskForAll();
            }
            else
            {
                // A new session gets a new Follow. The old one then fails Still, so whatever it
                // was reading is never posted.
                _panes[m.Id] = new Follow(m.Session, m.Agent == "codex" ? "codex" : "claude");
            }

            if (_panes.Count == 0) _reads.Stop();
            else _reads.Start(Interval);
        }
    }

    public void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            List<(string Id, Follow Follow)> follows;
            // The panes are copied under the lock so that disk reads happen outside it, and Watch
            // never waits on a file.
            using (_lock.EnterScope()) follows = [.. _panes.Select(p => (p.Key, p.Value))];

            foreach (var (id, follow) in follows)
            {
                if (Read(follow) is not { } lines) continue;

                // The page may have moved on since the log was read; sending
                // lines under a session it no longer wants would draw them into
                // the wrong pane.
                if (Still(id, follow)) _post(lines with { Id = id });
            }
        }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    private bool Still(string pane, Follow follow)
    {
        // This compares references, so a follow replaced by another for the same session also
        // counts as gone.
        using (_lock.EnterScope()) return _panes.GetValueOrDefault(pane) == follow;
    }

    private ToPage.CompactLines? Read(Follow follow)
    {
        // Misses++ is read before it grows, so the first tick looks at once, then every fourth:
        // ticks 0, 4, 8, which is every 2 s at 500 ms.
        if (follow.Tail is null && follow.Misses++ % FindEvery == 0)
            if (_find(follow.Session, follow.Agent) is { } path) follow.Tail = new TranscriptTail(path, MaxLine);

        if (follow.Tail is null)
        {
            // A page that asked for everything once must hear that nothing is
            // there, or it would keep the lines it drew for a log that rotated.
            if (!follow.TakeSendAll()) return null;
            // Id is left empty here; Tick sets it to the pane's id.
            return new ToPage.CompactLines("", follow.Session, [], All: true);
        }
        follow.Tail.Read(line =>
        {
            follow.Reader.Read(line, follow.Log);
            return true;
        });
        // This runs after every pass, even one with no new lines.
        follow.Reader.Settle(follow.Log);

        if (follow.TakeSendAll())
        {
            // Changes already included in the full send would otherwise go out again on the next
            // tick.
            follow.Log.ClearChanged();
            return new ToPage.CompactLines("", follow.Session, follow.Log.All(), All: true);
        }

        var changed = follow.Log.TakeChanged();
        return changed.Count == 0 ? null : new ToPage.CompactLines("", follow.Session, changed);
    }

    private static string? FindFile(string session, string agent) => agent == "codex"
        ? UsageTracker.FindFile(CodexFiles.SessionsDirectory(), session, "rollout-*-" + session + ".jsonl")
        : UsageTracker.FindTranscript(UsageTracker.ProjectsDirectory(), session);

    public void Dispose() => _reads.Dispose();
}
