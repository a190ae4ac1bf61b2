namespace Braneto.Desktop.Services;

/// <summary>What a subprocess did, as data.</summary>
/// <remarks>
/// The exit code, the bytes written to stdout, the text written to stderr,
/// and whether the output was cut at its cap.
/// </remarks>
internal sealed record ProcessResult(
    int ExitCode, byte[] Output, string Error, bool Truncated
)
{
    /// <summary>How it ended: an exit code of zero is success.</summary>
    public bool Succeeded => ExitCode == 0;

    /// <summary>The UTF-8 text of <see cref="Output"/>.</summary>
    public string Text => System.Text.Encoding.UTF8.GetString(Output);

    /// <summary>
    /// The first line of <see cref="Error"/> worth telling a person.
    /// </summary>
    public string FirstErrorLine => ErrorLines.FirstOrDefault();

    /// <summary>The non-empty lines of <see cref="Error"/>.</summary>
    public IEnumerable<string> ErrorLines =>
        Error.Split(['\n'])
            .Select(l => l.Trim())
            .Where(l => l.Length > 0);
}
