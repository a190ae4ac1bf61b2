using System;

namespace Braneto.Desktop;

// The pty as Sessions sees it: write, resize, and let it go. Dispose is the point — a killed
// WebView otherwise leaves shells running against an app nobody is watching.
internal interface IShellSession : IDisposable
{
    int ProcessId { get; }

    void Write(string text);

    /// <summary>
    /// Columns first, then rows; both count character cells, not pixels.
    /// </summary>
    void Resize(int columns, int rows);
}
