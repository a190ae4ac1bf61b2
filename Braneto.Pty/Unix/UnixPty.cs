using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Braneto.Pty.Unix;

/// <summary>
/// A pseudoterminal from posix_openpt with one process spawned on its other end, in a session of
/// its own so that the terminal becomes its controlling terminal. Dispose hangs the process up.
/// </summary>
public sealed class UnixPty : IPty
{
    // Room for posix_spawnattr_t, posix_spawn_file_actions_t and sigset_t on both platforms.
    private const int OpaqueSize = 1024;
    private const int PathSize = 1024;
    private const int ExitedBySignal = 128;

    private readonly SafeFileHandle _master;
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private UnixPty(SafeFileHandle master, int pid)
    {
        _master = master;
        ProcessId = pid;
        Input = new FileStream(master, FileAccess.Write, 1);
        Output = new FileStream(master, FileAccess.Read, 1);
        new Thread(WaitForExit) { IsBackground = true, Name = $"pty-wait-{pid}" }.Start();
    }

    public int ProcessId { get; }
    public Stream Input { get; }
    public Stream Output { get; }
    public Task<int> Exited => _exited.Task;

    public static UnixPty Start(PtyOptions options)
    {
        var words = CommandLine.Split(options.CommandLine);
        if (words.Count == 0) throw new ArgumentException("Nothing to start.", nameof(options));

        var master = Native.posix_openpt(Native.O_RDWR | Native.O_NOCTTY | Native.O_CLOEXEC);
        if (master < 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        var handle = new SafeFileHandle(master, ownsHandle: true);
        try
        {
            if (Native.grantpt(master) != 0 || Native.unlockpt(master) != 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            var name = new byte[PathSize];
            var error = Native.ptsname_r(master, name, (nuint) name.Length);
            if (error != 0) throw new Win32Exception(error);
            var slave = Encoding.UTF8.GetString(name, 0, Array.IndexOf(name, (byte) 0));

            var size = new Native.WinSize { Columns = (ushort) Math.Max(1, options.Columns), Rows = (ushort) Math.Max(1, options.Rows) };
            Native.SetWindowSize(master, ref size);

            var environment = ShellEnvironment.Merge(options.Environment, StringComparer.Ordinal,
                variables => variables["TERM"] = "xterm-256color");
            var pid = Spawn(words, slave, options.WorkingDirectory, environment.Select(v => (string?) $"{v.Key}={v.Value}").ToList());
            return new UnixPty(handle, pid);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static int Spawn(List<string> words, string slave, string? folder, IReadOnlyList<string?> environment)
    {
        var actions = Marshal.AllocHGlobal(OpaqueSize);
        var attributes = Marshal.AllocHGlobal(OpaqueSize);
        var signals = Marshal.AllocHGlobal(OpaqueSize);
        var argv = Native.Strings(words);
        var envp = Native.Strings(environment);
        try
        {
            Native.posix_spawn_file_actions_init(actions);
            Native.posix_spawnattr_init(attributes);

            // The child opens the terminal after setsid, which makes it the session's controlling terminal.
            Native.posix_spawn_file_actions_addopen(actions, Native.StandardInput, slave, Native.O_RDWR, 0);
            Native.posix_spawn_file_actions_adddup2(actions, Native.StandardInput, Native.StandardOutput);
            Native.posix_spawn_file_actions_adddup2(actions, Native.StandardInput, Native.StandardError);
            if (!string.IsNullOrEmpty(folder)) Native.posix_spawn_file_actions_addchdir_np(actions, folder);

            // No signal blocked, and every one the runtime ignores or handles back to its default.
            Native.sigemptyset(signals);
            Native.posix_spawnattr_setsigmask(attributes, signals);
            foreach (var signal in new[] { Native.SIGHUP, Native.SIGINT, Native.SIGQUIT, Native.SIGPIPE, Native.SIGTERM,
                         Native.SIGCHLD, Native.SIGTSTP, Native.SIGTTIN, Native.SIGTTOU, Native.SIGWINCH, Native.SIGUSR1, Native.SIGUSR2 })
                Native.sigaddset(signals, signal);
            Native.posix_spawnattr_setsigdefault(attributes, signals);
            Native.posix_spawnattr_setflags(attributes,
                (short) (Native.POSIX_SPAWN_SETSID | Native.POSIX_SPAWN_SETSIGDEF | Native.POSIX_SPAWN_SETSIGMASK));

            var error = Native.posix_spawnp(out var pid, words[0], actions, attributes, argv, envp);
            if (error != 0) throw new Win32Exception(error, $"Couldn't start {words[0]}.");
            return pid;
        }
        finally
        {
            Native.posix_spawn_file_actions_destroy(actions);
            Native.posix_spawnattr_destroy(attributes);
            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(attributes);
            Marshal.FreeHGlobal(signals);
            Native.FreeStrings(argv);
            Native.FreeStrings(envp);
        }
    }

    public void Resize(int columns, int rows)
    {
        if (_master.IsClosed) return;
        var size = new Native.WinSize { Columns = (ushort) Math.Clamp(columns, 1, ushort.MaxValue), Rows = (ushort) Math.Clamp(rows, 1, ushort.MaxValue) };
        if (Native.SetWindowSize((int) _master.DangerousGetHandle(), ref size) != 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    public void Dispose()
    {
        if (!_exited.Task.IsCompleted) Native.kill(ProcessId, Native.SIGHUP);
        Input.Dispose();
        Output.Dispose();
        _master.Dispose();
    }

    private void WaitForExit()
    {
        int status;
        while (Native.waitpid(ProcessId, out status, 0) < 0)
        {
            if (Marshal.GetLastPInvokeError() == Native.EINTR) continue;
            _exited.TrySetResult(HostEvent.UnknownExitCode);
            return;
        }
        var signal = status & 0x7f;
        _exited.TrySetResult(signal == 0 ? (status >> 8) & 0xff : ExitedBySignal + signal);
    }
}
