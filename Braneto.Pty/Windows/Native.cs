/*
 * Declares the Win32 calls used to create a pseudoconsole, start a process attached to it, and
 * read its exit code. The three pseudoconsole calls go through wrappers that call either a
 * conpty.dll shipped in a conpty folder beside the application or the kernel32 exports. The choice
 * is made once, when UsesBundledConpty is initialized, and the resolver registered at that time
 * binds the "conpty.dll" imports to the loaded handle. The struct layouts mirror the Win32
 * structures that CreateProcessW reads.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Braneto.Pty.Windows;

/// <summary>Pseudoconsole and process creation P/Invokes.</summary>
internal static class Native
{
    internal const string Platform = "windows";

    /// <summary>
    /// CreateProcessW flags: the extended flag says the startup struct carries an attribute list,
    /// and the Unicode flag says the environment block is UTF-16.
    /// </summary>
    internal const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    internal const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    internal const uint CREATE_DEFAULT_ERROR_MODE = 0x04000000;
    /// <summary>
    /// Tells CreateProcessW to take the hStd* fields as the child's standard handles.
    /// </summary>
    internal const int STARTF_USESTDHANDLES = 0x00000100;
    /// <summary>
    /// Attribute key for UpdateProcThreadAttribute. Its value is the pseudoconsole handle itself,
    /// passed with pointer size, not a pointer to the handle.
    /// </summary>
    internal static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    /// <summary>
    /// A path under the application's base directory, fixed when the class is initialized.
    /// </summary>
    private static readonly string BundledConpty = Path.Combine(AppContext.BaseDirectory, "conpty", "conpty.dll");

    /// <summary>
    /// Whether a conpty.dll in the conpty folder beside the application was found and loaded.
    /// If so, the pseudoconsole calls go to it instead of to kernel32.dll.
    /// </summary>
    public static bool UsesBundledConpty { get; } = LoadBundledConpty();

    private static bool LoadBundledConpty()
    {
        // A missing file or a failed load falls back to kernel32. The loaded handle is never
        // freed, so it stays valid for every later call.
        if (!File.Exists(BundledConpty) || !NativeLibrary.TryLoad(BundledConpty, out var handle)) return false;

        // Only one resolver can be set per assembly. This one answers only the "conpty.dll" name
        // and returns zero for every other name, which leaves those to default probing.
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) => name == "conpty.dll" ? handle : IntPtr.Zero);
        return true;
    }

    /// <summary>
    /// Each wrapper reads the same fixed flag, so a pseudoconsole created by one library is resized
    /// and closed by that same library.
    /// </summary>
    internal static int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out nint phPC)
        => UsesBundledConpty ? ConptyCreatePseudoConsole(size, hInput, hOutput, dwFlags, out phPC)
                             : InboxCreatePseudoConsole(size, hInput, hOutput, dwFlags, out phPC);

    internal static int ResizePseudoConsole(nint hPC, COORD size)
        => UsesBundledConpty ? ConptyResizePseudoConsole(hPC, size) : InboxResizePseudoConsole(hPC, size);

    internal static void ClosePseudoConsole(nint hPC)
    {
        if (UsesBundledConpty) ConptyClosePseudoConsole(hPC);
        else InboxClosePseudoConsole(hPC);
    }

    /// <summary>
    /// X is columns and Y is rows, both short. ConPty clamps its values to fit before it builds
    /// one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct COORD
    {
        public short X;
        public short Y;
    }

    /// <summary>
    /// Filled in by CreateProcessW. Both handles belong to the caller, who must close them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Default sequential layout. The nint fields keep pointer-sized alignment on both 32-bit and
    /// 64-bit. When an attribute list is used, cb holds the size of the whole STARTUPINFOEX.
    /// </summary>
    internal struct STARTUPINFO
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    /// <summary>
    /// The extended form places the attribute list pointer after the plain struct.
    /// </summary>
    internal struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    /// <summary>
    /// These imports are resolved only through the resolver above and are called only when
    /// UsesBundledConpty is true.
    /// </summary>
    [DllImport("conpty.dll", SetLastError = true)]
    private static extern int ConptyCreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out nint phPC);

    [DllImport("conpty.dll", SetLastError = true)]
    private static extern int ConptyResizePseudoConsole(nint hPC, COORD size);

    [DllImport("conpty.dll", SetLastError = true)]
    private static extern void ConptyClosePseudoConsole(nint hPC);

    /// <summary>
    /// The same signatures, bound to the kernel32 exports under their real names.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreatePseudoConsole", SetLastError = true)]
    private static extern int InboxCreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out nint phPC);

    [DllImport("kernel32.dll", EntryPoint = "ResizePseudoConsole", SetLastError = true)]
    private static extern int InboxResizePseudoConsole(nint hPC, COORD size);

    [DllImport("kernel32.dll", EntryPoint = "ClosePseudoConsole", SetLastError = true)]
    private static extern void InboxClosePseudoConsole(nint hPC);

    /// <summary>
    /// Null security attributes make both ends non-inheritable, and a size of zero asks for the
    /// default buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, nint lpPipeAttributes, int nSize);

    /// <summary>
    /// Called twice: first with a zero list to learn the size needed, which comes back in lpSize
    /// while the call returns false, then with the allocated buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool InitializeProcThreadAttributeList(nint lpAttributeList, int dwAttributeCount, int dwFlags, ref nint lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool UpdateProcThreadAttribute(
        nint lpAttributeList,
        uint dwFlags,
        nint attribute,
        nint lpValue,
        nint cbSize,
        nint lpPreviousValue,
        nint lpReturnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void DeleteProcThreadAttributeList(nint lpAttributeList);

    /// <summary>
    /// A zero handler with add false restores normal Ctrl+C handling for this process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetConsoleCtrlHandler(nint handler, bool add);

    /// <summary>
    /// The command line is a char array because CreateProcessW may write into it, and it must end
    /// in a NUL. The environment is a raw pointer so that zero means the child inherits this
    /// process' environment.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcess(
        string? lpApplicationName,
        char[] lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFOEX lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>
    /// Taking a SafeWaitHandle means a disposed handle throws ObjectDisposedException during
    /// marshalling instead of passing a closed value.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(SafeWaitHandle hProcess, out int lpExitCode);

    /// <summary>
    /// A raw close, for the thread handle that no SafeHandle wraps.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);
}
