/*
 * Declares the libc calls and constants used to open a pseudoterminal and start a process on it
 * with posix_spawnp, on Linux and macOS. Values that differ between the two are picked from the
 * Mac flag when the class is initialized, while the rest are shared constants. SetWindowSize hides
 * a calling difference in the variadic ioctl. Strings builds the pointer arrays for argv and envp,
 * and the caller must release them with FreeStrings.
 */
using System.Runtime.InteropServices;

namespace Braneto.Pty.Unix;

/// <summary>libc P/Invokes for pseudoterminals and posix_spawn.</summary>
internal static class Native
{
    /// <summary>
    /// Every import below names this same library on both platforms.
    /// </summary>
    private const string Libc = "libc";

    /// <summary>
    /// Read once, when the class is initialized. Every platform-dependent value below, and the
    /// ioctl form SetWindowSize picks, follows from it.
    /// </summary>
    private static readonly bool Mac = OperatingSystem.IsMacOS();

    // The two platforms disagree about all three of these.
    public static readonly int O_NOCTTY = Mac ? 0x00020000 : 0x100;
    public static readonly int O_CLOEXEC = Mac ? 0x01000000 : 0x80000;
    /// <summary>
    /// The value stays a uint until it is widened to ulong, so it is zero-extended and the Mac
    /// request's high bit does not spread into the upper 32 bits.
    /// </summary>
    public static readonly ulong TIOCSWINSZ = unchecked((uint) (Mac ? 0x8008_7467 : 0x5414));

    public const int O_RDWR = 0x2;

    public const int StandardInput = 0;
    public const int StandardOutput = 1;
    public const int StandardError = 2;

    /// <summary>
    /// Interrupted system call, with the same number on both platforms.
    /// </summary>
    public const int EINTR = 4;

    // A different bit on each platform.
    public static readonly int POSIX_SPAWN_SETSID = Mac ? 0x0400 : 0x0080;
    /// <summary>
    /// Unlike the session flag above, these two flags are shared.
    /// </summary>
    public const int POSIX_SPAWN_SETSIGDEF = 0x04;
    public const int POSIX_SPAWN_SETSIGMASK = 0x08;

    // These signal NUMBERS differ per platform; the SIG* names are what mean the same thing.
    public static readonly int SIGUSR1 = Mac ? 30 : 10;
    public static readonly int SIGUSR2 = Mac ? 31 : 12;
    public static readonly int SIGCHLD = Mac ? 20 : 17;
    public static readonly int SIGTSTP = Mac ? 18 : 20;

    /// <summary>
    /// Shared values, used as they stand on both platforms.
    /// </summary>
    public const int SIGHUP = 1;
    public const int SIGINT = 2;
    public const int SIGQUIT = 3;
    public const int SIGPIPE = 13;
    public const int SIGTERM = 15;
    public const int SIGTTIN = 21;
    public const int SIGTTOU = 22;
    public const int SIGWINCH = 28;

    /// <summary>
    /// Field order matters: rows come before columns, matching the C struct winsize that the ioctl
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinSize
    {
        public ushort Rows;
        public ushort Columns;
        public ushort XPixels;
        public ushort YPixels;
    }

    [DllImport(Libc, SetLastError = true)]
    public static extern int posix_openpt(int flags);

    [DllImport(Libc, SetLastError = true)]
    public static extern int grantpt(int fd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int unlockpt(int fd);

    /// <summary>
    /// Writes the path of the terminal's other end into buffer as a NUL-terminated byte string, and
    /// returns zero on success.
    /// </summary>
    [DllImport(Libc, SetLastError = true)]
    public static extern int ptsname_r(int fd, byte[] buffer, nuint length);

    [DllImport(Libc, SetLastError = true)]
    private static extern int ioctl(int fd, ulong request, ref WinSize size);

    // On Apple's arm64 a variadic argument is passed on the stack, and P/Invoke cannot know
    // that. Six dummy values fill the remaining registers so the size lands where it is expected.
    [DllImport(Libc, EntryPoint = "ioctl", SetLastError = true)]
    private static extern int ioctl_stacked(
        int fd, ulong request, long r2, long r3, long r4, long r5, long r6, long r7, ref WinSize size);

    /// <summary>
    /// The stacked form is used only for macOS on arm64, and the plain three-argument import
    /// everywhere else. Either form returns the ioctl result, which is -1 with errno set on
    /// failure.
    /// </summary>
    public static int SetWindowSize(int fd, ref WinSize size) =>
        Mac && RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? ioctl_stacked(fd, TIOCSWINSZ, 0, 0, 0, 0, 0, 0, ref size)
            : ioctl(fd, TIOCSWINSZ, ref size);

    [DllImport(Libc, SetLastError = true)]
    public static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport(Libc, SetLastError = true)]
    public static extern int dup(int fd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int close(int fd);

    [DllImport(Libc, SetLastError = true)]
    public static extern int kill(int pid, int signal);

    [DllImport(Libc, SetLastError = true)]
    public static extern int waitpid(int pid, out int status, int options);

    /// <summary>
    /// The set, attr and actions arguments are raw pointers to memory that the caller allocates and
    /// sizes.
    /// </summary>
    [DllImport(Libc)]
    public static extern int sigemptyset(nint set);

    [DllImport(Libc)]
    public static extern int sigaddset(nint set, int signal);

    /// <summary>
    /// The posix_spawn functions return an error number directly rather than setting errno.
    /// </summary>
    [DllImport(Libc)]
    public static extern int posix_spawn_file_actions_init(nint actions);

    [DllImport(Libc)]
    public static extern int posix_spawn_file_actions_destroy(nint actions);

    [DllImport(Libc)]
    public static extern int posix_spawn_file_actions_addopen(
        nint actions, int fd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);

    [DllImport(Libc)]
    public static extern int posix_spawn_file_actions_adddup2(nint actions, int fd, int newFd);

    /// <summary>
    /// The _np suffix marks a non-standard extension. It adds a directory change to the child's
    /// setup, run in order with the other file actions.
    /// </summary>
    [DllImport(Libc)]
    public static extern int posix_spawn_file_actions_addchdir_np(nint actions, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Libc)]
    public static extern int posix_spawnattr_init(nint attr);

    [DllImport(Libc)]
    public static extern int posix_spawnattr_destroy(nint attr);

    /// <summary>
    /// Flags are a short, as in the C signature. The SETSID, SETSIGDEF and SETSIGMASK bits are
    /// combined into this one value.
    /// </summary>
    [DllImport(Libc)]
    public static extern int posix_spawnattr_setflags(nint attr, short flags);

    [DllImport(Libc)]
    public static extern int posix_spawnattr_setsigmask(nint attr, nint set);

    [DllImport(Libc)]
    public static extern int posix_spawnattr_setsigdefault(nint attr, nint set);

    /// <summary>
    /// The p form searches PATH for file when file has no slash in it. argv and envp must be arrays
    /// from Strings that end in a zero pointer. The result is zero or an error number.
    /// </summary>
    [DllImport(Libc)]
    public static extern int posix_spawnp(
        out int pid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string file,
        nint actions,
        nint attr,
        nint[] argv,
        nint[] envp);

    /// <summary>
    /// Allocates the NULL-terminated argv/envp array that posix_spawn wants.
    /// The caller owns whatever strings were allocated, via FreeStrings.
    /// </summary>
    public static nint[] Strings(IReadOnlyList<string?> values)
    {
        // One extra slot for the terminating zero pointer.
        var pointers = new List<nint>(values.Count + 1);
        // Each string is copied to CoTaskMem memory as UTF-8. A null value gives a zero pointer,
        // which the callee reads as the end of the array.
        pointers.AddRange(values.Select(static value => Marshal.StringToCoTaskMemUTF8(value)));
        pointers.Add(0);
        return pointers.ToArray();
    }

    public static void FreeStrings(nint[] strings)
    {
        // FreeCoTaskMem ignores zero, so the terminator and any null entries need no special case.
        foreach (var pointer in strings) Marshal.FreeCoTaskMem(pointer);
    }
}
