namespace Braneto.Desktop.Services;

/// <summary>
/// Runs work items one at a time, in the order they were given to `Add`.  Every item is
/// queued up front, so a slow item delays only the ones behind it, and `Add` returns at
/// once; the returned task is the item's, for callers that later need it to have finished.
/// 
/// An item runs after the previous one's task has finished, on a thread pool thread.
/// </summary>
internal sealed class InOrder<T>
{
    private readonly Action<T> _work;
    private readonly Lock _gate = new();
    private Task _last = Task.CompletedTask;

    public InOrder(Action<T> work)
    {
        _work = work;
    }

    /// <summary>
    /// Queues an item behind everything already queued, and returns its own task — resolved
    /// once `work` for it has returned.
    /// Continuing on the thread pool drops the capture of whatever synchronization context
    /// runs the call site.
    /// </summary>
    public Task Add(T item)
    {
        // The lock makes reading and replacing `_last` one step, so two concurrent `Add` calls
        // never chain onto the same predecessor and run together.
        using var scope = _gate.EnterScope();
        // `TaskContinuationOptions.None` runs the next item even when the previous one threw; only
        // that item's own task is faulted.
        return _last = _last.ContinueWith(
            _ => _work(item), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }
}
