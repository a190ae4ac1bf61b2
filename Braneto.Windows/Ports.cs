using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Braneto.Desktop;

/// <summary>
/// Listening TCP sockets and the processes that own them, from the IP helper's owner tables, v4 and v6,
/// and the process tree from a toolhelp snapshot.
/// </summary>
internal static class Ports
{
    private const int AfInet = 2, AfInet6 = 23;
    private const int OwnerPidListener = 3;         // TCP_TABLE_OWNER_PID_LISTENER
    private const int InsufficientBuffer = 122;
    private const int Ok = 0;

    // MIB_TCPTABLE_OWNER_PID: the row count, then the rows.
    private const int RowsAt = 4;
    // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, owner.
    private const int Row4Size = 24, Port4At = 8, Pid4At = 20;
    // MIB_TCP6ROW_OWNER_PID: local address (16), scope, local port, remote address (16), scope, remote port, state, owner.
    private const int Row6Size = 56, Port6At = 20, Pid6At = 52;

    /// <summary>Every listening TCP socket, v4 and v6, with the process that holds it.</summary>
    public static IReadOnlyList<Listener> Listening() =>
        [.. Table(AfInet, Row4Size, Port4At, Pid4At), .. Table(AfInet6, Row6Size, Port6At, Pid6At)];

    /// <summary>Each process's parent, by process id.</summary>
    public static IReadOnlyDictionary<int, int> ParentIds() =>
        WindowsProcesses.Snapshot().ToDictionary(p => p.Id, p => p.ParentId);

    /// <summary>One family's owner table; asked again while it grows between the size and the read.</summary>
    private static List<Listener> Table(int family, int rowSize, int portAt, int pidAt)
    {
        var size = 0;
        var error = GetExtendedTcpTable(0, ref size, false, family, OwnerPidListener, 0);
        while (error == InsufficientBuffer)
        {
            var table = Marshal.AllocHGlobal(size);
            try
            {
                error = GetExtendedTcpTable(table, ref size, false, family, OwnerPidListener, 0);
                if (error != Ok) continue;
                var listeners = new List<Listener>();
                var rows = Marshal.ReadInt32(table);
                for (var row = 0; row < rows; row++)
                {
                    var at = table + RowsAt + row * rowSize;
                    listeners.Add(new Listener(Port(Marshal.ReadInt32(at + portAt)), Marshal.ReadInt32(at + pidAt)));
                }
                return listeners;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
        return error == Ok ? [] : throw new Win32Exception(error);
    }

    /// <summary>The port sits in the low two bytes in network order.</summary>
    private static int Port(int raw) => (raw & 0xFF) << 8 | (raw >> 8) & 0xFF;

    public sealed record Listener(int Port, int Pid);

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, int reserved);
}
