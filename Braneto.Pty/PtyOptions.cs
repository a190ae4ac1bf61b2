namespace Braneto.Pty;

/// <summary>What to start, and how big it should think it is.</summary>
public sealed record PtyOptions
(
    /// <summary>On Windows this is handed to CreateProcessW as it stands.</summary>
    string CommandLine,
    int Columns = PtyOptions.DefaultColumns,
    int Rows = PtyOptions.DefaultRows,
    string? WorkingDirectory = null,
    /// <summary>Overrides that are layered on top of this process' own environment; a null or empty value removes a name.</summary>
    IReadOnlyDictionary<string, string?>? Environment = null
)
{
    /// <summary>
    /// These are constants because the record's parameter defaults must be compile-time constants.
    /// </summary>
    public const int DefaultColumns = 120;
    public const int DefaultRows = 30;
}
