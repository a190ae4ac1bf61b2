/*
 * Wraps a byte stream from a serial port or TCP socket as a shell session. The constructor stores
 * an opener delegate and starts a named background thread on ReadLoop. Write, SendBreak, Close and
 * Dispose touch the shared _stream and _port only under _gate. Show filters incoming bytes
 * (dropping telnet negotiation when enabled) and passes either a hex dump or decoded text to the
 * output callback, and text to the optional log. ForSerial and ForNetwork build the opener for
 * each transport.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.IO.Ports;

namespace Braneto.Desktop;

/// <summary>
/// A console that traffics in bytes rather than in a local pipe: serial, telnet, raw TCP.
/// Connects in a background thread and reconnects after a drop, so a rig that comes and
/// goes - a device that reboots, a switch with a flaky line - simply comes back.
/// </summary>
internal sealed partial class ByteStreamSession : IShellSession
{
    /// <summary>
    /// BreakLength is how long SendBreak holds a serial line in the break state.
    /// </summary>
    static readonly TimeSpan Retry = TimeSpan.FromSeconds(2), BreakLength = TimeSpan.FromMilliseconds(300);
    const int ReadSize = 4096;
    const int HexLine = 16;

    readonly string _name;
    /// <summary>
    /// The opener returns the stream to read and write, the serial port when there is one (null for
    /// TCP), and a greeting text.
    /// </summary>
    readonly Func<(Stream stream, SerialPort? port, string greeting)> _open;
    readonly bool _telnet;
    readonly Telnet _telnetState = new();
    readonly Action<string> _onOutput;
    /// <summary>
    /// Serializes user writes, breaks, telnet replies and closing, so bytes from different callers
    /// never interleave on the stream.
    /// </summary>
    readonly Lock _gate = new();
    Stream? _stream;
    SerialPort? _port;
    readonly StreamWriter? _log;
    /// <summary>
    /// Empty means the next logged character starts a new line and needs a timestamp; any other
    /// value means the log is mid-line.
    /// </summary>
    string _lineStart = "";
    /// <summary>
    /// Running byte total across hex dumps, so addresses continue from one received chunk to the
    /// next.
    /// </summary>
    long _hexOffset;
    volatile bool _disposed;

    public ByteStreamSession(string name, Func<(Stream, SerialPort?, string)> open, bool telnet, string lineEnding, bool log, Action<string> onOutput)
    {
        _name = name; _open = open; _telnet = telnet; LineEnding = lineEnding; _onOutput = onOutput;

        if (log)
        {
            var folder = AppPaths.LogsFolder;
            Directory.CreateDirectory(folder);
            // Characters invalid in file names are removed by splitting on them and rejoining, so
            // a name like "a/b" becomes "ab". AutoFlush pushes every write to disk at once.
            var path = Path.Combine(folder, $"{string.Concat(name.Split(Path.GetInvalidFileNameChars()))}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            _log = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
            Status("logging to " + path);
        }

        new Thread(ReadLoop) { IsBackground = true, Name = "stream-" + name }.Start();
    }

    public int ProcessId => 0;
    public string LineEnding { get; set; }
    public bool Hex { get; set; }

    public void Write(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(TranslateEnter(text, LineEnding));
        if (_telnet) bytes = Telnet.Escape(bytes);
        lock (_gate)
        {
            // Before a connection exists _stream is null and nothing is sent. Errors from a
            // dropped stream are swallowed, so the text is silently lost.
            try { _stream?.Write(bytes); _stream?.Flush(); }
            catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException) { }
        }
    }

    /// <summary>
    /// Turns the carriage return the terminal sends for Enter into the line ending
    /// the device expects: LF, CRLF, or the carriage return left as it is.
    /// </summary>
    public static string TranslateEnter(string text, string lineEnding) => lineEnding switch
    {
        "LF" => text.Replace('\r', '\n'),
        "CRLF" => text.Replace("\r", "\r\n"),
        _ => text,
    };

    public void Resize(int columns, int rows)
    {
        // A device has no idea of a window.
    }

    public void SendBreak()
    {
        lock (_gate)
        {
            try
            {
                // A serial port gets a real line break held for BreakLength, and telnet gets the
                // IAC BRK command. On a raw TCP stream nothing is sent, but the status line still
                // appears.
                if (_port is { IsOpen: true } p)
                {
                    p.BreakState = true;
                    Thread.Sleep(BreakLength);
                    p.BreakState = false;
                }
                else if (_telnet)
                {
                    // IAC BRK
                    _stream?.Write([255, 243]);
                }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }
        Status("break sent");
    }

    void Show(Stream stream, ReadOnlySpan<byte> received, Decoder decoder, char[] chars)
    {
        // Telnet replies are written back under _gate so they cannot interleave with user writes.
        var bytes = _telnet ? _telnetState.Filter(received, reply => { lock (_gate) stream.Write(reply); }) : received.ToArray();
        // A chunk that held only telnet negotiation leaves nothing to show or log.
        if (bytes.Length == 0) return;

        // In hex mode the decoder still runs so the log keeps text. It also keeps the decoder's
        // carried-over state for UTF-8 sequences split across reads.
        if (Hex) _onOutput(HexDump(bytes, ref _hexOffset));
        var count = decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
        var text = new string(chars, 0, count);
        if (!Hex) _onOutput(text);

        WriteLog(text);
    }

    void Close()
    {
        lock (_gate)
        {
            try { _port?.Close(); _stream?.Dispose(); }
            catch (IOException) { }
            // Nulling the fields makes Write and SendBreak treat the session as disconnected.
            _stream = null;
            _port = null;
        }
    }

    /// <summary>
    /// The message is dimmed with ANSI SGR 2, reset with SGR 0, and padded with CRLFs so it sits on
    /// its own line.
    /// </summary>
    void Status(string message) => _onOutput($"\r\n\u001b[2m[{_name}: {message}]\u001b[0m\r\n");

    void WriteLog(string text)
    {
        if (_log is null) return;
        foreach (var c in text)
        {
            // Carriage returns are dropped, so "ok\r\nnext" logs as "[time] ok" and "[time] next".
            // Each stamp is the arrival time of its line's first character.
            if (_lineStart.Length == 0) { _log.Write($"[{DateTime.Now:HH:mm:ss.fff}] "); _lineStart = "x"; }
            if (c == '\n') { _log.Write('\n'); _lineStart = ""; }
            else if (c != '\r') _log.Write(c);
        }
    }

    /// <summary>
    /// An address column, sixteen bytes to a row and the ASCII down the side:
    /// the layout every hex viewer settled on because it is the one that scans.
    /// </summary>
    public static string HexDump(byte[] data, ref long offset)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < data.Length; i += HexLine)
        {
            var row = data.AsSpan(i, Math.Min(HexLine, data.Length - i));
            sb.Append(CultureInfo.InvariantCulture, $"{offset + i:X8}  ");
            for (var j = 0; j < HexLine; j++) sb.Append(j < row.Length ? $"{row[j]:X2} " : "   ");
            sb.Append(" |");
            foreach (var b in row) sb.Append(b is >= 32 and <= 126 ? (char)b : '.');
            sb.Append("|\r\n");
        }
        offset += data.Length;
        return sb.ToString();
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_gate)
        {
            try { _port?.Close(); _stream?.Dispose(); }
            catch (IOException) { }
        }
        // Unlike Close, Dispose leaves _stream and _port set, and it also closes the log.
        _log?.Dispose();
    }

    public static ByteStreamSession ForSerial(SerialSettings s, string name, Action<string> onOutput) =>
        new(name, () =>
        {
            var port = SerialPorts.Open(s);
            return (port.BaseStream, port, $"{s.Port} open at {SerialPorts.Describe(s)} · Enter sends {s.LineEnding}");
        }, telnet: false, s.LineEnding, s.Log, onOutput);

    public static ByteStreamSession ForNetwork(NetworkConsole c, Action<string> onOutput) =>
        new(c.Name, () =>
        {
            var tcp = new TcpClient { NoDelay = true };
            tcp.Connect(c.Host, c.Port);
            var stream = tcp.GetStream();
            // The baud request goes out right after connecting and before any user data. It is
            // sent only for telnet with a baud set.
            if (c.Protocol == "telnet" && c.Baud is { } baud) stream.Write(Telnet.SetBaud(baud));
            return (stream, null, $"connected to {c.Host}:{c.Port} ({NetworkProtocols.Describe(c.Protocol)})");
        }, telnet: c.Protocol == "telnet", c.LineEnding, c.Log, onOutput);
}
