using System.Text;
using Braneto.Pty;

namespace Braneto.Desktop;

/// <summary>
/// One direct shell behind a terminal, in the vocabulary the window speaks both ways.
/// </summary>
/// <remarks>
/// <para>Bytes the shell printed become <c>terminal.output</c>; <c>terminal.input</c> goes to
/// the shell as written; a size change goes to the PTY so the rows match. The reads run
/// regardless of whether anything's listening, and <c>Dispose</c> is the only way this ends
/// (spec/terminals.md 13).</para>
/// <para>Threads: one background thread reads the PTY until its side closes, then waits for the
/// shell to exit; it isn't awaited on <c>Dispose</c>.</para>
/// </remarks>
internal sealed class TerminalSession : IShellSession, IDisposable
{
  private const int ReadSize = 16 * 1024;

  private readonly IPty _pty;
  private readonly Action<string> _onOutput;
  private readonly Action<int> _onExit;

  private volatile bool _disposed;

  public TerminalSession(IPty pty, Action<string> onOutput, Action<int> onExit)
  {
    _pty = pty;
    _onOutput = onOutput;
    _onExit = onExit;

    // Reading starts here, so output can reach the callback before the constructor returns; being
    // a background thread, it doesn't keep the app alive.
    new Thread(ReadLoop) { IsBackground = true, Name = $"pty-{pty.ProcessId}" }.Start();
  }

  public int ProcessId => _pty.ProcessId;

  /// <summary>Types text into the shell. After <c>Dispose</c>, or once the PTY has closed, it goes nowhere.</summary>
  public void Write(string text)
  {
    if (_disposed)
    {
      return;
    }

    try
    {
      var bytes = Encoding.UTF8.GetBytes(text);

      _pty.Input.Write(bytes);
      _pty.Input.Flush();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
    {
      // The shell went away between the window asking and this; the exit event is already on
      // its way.
    }
  }

  /// <summary>Changes the shell's window size to match the visible grid.</summary>
  public void Resize(int columns, int rows)
  {
    if (_disposed)
    {
      return;
    }

    _pty.Resize(columns, rows);
  }

  /// <summary>Closes the PTY, which ends the shell; neither event fires afterwards.</summary>
  public void Dispose()
  {
    // First, so a pending write or resize from the window goes nowhere instead.
    _disposed = true;

    _pty.Dispose();
  }

  private void ReadLoop()
  {
    // One decoder for the whole session: bytes can stop in the middle of a character, and a
    // decoder per read would print those halves as replacement characters.
    var decoder = Encoding.UTF8.GetDecoder();
    var bytes = new byte[ReadSize];
    // Sized by the encoding's worst case for a full read, so one GetChars call always has room.
    var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];

    try
    {
      int count;

      // A read of zero means the PTY's side has closed.
      while ((count = _pty.Output.Read(bytes, 0, bytes.Length)) > 0)
      {
        var decoded = decoder.GetChars(bytes, 0, count, chars, 0);

        // A read can end mid-character and decode to nothing; those bytes wait in the decoder for
        // the next read.
        if (decoded > 0 && !_disposed)
        {
          _onOutput(new string(chars, 0, decoded));
        }
      }
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException)
    {
      // Closed underneath us; the exit code below still fires unless this was disposed.
    }

    if (_disposed)
    {
      return;
    }

    int exitCode;

    try
    {
      // Blocks this thread until the shell exits.
      exitCode = _pty.Exited.GetAwaiter().GetResult();
    }
    catch (OperationCanceledException)
    {
      return;
    }

    // Checked again because Dispose can land while waiting on the exit.
    if (!_disposed)
    {
      _onExit(exitCode);
    }
  }
}
