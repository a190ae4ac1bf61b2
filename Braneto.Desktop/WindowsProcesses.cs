using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Braneto.Desktop;

/// <summary>The process table from a toolhelp snapshot: each process's id, its parent's and its executable's file name.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsProcesses
{
    private const uint SnapProcess = 0x2;
    private const int MaxPath = 260;
    private const int NoMoreFiles = 18;
    private static readonly nint InvalidHandle = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Every process in one snapshot, in the order toolhelp lists them.</summary>
    public static List<ProcessEntry> Snapshot()
    {
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot == InvalidHandle)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        try
        {
            var result = new List<ProcessEntry>();
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                result.Add(new ProcessEntry((int)entry.ProcessId, (int)entry.ParentProcessId, entry.ExeFile));
            }
            var problem = Marshal.GetLastPInvokeError();
            if (problem != NoMoreFiles)
            {
                throw new Win32Exception(problem);
            }
            return result;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }
}
