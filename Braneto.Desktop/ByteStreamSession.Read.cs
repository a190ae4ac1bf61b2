using System.ComponentModel;
using System.Text;

namespace Braneto.Desktop;

internal sealed partial class ByteStreamSession
{
    /// <summary>
    /// Opens the console and shows what it sends until the connection drops, then tries again every
    /// <see cref="Retry"/> until the tab is closed. A failure is shown once, not at every retry.
    /// </summary>
    void ReadLoop()
    {
        var buffer = new byte[ReadSize];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(ReadSize)];
        string? failed = null;
        while (!_disposed)
        {
            try
            {
                var (stream, port, greeting) = _open();
                lock (_gate)
                {
                    _stream = stream;
                    _port = port;
                }
                if (_disposed) break;
                Status(greeting);
                failed = null;

                var decoder = Encoding.UTF8.GetDecoder();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    Show(stream, buffer.AsSpan(0, read), decoder, chars);
                if (!_disposed) Status("disconnected");
            }
            catch (Exception e) when (e is IOException or Win32Exception or UnauthorizedAccessException
                                          or InvalidOperationException or OperationCanceledException or ArgumentException or TimeoutException)
            {
                if (!_disposed && e.Message != failed) Status($"{e.Message} · trying again every {Retry.TotalSeconds:0} s");
                failed = e.Message;
            }
            Close();
            if (!_disposed) Thread.Sleep(Retry);
        }
        Close();
    }
}
