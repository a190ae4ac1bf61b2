using System.Globalization;
using System.Text.RegularExpressions;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>
/// Compaction of what an agent writes to its conversation record, for the compact chat
/// view. The record being read back belongs to the agent, which keeps every word in it -
/// compaction changes what the view shows, never what is kept.
/// </summary>
internal static partial class CompactText
{
    /// <summary>
    /// The longest model turn or reasoning trace shown in one event; longer text is cut
    /// and the event is marked as long form.
    /// </summary>
    public const int MaxWords = 100_000;

    /// <summary>The longest headline shown for one event.</summary>
    public const int MaxSubject = 300;

    /// <summary>The longest reason a skipped action is given.</summary>
    private const int MaxReason = 80;

    private const int SecondsPerMinute = 60;

    private const int MinutesPerHour = 60;

    private const char Ellipsis = '…';

    public const string Done = "done";

    public const string Failed = "failed";

    public static string LineCount(long n)
    {
        return Count(n, "line", "lines");
    }

    public static string FileCount(long n)
    {
        return Count(n, "file", "files");
    }

    public static string HitCount(long n)
    {
        return Count(n, "hit", "hits");
    }

    /// <summary>
    /// An expandable event for one whole text - a model turn or a reasoning trace. The
    /// text is trimmed and cut to <see cref="MaxWords"/> characters; text that was longer
    /// is marked as long form.
    /// </summary>
    public static CompactLine Words(string key, string kind, string text, bool? final = null)
    {
        var trimmed = text.Trim();
        // Measured after trimming, so surrounding whitespace never makes a text long form.
        var long_ = trimmed.Length > MaxWords;

        // The long-form flag is null rather than false when the text fits, so it is only present
        // when set.
        return new CompactLine(
            key,
            kind,
            Cut(trimmed, MaxWords),
            null,
            null,
            false,
            true,
            null,
            null,
            final,
            long_ ? true : null);
    }

    /// <summary>
    /// The first <paramref name="max"/> characters of a line, ending in an ellipsis when
    /// anything was cut. The limit keeps lines short enough to parse and wrap quickly.
    /// </summary>
    public static string Cut(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }

        // Keeps max - 1 characters plus the ellipsis, so the result is exactly max long:
        // Cut("abcdef", 4) gives "abc…". max must be at least 1.
        return $"{text.AsSpan(0, max - 1)}{Ellipsis}";
    }

    /// <summary>The first non-blank line of <paramref name="text"/>, cut to <paramref name="max"/>.</summary>
    public static string FirstLine(string text, int max = MaxSubject)
    {
        // Splits on '\n' only; a trailing '\r' from CRLF text goes with the Trim below.
        foreach (var line in (text ?? "").Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                return Cut(line.Trim(), max);
            }
        }

        return "";
    }

    /// <summary>
    /// The first line of <paramref name="text"/>, cut short enough to read as the reason
    /// an action was skipped.
    /// </summary>
    public static string Reason(string text)
    {
        return FirstLine(text, MaxReason);
    }

    /// <summary>The number of lines in <paramref name="text"/>.</summary>
    public static int Lines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // A final newline closes the last line instead of opening an empty one: "a\nb" and
        // "a\nb\n" both count 2.
        return text.Count(c => c == '\n') + (text.EndsWith('\n') ? 0 : 1);
    }

    /// <summary>
    /// The number of non-blank lines - what a stream of one JSON object per entry holds.
    /// </summary>
    public static int Entries(string text)
    {
        return (text ?? "").Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
    }

    /// <summary>"<paramref name="n"/> <paramref name="one"/>" or "... <paramref name="many"/>".</summary>
    public static string Count(long n, string one, string many)
    {
        return $"{n.ToString(CultureInfo.InvariantCulture)} {(n == 1 ? one : many)}";
    }

    /// <summary>
    /// The path relative to <paramref name="cwd"/> when it is inside it - shown without
    /// the long prefix that is the same on every event - otherwise unchanged.
    /// </summary>
    public static string Relative(string path, string cwd)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        if (string.IsNullOrEmpty(cwd))
        {
            return path;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Separators are made uniform and a trailing one dropped, so "C:\src\" and
        // "C:\src\app\a.cs" give "app/a.cs", with forward slashes.
        var root = cwd.Replace('\\', '/').TrimEnd('/');
        var p = path.Replace('\\', '/');

        // The '/' check stops "/src" from matching "/src-old/x". The length check leaves the path
        // unchanged when nothing follows the root.
        return p.Length > root.Length + 1 && p.StartsWith(root, comparison) && p[root.Length] == '/'
            ? p[(root.Length + 1)..]
            : path;
    }

    /// <summary>"+added -removed" for whichever sides changed, or null when neither has.</summary>
    public static string? Changes(int added, int removed)
    {
        // Changes(3, 0) gives "+3", and Changes(0, 0) gives null so nothing is shown.
        return added != 0 && removed != 0
            ? $"+{added} -{removed}"
            : added != 0 ? $"+{added}"
            : removed != 0 ? $"-{removed}"
            : null;
    }

    /// <summary>The lines a unified diff added and removed, file headers excluded.</summary>
    public static (int Added, int Removed) DiffCounts(string diff)
    {
        var added = 0;
        var removed = 0;

        foreach (var line in (diff ?? "").Split('\n'))
        {
            if (line.StartsWith("+++", StringComparison.Ordinal)
                || line.StartsWith("---", StringComparison.Ordinal))
            {
                continue;
            }

            if (line.StartsWith('+'))
            {
                added++;
            }
            else if (line.StartsWith('-'))
            {
                removed++;
            }
        }

        return (added, removed);
    }

    /// <summary>
    /// Whether a command line looks like a test run - the one command the compact view
    /// reads a result out of. The tell-tale has to open the line or follow whitespace or
    /// a separator.
    /// </summary>
    public static bool IsTest(string command)
    {
        return TestCommand().IsMatch(command);
    }

    /// <summary>The word an action shows before its text - "Test" for a test run, else "Run".</summary>
    public static string CommandVerb(string command)
    {
        return IsTest(command) ? "Test" : "Run";
    }

    /// <summary>"1 failed · 3 passed" when a test report says so, null when none is found.</summary>
    public static string? TestResult(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return null;
        }

        var passed = Last(PassedCount(), output);
        var failed = Last(FailedCount(), output);

        // A failed count of 0 next to a passed count shows only the passes. "0 failed" appears
        // only when no passed count was found.
        return (passed, failed) switch
        {
            (null, null) => null,
            (_, null or 0) => $"{passed} passed",
            (null, _) => $"{failed} failed",
            _ => $"{failed} failed · {passed} passed",
        };
    }

    /// <summary>
    /// What a command's output leaves of it: the test result when the command was a test
    /// run and a result was found, otherwise the line count, or done for a command that
    /// printed nothing.
    /// </summary>
    public static string Output(string command, string output)
    {
        // A test run with no recognised result falls back to the line count like any other
        // command.
        return (IsTest(command) ? TestResult(output) : null)
            ?? (Lines(output) is 0 ? Done : LineCount(Lines(output)));
    }

    private static int? Last(Regex pattern, string text)
    {
        int? result = null;

        // The last match wins, so a runner's closing summary overrides earlier per-suite counts.
        foreach (Match match in pattern.Matches(text))
        {
            // Each alternative captures its number in a different group, and only one can succeed,
            // so the first successful group after the whole match is the count.
            var group = match.Groups.Values.Skip(1).FirstOrDefault(g => g.Success);

            // Digits only. A count too large for int is skipped and leaves the previous value in
            // place.
            if (group is not null && int.TryParse(group.ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                result = n;
            }
        }

        return result;
    }

    /// <summary>A duration in milliseconds as "Ns", "Nm Ns" or "Nh Nm".</summary>
    public static string Duration(long milliseconds)
    {
        // Negative durations show as 0s. Fractions are cut, not rounded: 59,999 ms gives "59s",
        // and 3,725,000 ms gives "1h 2m", with seconds dropped at the hour scale.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        var seconds = (long)span.TotalSeconds;

        if (seconds < SecondsPerMinute)
        {
            return $"{seconds}s";
        }

        var minutes = seconds / SecondsPerMinute;

        return minutes >= MinutesPerHour
            ? $"{minutes / MinutesPerHour}h {minutes % MinutesPerHour}m"
            : $"{minutes}m {seconds % SecondsPerMinute}s";
    }

    /// <summary>The last segment of a path, with trailing separators ignored.</summary>
    public static string FileName(string path)
    {
        // Trimming first makes "dir/" give "dir" rather than an empty name.
        return string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// What marks a command as a test run: one of the tell-tale words at the start of the
    /// line or right after whitespace or a separator.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\s;&|(])(?:dotnet\s+test|npm\s+(?:run\s+)?test|yarn\s+test|pnpm\s+(?:run\s+)?test|npx\s+(?:jest|vitest|playwright\s+test)|jest|vitest|pytest|python3?\s+-m\s+(?:pytest|unittest)|cargo\s+test|go\s+test|mvn\s+test|gradle\s+test|node\s+--test|bun\s+test|deno\s+test|rspec|phpunit)\b")]
    private static partial Regex TestCommand();

    /// <summary>How many tests a runner reported as passed.</summary>
    [GeneratedRegex(@"(\d+)\s+pass(?:ed|ing)\b|Passed:\s*(\d+)|#\s*pass\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex PassedCount();

    /// <summary>How many tests a runner reported as failed.</summary>
    [GeneratedRegex(@"(\d+)\s+fail(?:ed|ing)\b|Failed:\s*(\d+)|#\s*fail\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex FailedCount();
}
