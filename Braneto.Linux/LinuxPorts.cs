using System.Globalization;
using System.Net;
using Braneto.Desktop;
using Braneto.Desktop.Services;

namespace Braneto.Linux;

/// <summary>
///   Listening TCP sockets and the processes that own them, read from procfs.
/// </summary>
static class LinuxPorts
{
    const string Proc = "/proc";
    const int TcpListen = 10;                  // TCP's LISTEN, as the kernel's number

    const int LocalAddressColumn = 1;
    const int StateColumn = 3;
    const int InodeColumn = 9;
    const int MinColumns = 10;

    const int IPv4Size = 4, IPv6Size = 16, WordSize = 4, WordDigits = 8;

    const string SocketLink = "socket:[";
    const string StatFile = "stat";

    /// <summary>
    ///   Every listening TCP socket, v4 and v6, with the process that holds it (0 where none was
    ///   found). One walk over every process's descriptors maps socket inodes to owners for the
    ///   whole table.
    /// </summary>
    public static IReadOnlyList<Listener> Listening()
    {
        var owners = SocketOwners();
        var listening = new List<Listener>();
        foreach (var (table, v6) in new[] {("tcp", false), ("tcp6", true)})
        {
            var lines = Read($"{Proc}/net/{table}")?.Split('\n').Skip(1) ?? [];
            foreach (var line in lines)
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < MinColumns ||
                    int.Parse(fields[StateColumn], NumberStyles.HexNumber, CultureInfo.InvariantCulture) != TcpListen)
                {
                    continue;
                }

                var (address, port) = Endpoint(fields[LocalAddressColumn], v6);
                listening.Add(new Listener(address, port, owners.GetValueOrDefault(fields[InodeColumn])));
            }
        }

        return listening;
    }

    /// <summary>
    ///   The table prints the address as 32-bit words in host byte order; each word is parsed and
    ///   written back natively, which restores the address's own byte order.
    /// </summary>
    static (string Address, int Port) Endpoint(string text, bool v6)
    {
        var split = text.Split(':');
        var port = int.Parse(split[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var hex = split[0];
        Span<byte> bytes = stackalloc byte[v6 ? IPv6Size : IPv4Size];
        for (var word = 0; word < bytes.Length / WordSize; word++)
        {
            var host = uint.Parse(hex.AsSpan(word * WordDigits, WordDigits), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            BitConverter.TryWriteBytes(bytes.Slice(word * WordSize, WordSize), host);
        }
        var address = new IPAddress(bytes);

        return ((address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString(), port);
    }

    /// <summary>
    ///   Every socket inode a process holds open, each mapped to that process — one walk over every
    ///   process's descriptors, the only way procfs tells who owns a socket. Links it cannot read are
    ///   skipped. The first owner found wins.
    /// </summary>
    static Dictionary<string, int> SocketOwners()
    {
        var owners = new Dictionary<string, int>();
        foreach (var path in Directory.EnumerateDirectories(Proc))
        {
            if (!int.TryParse(Path.GetFileName(path), out var pid))
            {
                continue;
            }

            try
            {
                foreach (var link in Directory.EnumerateFileSystemEntries(Path.Combine(path, "fd")))
                {
                    var target = new FileInfo(link).LinkTarget;
                    if (target is not null && target.StartsWith(SocketLink, StringComparison.Ordinal))
                    {
                        owners.TryAdd(target[SocketLink.Length..^1], pid);
                    }
                }
            }
            catch (Exception ex) when (Storage.IsFileError(ex))
            {
                // Gone mid-walk, or another user's.
            }
        }

        return owners;
    }

    /// <summary>
    ///   Each process's parent, from every process's <c>stat</c>. A process that ends while it is read is left
    ///   out.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ParentIds()
    {
        var parents = new Dictionary<int, int>();
        foreach (var path in Directory.EnumerateDirectories(Proc))
        {
            if (int.TryParse(Path.GetFileName(path), out _) &&
                Read(Path.Combine(path, StatFile)) is { } stat && BusyWatcher.ParseStat(stat) is { } process)
            {
                parents[process.Id] = process.ParentId;
            }
        }

        return parents;
    }

    static string? Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (Storage.IsFileError(ex))
        {
            return null;
        }
    }

    public sealed record Listener(string Address, int Port, int Pid);
}
