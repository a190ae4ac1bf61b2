using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Braneto.Desktop.Phone;

/// <summary>
/// Holds phone alerts, one per terminal, until the phone has seen nothing for <c>awayAfter</c>.
/// <para>
/// A held alert goes out once the phone is away, or is dropped once <see cref="LongestWait"/> says
/// whatever it was for has long stopped mattering.
/// </para>
/// </summary>
sealed class PhoneAwayAlerts : IDisposable
{
    /// <summary>
    /// Alerts are sent fire-and-forget from the timer thread, so a failed send is not retried or
    /// reported here.
    /// </summary>
    readonly Func<JsonObject, Task> _send;
    readonly Func<TimeSpan?> _idle;
    readonly TimeSpan _awayAfter;
    /// <summary>
    /// Keyed by terminal. Since is the UTC time of the last Hold, so replacing an alert restarts
    /// its LongestWait clock.
    /// </summary>
    readonly ConcurrentDictionary<string, (JsonObject Alert, DateTime Since)> _waiting = new();
    readonly Timer _timer;

    /// <summary>How often held prompts are re-checked against the phone’s idle time.</summary>
    static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(10);

    /// <summary>Past this, a held prompt is dropped rather than delivered — by then the thing it
    /// belonged to is over, and a long run of them would otherwise pile up into a burst.</summary>
    static readonly TimeSpan LongestWait = TimeSpan.FromHours(12);

    public PhoneAwayAlerts(Func<JsonObject, Task> send, Func<TimeSpan?> idle, TimeSpan awayAfter)
    {
        _send = send;
        _idle = idle;
        _awayAfter = awayAfter;
        // The first pass runs CheckEvery after construction, so an alert can go out up to about 10
        // s after the phone actually went away.
        _timer = new(_ => Check(), null, CheckEvery, CheckEvery);
    }

    /// <summary>Holds <paramref name="alert"/> for <paramref name="terminal"/> until the phone goes
    /// away, replacing anything already held there — one prompt per terminal.</summary>
    public void Hold(string terminal, JsonObject alert) => _waiting[terminal] = (alert, DateTime.UtcNow);

    /// <summary>Forgets whatever is held for <paramref name="terminal"/> — it’s about to carry a
    /// fresh deadline of its own, so an older one would only ever deliver later.</summary>
    public void Drop(string terminal) => _waiting.TryRemove(terminal, out _);

    /// <summary>Delivers held prompts once the phone has gone away, expiring the ones too old to
    /// matter. Internal so a test can drive it without waiting on the timer.</summary>
    internal void Check()
    {
        // Worked out once per pass. A null idle counts as not away, so alerts stay held, and idle
        // exactly equal to awayAfter counts as away.
        var away = _idle() is { } idle && idle >= _awayAfter;
        foreach (var (terminal, held) in _waiting)
        {
            // Expiry is tested before away: an alert held 12 h 5 s is dropped even if the phone is
            // away right now.
            if (DateTime.UtcNow - held.Since > LongestWait) { _waiting.TryRemove(terminal, out _); continue; }
            // TryRemove, not TryAdd: only whoever actually takes it gets to send it, so a quick return
            // can’t leave two deliveries in flight for the same terminal.
            if (away && _waiting.TryRemove(terminal, out _))
                _ = _send(held.Alert);
        }
    }

    /// <summary>
    /// Only stops the timer; anything still held is never sent.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
