namespace Braneto.Desktop;

/// <summary>What a command is written ended with when it is sent to its terminal.</summary>
/// <remarks>
/// "CR" is what a terminal transports as Enter, so it is what a snippet without a lineEnding gets;
/// "LF" is what scripts run on, and "CRLF" what a file built on Windows is.
/// </remarks>
internal static class LineEndings
{
    public const string Cr = "CR";
    public const string Lf = "LF";
    public const string CrLf = "CRLF";
    /// <summary>
    /// A missing or unrecognised line ending falls back to this.
    /// </summary>
    public const string Default = Cr;

    /// <summary>
    /// Matching is exact and case-sensitive, so "cr" or "crlf" gets the default.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Cr, Lf, CrLf];

    /// <summary>The ending to use for this value, or the default when it is missing or not one of these.</summary>
    public static string OrDefault(string? lineEnding) => lineEnding is not null && All.Contains(lineEnding) ? lineEnding : Default;
}
