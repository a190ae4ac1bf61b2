using System.ComponentModel;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Watches each terminal's processes: whether its shell is running something, and which ports the programs under it
/// listen on. The page is told only what changed. Enter in a terminal brings the next look forward, so a command that
/// has just started shows as busy at once.
/// </summary>
internal sealed class ActivityWatcher(PageChannel page, ISettingsStore settings, TerminalSessions terminals, ISystemProcesses processes)
    : IStartable, IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AfterEnter = TimeSpan.FromMilliseconds(300);

    private readonly Dictionary<string, (string Name, bool Interactive)> _busy = [];
    private IReadOnlyDictionary<string, int[]> _ports = new Dictionary<string, int[]>();
    private Timer? _timer;
    private int _scanning;

    public void Start() => _timer = new Timer(_ => Scan(), null, Every, Every);

    /// <summary>Looks again shortly, rather than at the next tick.</summary>
    public void Nudge() => _timer?.Change(AfterEnter, Every);

    public void Dispose() => _timer?.Dispose();

    private void Scan()
    {
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try
        {
            var pids = terminals.Pids();
            var snapshot = pids.Count > 0 ? BusyWatcher.Snapshot() : [];
            foreach (var (id, pid) in pids) Report(id, BusyWatcher.Running(snapshot, pid));
            foreach (var gone in _busy.Keys.Where(id => !pids.ContainsKey(id)).ToList()) _busy.Remove(gone);

            if (settings.Current.Terminal.Ports) ReportPorts(pids.Count > 0 ? processes.TerminalPorts(pids) : new Dictionary<string, int[]>());
        }
        catch (Exception error) when (
            error is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The next tick tries again.
        }
        finally
        {
            Volatile.Write(ref _scanning, 0);
        }
    }

    /// <summary>Tells the page when a terminal starts or stops running something, or starts something else.</summary>
    private void Report(string id, (string Name, bool Interactive)? running)
    {
        var was = _busy.TryGetValue(id, out var before) ? before : ((string, bool)?)null;
        if (was == running) return;
        if (running is { } now) _busy[id] = now;
        else _busy.Remove(id);
        page.Post(new ToPage.Busy(id, running is not null, running?.Name ?? "", running?.Interactive ?? false));
    }

    private void ReportPorts(IReadOnlyDictionary<string, int[]> ports)
    {
        if (ports.Count == _ports.Count
            && ports.All(p => _ports.TryGetValue(p.Key, out var before) && before.SequenceEqual(p.Value))) return;
        _ports = ports;
        page.Post(new ToPage.TerminalPorts(ports));
    }
}
