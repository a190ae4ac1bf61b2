using System.Collections.Concurrent;
using System.Text;
using Braneto.Pty;

namespace Braneto.Desktop;

/// <summary>Runs a command on its own PTY with no page to watch it, until it ends or its time limit
/// passes. Only output is kept, capped at <see cref="MaxOutputChars"/>.</summary>
internal sealed partial class ScheduleRunner(Func<PtyOptions, IPty> start) : IDisposable
{
    public const int MaxOutputChars = 1024 * 1024;
    public const int Columns = 160;
    public const int Rows = 50;

    readonly ConcurrentDictionary<string, Running> _running = new();

    public async Task<ScheduleResult> RunAsync(ScheduleJob job)
    {
        // The limit counts from here, so starting the PTY uses part of it.
        using var stop = new CancellationTokenSource(job.Limit);
        IPty pty = start(job.Options);
        // A second run with the same id replaces this entry, so Stop then reaches only the later
        // run, and whichever finishes first removes the entry for both.
        _running[job.RunId] = new Running(stop);
        try
        {
            var output = new ScheduleOutput(MaxOutputChars);
            // Reading the output blocks, so it is read off to the side while the command is waited for.
            Task pump = Task.Run(() => Pump(pty, output));

            if (await EndedOrStoppedAsync(pty, stop.Token).ConfigureAwait(false))
            {
                // Stopped or out of time: closing the PTY ends the command, and what was read is kept.
                pty.Dispose();
                await Finished(pump).ConfigureAwait(false);
                // A stopped run has no exit code.
                return new ScheduleResult(null, output.ToString(), Stopped: true);
            }

            // The output is read to the end before the result is taken, so its last part is not cut off.
            await Finished(pump).ConfigureAwait(false);
            int exitCode = await pty.Exited.ConfigureAwait(false);
            pty.Dispose();
            return new ScheduleResult(exitCode, output.ToString(), Stopped: false);
        }
        finally
        {
            _running.TryRemove(job.RunId, out _);
        }
    }

    public void Stop(string runId)
    {
        // An unknown or already finished id is ignored.
        if (_running.TryGetValue(runId, out Running? running)) running.Stop.Cancel();
    }

    public void Dispose()
    {
        // Only cancels: each run still closes its own PTY and returns its result.
        foreach (Running running in _running.Values) running.Stop.Cancel();
    }

    static async Task<bool> EndedOrStoppedAsync(IPty pty, CancellationToken stop)
    {
        try
        {
            await pty.Exited.WaitAsync(stop).ConfigureAwait(false);
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    /// <summary>Waits for the output to be read to its end, but no longer than <see cref="DrainFor"/>.</summary>
    static async Task Finished(Task pump)
    {
        // On timeout the result holds whatever had been read by then.
        try { await pump.WaitAsync(DrainFor).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    static readonly TimeSpan DrainFor = TimeSpan.FromSeconds(2);

    sealed record Running(CancellationTokenSource Stop);
}

/// <summary>A command to run on a schedule, with how long it may run.</summary>
internal sealed record ScheduleJob(string RunId, PtyOptions Options, TimeSpan Limit);

internal sealed record ScheduleResult(int? ExitCode, string Output, bool Stopped);

/// <summary>The last characters a command printed, up to a limit. Trimming waits until the text is half
/// as much again over the limit, so it is not done on every write.</summary>
internal sealed class ScheduleOutput(int maxChars)
{
    readonly StringBuilder _text = new();

    public void Add(string data)
    {
        _text.Append(data);
        // With a limit of 100, the text grows to 151 characters before being cut back to the last
        // 100.
        if (_text.Length > maxChars + maxChars / 2) _text.Remove(0, _text.Length - maxChars);
    }

    /// <summary>
    /// Between trims the text can hold more than the limit, so only its last maxChars characters
    /// are returned.
    /// </summary>
    public override string ToString() =>
        _text.Length <= maxChars ? _text.ToString() : _text.ToString(_text.Length - maxChars, maxChars);
}
