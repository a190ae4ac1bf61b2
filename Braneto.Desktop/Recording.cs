using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>
/// What you see in a terminal, in asciicast v2 — JSON Lines: a header, then one event
/// per output, per marker and per resize, each with its time. A cast plays back
/// in asciinema’s player, with markers on the timeline.
/// </summary>
internal sealed class Recording : IDisposable
{
    private const int CastVersion = 2;

    /// <summary>100 MB; recording stops past it.</summary>
    private const long DefaultMaxBytes = 100L * 1024 * 1024;

    private const int TimeDigits = 6;

    public static string? DefaultFolder => AppPaths.RecordingsFolder;

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StreamWriter _writer;
    private readonly bool _redact;
    private readonly long _maxBytes;
    private bool _stopped;

    public Recording(string path, int cols, int rows, string title, bool redact, long maxBytes = DefaultMaxBytes)
    {
        Path = path;
        _redact = redact;
        _maxBytes = maxBytes;

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // AutoFlush keeps BaseStream.Length current, and the cap check relies on it.
        // FileShare.Read lets a player open the cast while it grows. No BOM, so the first line is
        // plain JSON.
        _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };

        var header = new JsonObject
        {
            ["version"] = CastVersion,
            ["width"] = cols,
            ["height"] = rows,
            ["timestamp"] = DateTimeOffset.Now.ToUnixTimeSeconds(),
            ["title"] = title,
            ["env"] = new JsonObject { ["TERM"] = "xterm-256color" },
        };
        // An explicit "\n" keeps lines LF-ended on every platform, as JSON Lines expects.
        _writer.Write(header.ToJsonString() + "\n");
    }

    public string Path { get; }

    /// <summary>True once the cap was reached and recording stopped there.</summary>
    public bool Full { get; private set; }

    /// <summary>
    /// Where a new cast goes: in `folder`, named for the terminal (characters not allowed in file names dropped, at most 60 kept) and the time.
    /// </summary>
    public static string PathFor(string folder, string? terminal, DateTime when)
    {
        // Splitting on invalid characters and joining the pieces drops them. An empty result
        // becomes "terminal".
        string name = string.Concat((terminal ?? "").Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
        name = name.Length == 0 ? "terminal" : name.Length > 60 ? name[..60] : name;

        return System.IO.Path.Combine(folder, $"{name}_{when:yyyy-MM-dd_HH-mm-ss}.cast");
    }

    public void Output(string data) => Event("o", _redact ? SecretRedactor.Redact(data) : data);

    /// <summary>A marker on the timeline, to jump to.</summary>
    public void Mark(string label) => Event("m", label);

    /// <summary>
    /// For example, "120x40".
    /// </summary>
    public void Resize(int cols, int rows) => Event("r", $"{cols}x{rows}");

    private void Event(string kind, string data)
    {
        lock (_gate)
        {
            if (_stopped) return;

            // Rounded to microseconds: 1.23456789 s is written as 1.234568.
            double seconds = Math.Round(_clock.Elapsed.TotalSeconds, TimeDigits);

            // Invariant culture keeps the decimal point a '.' in every locale. Serialize quotes
            // and escapes the data as a JSON string.
            _writer.Write($"[{seconds.ToString(CultureInfo.InvariantCulture)}, {JsonSerializer.Serialize(kind)}, {JsonSerializer.Serialize(data)}]\n");

            // Stopped at the cap, and the file closed — a cast left to grow is a disk left to fill. The header and whatever made it there stay.
            if (_writer.BaseStream.Length > _maxBytes)
            {
                // The cap is checked after the write, so a cast can pass the limit by up to one
                // event.
                Full = true;
                _stopped = true;
                _writer.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Once the cap closed the writer, Dispose does nothing, so it is never disposed twice.
            if (_stopped) return;
            _stopped = true;
            _writer.Dispose();
        }
    }

    private const int DefaultListCount = 30;

    /// <summary>The folder's casts, newest first. Not recursive.</summary>
    public static IReadOnlyList<RecordingFile> List(string folder, int max = DefaultListCount)
    {
        if (!Directory.Exists(folder)) return [];

        // Casts are sorted by last write time, not by name, before max are taken.
        return new DirectoryInfo(folder)
            .EnumerateFiles("*.cast")
            .OrderByDescending(static f => f.LastWriteTimeUtc)
            .Take(max)
            .Select(static f => new RecordingFile(
                f.FullName, f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds()))
            .ToList();
    }
}

/// <summary>One saved cast. `At` is when it was last written, in Unix milliseconds.</summary>
internal sealed record RecordingFile(string Path, string Name, long Size, long At);
