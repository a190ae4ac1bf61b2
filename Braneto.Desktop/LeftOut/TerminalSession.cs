using System.Text;

using Braneto.Pty;

namespace Braneto.Desktop;

/// <summary>A terminal process running under a pseudoconsole: PTY bytes in to the renderer
/// one way, key presses out the other. Output arrives on a dedicated background thread so a
/// blocking read never stalls the tab strip -- or other terminals.</summary>
internal sealed class TerminalSession : IShellSession
{
    private const int ReadSize = 16 * 1024;   // bytes pulled per read

    readonly IPty _pty;
    readonly Action<string> _onOutput;
    readonly Action<int> _onExit;
    volatile bool _disposed;

    public TerminalSession(IPty pty, Action<string> onOutput, Action<int> onExit)
    {
        _pty = pty;
        _onOutput = onOutput;
        _onExit = onExit;
        // The read blocks until the pseudoconsole flushes: it must run beside the tab strip,
        // not behind it.
        new Thread(ReadLoop) { IsBackground = true, Name = $"pty-{pty.ProcessId}" }.Start();
    }

    public int ProcessId => _pty.ProcessId;

    public void Write(string text)
    {
        if (_disposed) return;   // a keystroke landing as the shell exits is not an error
        try
        {
            var data = Encoding.UTF8.GetBytes(text);
            _pty.Input.Write(data);
            _pty.Input.Flush();
        }
        // A blocking Write outliving Dispose completes with this -- by design.
        catch (IOException) { }
    }

    public void Resize(int columns, int rows)
    {
        if (!_disposed) _pty.Resize(columns, rows);
    }

    public void Dispose()
    {
        // The flag is set before the pty is disposed, so the read loop sees it when its blocked
        // read fails.
        _disposed = true;
        _pty.Dispose();
    }

    void ReadLoop()
    {
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[ReadSize];
        // Sized for the worst case of one full read, so a single GetChars call never runs out of
        // room.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            // An invalid UTF-8 sequence decodes as U+FFFD. A multi-byte character split across
            // two reads is held back by the decoder until its continuation arrives.
            int n;
            while ((n = _pty.Output.Read(buffer, 0, buffer.Length)) > 0)
            {
                var charCount = decoder.GetChars(buffer, 0, n, chars, 0);
                // The count is zero when a read held only part of a character, so no empty string
                // is delivered. Output arriving after Dispose is dropped.
                if (charCount > 0 && !_disposed) _onOutput(new string(chars, 0, charCount));
            }
        }
        // Dispose closes the handle out from under a blocking read: that is shutdown, not
        // session exit.
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        // A read that ended because of Dispose is shutdown, so no exit callback is raised.
        if (_disposed) return;   // Dispose is shutting this down deliberately
        int exitCode;
        // The output stream has ended, so this background thread waits here for the exit code.
        // Cancellation means there is no code to report.
        try { exitCode = _pty.Exited.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { return; }
        // Checked again because Dispose may run while this thread waits on Exited.
        if (!_disposed) _onExit(exitCode);
    }
}
