namespace Braneto.Desktop.Services;

/// <summary>
/// Runs a child process to completion with its output and failures captured,
/// on an async pipeline so the UI thread never blocks on it.
/// </summary>
internal interface IProcessRunner
{
    /// <summary>
    /// Blocks the caller; for work that is already off the UI thread.
    /// </summary>
    ProcessResult Run(ProcessRequest request);

    /// <summary>
    /// The awaitable form for callers on the UI thread. When no token is passed, cancel is None and
    /// the run is never cancelled.
    /// </summary>
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken cancel = default);
}
