namespace Braneto.Desktop;

/// <summary>
/// The Telnet side of a network console (RFC 854): commands ride in-band behind IAC, so a 255 in the data is sent twice,
/// and what comes back is filtered of commands before it reaches the terminal. The server may echo, suppress go-ahead
/// and send 8-bit data; every other option it offers or asks for is refused. A baud rate is set with the COM-PORT
/// option (RFC 2217).
/// </summary>
internal sealed class Telnet
{
    const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251, Sb = 250, Se = 240;
    const byte Binary = 0, Echo = 1, SuppressGoAhead = 3, ComPort = 44;
    const byte SetBaudrate = 1;

    static readonly byte[] Accepted = [Binary, Echo, SuppressGoAhead];

    enum Read { Data, Command, Option, Sub, SubCommand }

    Read _read;
    byte _verb;
    readonly HashSet<byte> _agreed = [];

    /// <summary>The bytes with each 255 doubled, so none reads as a command.</summary>
    public static byte[] Escape(byte[] bytes)
    {
        if (Array.IndexOf(bytes, Iac) < 0) return bytes;
        var escaped = new List<byte>(bytes.Length + 8);
        foreach (var b in bytes)
        {
            escaped.Add(b);
            if (b == Iac) escaped.Add(Iac);
        }
        return escaped.ToArray();
    }

    /// <summary>Offers the COM-PORT option and asks the server to run its port at this baud rate.</summary>
    public static byte[] SetBaud(int baud)
    {
        byte[] value = [(byte)(baud >> 24), (byte)(baud >> 16), (byte)(baud >> 8), (byte)baud];
        return [Iac, Will, ComPort, Iac, Sb, ComPort, SetBaudrate, .. Escape(value), Iac, Se];
    }

    /// <summary>
    /// The data in what was received, with commands and subnegotiations taken out. A command can be split across reads,
    /// so where it had got to is kept. Option requests are answered through <paramref name="reply"/>.
    /// </summary>
    public byte[] Filter(ReadOnlySpan<byte> received, Action<byte[]> reply)
    {
        var data = new List<byte>(received.Length);
        foreach (var b in received)
        {
            switch (_read)
            {
                case Read.Data:
                    if (b == Iac) _read = Read.Command;
                    else data.Add(b);
                    break;
                case Read.Command:
                    _read = Read.Data;
                    if (b == Iac) data.Add(Iac);
                    else if (b == Sb) _read = Read.Sub;
                    else if (b is Will or Wont or Do or Dont) { _verb = b; _read = Read.Option; }
                    break;
                case Read.Option:
                    _read = Read.Data;
                    if (Answer(_verb, b) is { } answer) reply([Iac, answer, b]);
                    break;
                case Read.Sub:
                    if (b == Iac) _read = Read.SubCommand;
                    break;
                case Read.SubCommand:
                    _read = b == Se ? Read.Data : Read.Sub;
                    break;
            }
        }
        return data.ToArray();
    }

    /// <summary>
    /// What to say to the server's WILL, WONT, DO or DONT, or null for nothing: an answer only where the option's state
    /// changes, so the two sides never argue in a loop. A DO for COM-PORT confirms the offer <see cref="SetBaud"/> made.
    /// </summary>
    byte? Answer(byte verb, byte option) => verb switch
    {
        Will when Accepted.Contains(option) => _agreed.Add(option) ? Do : null,
        Will => Dont,
        Wont => _agreed.Remove(option) ? Dont : null,
        Do when option == ComPort => null,
        Do => Wont,
        _ => null,
    };
}
