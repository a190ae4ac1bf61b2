using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
namespace Braneto.Desktop;

/// <summary>The process table from sysctl <c>{CTL_KERN, KERN_PROC, KERN_PROC_ALL}</c>: fixed-size
/// kinfo_proc entries of 648 bytes, read at fixed byte offsets for the pid, the parent pid and
/// the command name — no process has to be spawned to walk it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacProcesses
{
    private const int CTL_KERN = 1;
    private const int KERN_PROC = 14;
    private const int KERN_PROC_ALL = 0;
    private const int ENOMEM = 12;
    private const int EntrySize = 648;
    private const int PidOffset = 40;
    private const int CommOffset = 243;
    private const int CommLength = 17;
    private const int ParentOffset = 560;
    private const int SlackEntries = 64;
    private const int Attempts = 3;

    /// <param name="oldValue">NULL with a length of 0 asks how many bytes the table takes.</param>
    [DllImport("libc", SetLastError = true)]
    private static extern int sysctl(int[] name, uint length, byte[]? oldValue, ref nuint oldLength, nint newValue, nuint newLength);

    /// <summary>The whole process table. The size and fill calls can race a fresh fork (ENOMEM on
    /// the second call), so there is slack in the buffer and a few attempts.</summary>
    public static List<ProcessEntry> Snapshot()
    {
        int[] name = [CTL_KERN, KERN_PROC, KERN_PROC_ALL];
        for (int attempt = 0; ; attempt++)
        {
            nuint length = 0;
            // The first call passes no buffer and only reports the size the table needs.
            if (sysctl(name, (uint)name.Length, null, ref length, 0, 0) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            // 64 × 648 = 41,472 extra bytes hold processes forked between the two calls.
            length += SlackEntries * (nuint)EntrySize;
            byte[] table = new byte[length];
            // On success the length is rewritten to the bytes actually filled, and only those are
            // parsed.
            if (sysctl(name, (uint)name.Length, table, ref length, 0, 0) == 0)
            {
                return Parse(table.AsSpan(0, (int)length));
            }
            int problem = Marshal.GetLastPInvokeError();
            // Only ENOMEM is retried, up to three calls in total; any other error throws at once.
            if (problem != ENOMEM || attempt + 1 >= Attempts)
            {
                throw new Win32Exception(problem);
            }
        }
    }

    /// <returns>Entries in table order, comm text up to a NUL or the field's own end.</returns>
    internal static List<ProcessEntry> Parse(ReadOnlySpan<byte> entries)
    {
        List<ProcessEntry> result = new(entries.Length / EntrySize);
        // A trailing piece shorter than one entry is ignored.
        for (int start = 0; start + EntrySize <= entries.Length; start += EntrySize)
        {
            ReadOnlySpan<byte> entry = entries.Slice(start, EntrySize);
            ReadOnlySpan<byte> comm = entry.Slice(CommOffset, CommLength);
            // With no NUL among the 17 bytes, the whole field is the name.
            int end = comm.IndexOf((byte)0);
            result.Add(new ProcessEntry(
                BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(PidOffset)),
                BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(ParentOffset)),
                Encoding.UTF8.GetString(end < 0 ? comm : comm.Slice(0, end))));
        }
        return result;
    }
}
