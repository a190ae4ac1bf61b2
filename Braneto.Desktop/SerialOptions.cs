using System.IO.Ports;
using Microsoft.Win32;

namespace Braneto.Desktop;

/// <summary>
/// The settings for a console on a local serial port.
/// </summary>
internal sealed record SerialSettings(string Port, int Baud = 115200, int DataBits = 8, string Parity = "none", string StopBits = "1", string Flow = "none", string LineEnding = "CR", bool Log = false);

/// <summary>
/// A console reached over the network, by raw TCP or telnet.
/// </summary>
internal sealed record NetworkConsole(string Id, string Name, string Host, int Port, string Protocol = "raw", int? Baud = null, string LineEnding = "CR", bool Log = false, IReadOnlyList<string>? Tags = null);

internal static class SerialPorts
{
    public const string ComPrefix = "COM";

    /// <summary>
    /// The ports there are, lowest number first - and, where the system knows
    /// it, what each one is: which USB-serial cable is which is otherwise a
    /// matter of unplugging them one at a time.
    /// </summary>
    public static IReadOnlyList<(string Name, string Label)> Detect()
    {
        var names = FriendlyNames();
        return SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => int.TryParse(p.AsSpan(ComPrefix.Length), out var n) ? n : int.MaxValue)
            .Select(p => (p, names.TryGetValue(p, out var name) ? name : p))
            .ToList();
    }

    /// <summary>
    /// Each device instance under the registry's Enum key whose Device Parameters
    /// carry a COM PortName also carries the FriendlyName Device Manager shows.
    /// Best-effort: without access to those keys the ports simply go without labels.
    /// </summary>
    static Dictionary<string, string> FriendlyNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return names;
        try
        {
            const string Enum = @"SYSTEM\CurrentControlSet\Enum";
            using var bus = Registry.LocalMachine.OpenSubKey(Enum);
            foreach (var vendor in bus?.GetSubKeyNames() ?? [])
            using (var vendorKey = bus!.OpenSubKey(vendor))
            foreach (var device in vendorKey?.GetSubKeyNames() ?? [])
            using (var deviceKey = vendorKey!.OpenSubKey(device))
            foreach (var instance in deviceKey?.GetSubKeyNames() ?? [])
            using (var instanceKey = deviceKey!.OpenSubKey(instance))
            using (var parameters = instanceKey?.OpenSubKey("Device Parameters"))
                if (parameters?.GetValue("PortName") is string port && port.StartsWith(ComPrefix, StringComparison.OrdinalIgnoreCase)
                    && instanceKey!.GetValue("FriendlyName") is string name)
                    names[port] = name;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return names;
    }

    public static string Describe(SerialSettings s) => $"{s.Baud} {s.DataBits}{char.ToUpperInvariant(s.Parity[0])}{s.StopBits}{(s.Flow == "none" ? "" : " · " + s.Flow)}";

    public static SerialPort Open(SerialSettings s)
    {
        var port = new SerialPort(s.Port, s.Baud, s.Parity switch { "even" => Parity.Even, "odd" => Parity.Odd, "mark" => Parity.Mark, "space" => Parity.Space, _ => Parity.None }, s.DataBits, s.StopBits switch { "1.5" => StopBits.OnePointFive, "2" => StopBits.Two, _ => StopBits.One })
        {
            Handshake = s.Flow switch { "rts/cts" => Handshake.RequestToSend, "xon/xoff" => Handshake.XOnXOff, _ => Handshake.None },
            DtrEnable = true,
            ReadTimeout = SerialPort.InfiniteTimeout,
        };
        port.Open();
        return port;
    }

    public static SerialSettings Normalize(SerialSettings s) => s with
    {
        Baud = s.Baud is >= 50 and <= 4_000_000 ? s.Baud : 115200,
        DataBits = s.DataBits is >= 5 and <= 8 ? s.DataBits : 8,
        Parity = SerialOptions.Parity.All.Contains(s.Parity) ? s.Parity : "none",
        StopBits = SerialOptions.StopBits.All.Contains(s.StopBits) ? s.StopBits : "1",
        Flow = SerialOptions.Flow.All.Contains(s.Flow) ? s.Flow : "none",
        LineEnding = LineEndings.OrDefault(s.LineEnding),
    };

    public static NetworkConsole Normalize(NetworkConsole c) => c with { Protocol = c.Protocol == "telnet" ? "telnet" : "raw", LineEnding = LineEndings.OrDefault(c.LineEnding) };
}

/// <summary>The values a serial port's settings take, as the settings file spells them.</summary>
internal static class SerialOptions
{
    public static class Parity
    {
        public static readonly IReadOnlyList<string> All = ["none", "even", "odd", "mark", "space"];
    }

    public static class StopBits
    {
        public static readonly IReadOnlyList<string> All = ["1", "1.5", "2"];
    }

    public static class Flow
    {
        public static readonly IReadOnlyList<string> All = ["none", "rts/cts", "xon/xoff"];
    }
}
