using System.Threading;

namespace Braneto.Desktop.Features;

/// <summary>One managed timer.</summary>
/// <remarks>
/// <see cref="System.Threading.Timer"/> calls back on the thread pool.
/// </remarks>
internal sealed class TimerRepeating : IRepeating, IDisposable
{
    private readonly Timer _timer;

    /// <summary>
    /// Created stopped; the static callback gets work through state, so nothing is captured.
    /// </summary>
    public TimerRepeating(Action work) => _timer = new Timer(
        static state => ((Action)state!)(), work, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    /// <summary>
    /// Runs work at once, then every period.
    /// </summary>
    public void Start(TimeSpan every) => _timer.Change(TimeSpan.Zero, every);

    public void Stop() => _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    public void Dispose() => _timer.Dispose();
}
