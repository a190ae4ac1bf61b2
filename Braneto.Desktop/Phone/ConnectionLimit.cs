namespace Braneto.Desktop.Phone;

/// <summary>How many connections the phone server serves at once. One past the limit is
/// refused rather than queued, so a flood of them can't pile up behind the ones being served.</summary>
internal sealed class ConnectionLimit(int max)
{
    private int _running;

    /// <summary>Serves one connection on its own, or says no when <c>max</c> are already
    /// being served.</summary>
    public bool TryStart(Func<Task> serve)
    {
        if (Interlocked.Increment(ref _running) > max)
        {
            Interlocked.Decrement(ref _running);
            return false;
        }

        _ = Task.Run(async () =>
        {
            try { await serve().ConfigureAwait(false); }
            finally { Interlocked.Decrement(ref _running); }
        });
        return true;
    }
}
