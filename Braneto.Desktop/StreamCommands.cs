namespace Braneto.Desktop;

/// <summary>
/// What a terminal’s command line starts with when it names a stream rather than a program — `serial:COM3 115200`, `net:10.0.0.8 81`.
/// </summary>
internal static class StreamCommands
{
    /// <summary>
    /// Matched case-sensitively. "serial:COM3 115200" leaves "COM3 115200" as the target.
    /// </summary>
    public const string Serial = "serial:";
    public const string Network = "net:";

    /// <summary>What follows the marker, or null when the command isn’t that kind of stream at all.</summary>
    public static string? Target(string commandLine, string prefix) =>
        commandLine.StartsWith(prefix, StringComparison.Ordinal) ? commandLine[prefix.Length..] : null;
}
