using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// A record of how long each phase of starting up took, kept across runs in
/// the data folder, because the app runs without a console. Each run starts
/// with a header line and then one line per marked step, timed from when the
/// process started.
/// </summary>
/// <remarks>
/// The log is cut back to its newest lines at the start of each run, so it
/// holds the recent runs without growing without end.
/// </remarks>
internal static class StartupLog
{
    private const string FileName = "startup.log";

    /// <summary>
    /// How many of the newest lines a run keeps from the log before it.
    /// </summary>
    private const int KeepLines = 600;

    /// <summary>
    /// How long after the process started a mark still counts as starting up.
    /// </summary>
    private static readonly TimeSpan LogFor = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Guards _begun and the file, so marks from several threads neither write the header twice nor
    /// interleave their lines.
    /// </summary>
    private static readonly Lock Gate = new();

    private static readonly DateTime ProcessStarted = StartTime();

    private static bool _begun;

    /// <summary>
    /// Marks one phase, timed from when the process started, so the runtime's
    /// own startup is part of the number.
    /// </summary>
    public static void Mark(string step)
    {
        var elapsed = DateTime.Now - ProcessStarted;

        // A mark made long after the start is not part of starting up.
        if (elapsed > LogFor)
            return;

        var path = Path.Combine(AppPaths.DataDirectory, FileName);
        // Elapsed milliseconds are rounded and right-aligned to six places, so 1234.6 ms shows as
        // "+  1235 ms".
        var line = $"{DateTime.Now:HH:mm:ss.fff} +{elapsed.TotalMilliseconds,6:0} ms  {step}";
        lock (Gate)
        {
            try
            {
                if (!_begun)
                {
                    // Set before the file work, so a run whose setup fails does not retry it on
                    // every later mark. Later marks then only append, and the header is written at
                    // most once per process.
                    _begun = true;

                    // AppPaths does NOT create the folder, and appending to a missing
                    // one would throw — which the catch below swallows, so the log
                    // would silently never exist.
                    Directory.CreateDirectory(AppPaths.DataDirectory);

                    // Earlier runs stay in the log, cut back to the newest lines.
                    if (File.Exists(path))
                    {
                        var old = File.ReadAllLines(path);
                        // Trimmed before this run's header goes in, so the log holds at most 600
                        // older lines plus this run's. For example, 750 lines keep the newest 600.
                        if (old.Length > KeepLines)
                            File.WriteAllLines(path, old[^KeepLines..]);
                    }

                    File.AppendAllText(path,
                        $"== {ProcessStarted:yyyy-MM-dd HH:mm:ss.fff} Braneto {AppVersion.Current} started (pid {Environment.ProcessId})" + Environment.NewLine);
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A diagnostic that can take the app out is worse than no diagnostic.
            }
        }
    }

    /// <summary>
    /// When this process started, as the operating system says, so the time
    /// the runtime spent before the first mark is counted too. Falls back to
    /// now when the start time cannot be read.
    /// </summary>
    private static DateTime StartTime()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime;
        }
        // No start time to be had: the log then counts from now instead of
        // the app not starting.
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // Counting then starts when this class is first used, so the earliest marks read close
            // to zero.
            return DateTime.Now;
        }
    }
}
