namespace Braneto.Desktop;

/// <summary>
/// A running shell behind a pane: what is written to it and its size.
/// </summary>
/// <remarks>
/// A session's interface, so a pane is not necessarily a ConPTY.
/// </remarks>
internal interface IShellSession : IDisposable
{
    int ProcessId { get; }
    void Write(string text);
    /// <summary>
    /// Columns come first, then rows.
    /// </summary>
    void Resize(int columns, int rows);
}
