using System.Text.Json;
using Braneto.Desktop;
using Braneto.Desktop.Messaging;

namespace Braneto.Shared;

/// <summary>
/// Keeps what went wrong: each crash, and each caught error nothing else reports, as one JSON line
/// in the app's data folder, for About to show the recent ones.
/// </summary>
internal static class CrashLog
{
    /// <summary>How far back About looks.</summary>
    public static readonly TimeSpan RecentFor = TimeSpan.FromDays(7);

    private const string DefaultFile = "crash.log";
    private static string _file = DefaultFile;

    private sealed record Entry(long At, string Message, string Detail);

    /// <summary>Logs the crashes of this process to the file, in the data folder.</summary>
    public static void Install(string file)
    {
        _file = file;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception error) Caught(error); };
        TaskScheduler.UnobservedTaskException += (_, e) => Caught(e.Exception);
    }

    /// <summary>Logs an error that was caught and that nothing else reports.</summary>
    public static void Caught(Exception error)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var entry = new Entry(DateTimeOffset.Now.ToUnixTimeMilliseconds(), $"{error.GetType().Name}: {error.Message}", error.ToString());
            lock (typeof(CrashLog))
                File.AppendAllText(Path.Combine(AppPaths.DataDirectory, _file), JsonSerializer.Serialize(entry) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"braneto: {error}");
        }
    }

    /// <summary>The crashes the log in <paramref name="folder"/> kept since then, newest first.</summary>
    public static IReadOnlyList<ToPage.RecentCrash> Recent(string folder, DateTimeOffset since)
    {
        var path = Path.Combine(folder, _file);
        if (!File.Exists(path)) return [];
        var crashes = new List<ToPage.RecentCrash>();
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    if (JsonSerializer.Deserialize<Entry>(line) is { } entry && entry.At >= since.ToUnixTimeMilliseconds())
                        crashes.Add(new(entry.At, entry.Message));
                }
                catch (JsonException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        crashes.Reverse();
        return crashes;
    }
}
