using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Braneto.Pty.Windows;

/// <summary>
/// A pseudoconsole with one process in it. Dispose stops the process and drops the last
/// reference to the pseudoconsole, which is what makes its output pipe read EOF.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ConPty : IPty
{
    private readonly SafeWaitHandle _process;
    private IntPtr _pseudoConsole;
    private readonly Lock _pseudoConsoleLock = new();
    private readonly RegisteredWaitHandle _exitWait;
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ConPty(IntPtr pseudoConsole, Native.PROCESS_INFORMATION pi, FileStream input, FileStream output)
    {
        _pseudoConsole = pseudoConsole;
        _process = new SafeWaitHandle(pi.hProcess, ownsHandle: true);
        ProcessId = pi.dwProcessId;
        Input = input;
        Output = output;

        // The process object is signalled when it exits, whatever the reason.
        _exitWait = ThreadPool.RegisterWaitForSingleObject(
            new ProcessWaitHandle(_process), (_, _) => OnProcessExited(), null, -1, executeOnlyOnce: true);
    }

    public int ProcessId { get; }
    public Stream Input { get; }
    public Stream Output { get; }
    public Task<int> Exited => _exited.Task;

    public static ConPty Start(PtyOptions options)
    {
        _ = CtrlCRestored; // run the static constructor before any shell is started

        if (!Native.CreatePipe(out var inputRead, out var inputWrite, nint.Zero, 0) ||
            !Native.CreatePipe(out var outputRead, out var outputWrite, nint.Zero, 0))
            throw new Win32Exception();

        var hr = Native.CreatePseudoConsole(ToCoord(options.Columns, options.Rows), inputRead, outputWrite, 0, out var pseudoConsole);
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);

        try
        {
            var pi = StartProcess(options, pseudoConsole);

            // Only ever the thread handle: the process handle belongs to the process object.
            Native.CloseHandle(pi.hThread);

            return new ConPty(
                pseudoConsole,
                pi,
                new FileStream(inputWrite, FileAccess.Write, 1),
                new FileStream(outputRead, FileAccess.Read, 1));
        }
        catch
        {
            Native.ClosePseudoConsole(pseudoConsole);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            // The ends handed to the pseudoconsole: it keeps its own copies, so ours can go.
            inputRead.Dispose();
            outputWrite.Dispose();
        }
    }

    private static Native.PROCESS_INFORMATION StartProcess(PtyOptions options, IntPtr pseudoConsole)
    {
        // First call reports the size the attribute list needs; it always fails.
        var size = IntPtr.Zero;
        Native.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attributes = Marshal.AllocHGlobal(size);

        // Zero: without overrides the child inherits this process' environment.
        var environment = options.Environment is { Count: > 0 } overrides
            ? Marshal.StringToHGlobalUni(EnvironmentBlock.Build(overrides))
            : IntPtr.Zero;

        try
        {
            if (!Native.InitializeProcThreadAttributeList(attributes, 1, 0, ref size) ||
                !Native.UpdateProcThreadAttribute(attributes, 0, Native.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                    pseudoConsole, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();

            var startupInfo = new Native.STARTUPINFOEX { lpAttributeList = attributes };
            startupInfo.StartupInfo.cb = Marshal.SizeOf<Native.STARTUPINFOEX>();

            // The console comes from the pseudoconsole: this end has no handles of its own.
            startupInfo.StartupInfo.dwFlags = Native.STARTF_USESTDHANDLES;

            // CreateProcessW is allowed to write into the command line, so it has to be writable.
            var commandLine = (options.CommandLine + "\0").ToCharArray();

            if (!Native.CreateProcess(
                    null,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    bInheritHandles: false,
                    Native.EXTENDED_STARTUPINFO_PRESENT | Native.CREATE_UNICODE_ENVIRONMENT | Native.CREATE_DEFAULT_ERROR_MODE,
                    environment,
                    options.WorkingDirectory,
                    ref startupInfo,
                    out var pi))
                throw new Win32Exception();

            return pi;
        }
        finally
        {
            Native.DeleteProcThreadAttributeList(attributes);
            Marshal.FreeHGlobal(attributes);
            if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
        }
    }

    public void Resize(int columns, int rows)
    {
        int hr;
        lock (_pseudoConsoleLock)
        {
            var pseudoConsole = _pseudoConsole;
            if (pseudoConsole == IntPtr.Zero) return;

            hr = Native.ResizePseudoConsole(pseudoConsole, ToCoord(columns, rows));
        }
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);
    }

    public void Dispose()
    {
        _exitWait.Unregister(null);

        // Close our ends of the pipes first.
        Output.Dispose();
        Input.Dispose();

        // Closing the pseudoconsole is what ends the shell; then the process handle goes.
        ClosePseudoConsoleOnce();
        _process.Dispose();

        // Normally already done; otherwise a waiter is cancelled rather than left hanging.
        _exited.TrySetCanceled();
    }

    private void OnProcessExited()
    {
        int exitCode;
        try
        {
            exitCode = Native.GetExitCodeProcess(_process, out var code) ? code : HostEvent.UnknownExitCode;
        }
        catch (ObjectDisposedException)
        {
            return; // Dispose won the race.
        }

        // Closing the pseudoconsole here is what lets the output pipe reach EOF.
        ClosePseudoConsoleOnce();
        _exited.TrySetResult(exitCode);
    }

    private void ClosePseudoConsoleOnce()
    {
        lock (_pseudoConsoleLock)
        {
            var pseudoConsole = Interlocked.Exchange(ref _pseudoConsole, IntPtr.Zero);
            if (pseudoConsole != IntPtr.Zero) Native.ClosePseudoConsole(pseudoConsole);
        }
    }

    private static Native.COORD ToCoord(int columns, int rows) => new()
    {
        X = (short) Math.Clamp(columns, 1, short.MaxValue),
        Y = (short) Math.Clamp(rows, 1, short.MaxValue),
    };

    // Restores normal Ctrl+C processing for this process, which the shells it starts inherit.
    private static readonly bool CtrlCRestored = Native.SetConsoleCtrlHandler(IntPtr.Zero, add: false);

    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(SafeWaitHandle process) => SafeWaitHandle = process;
    }
}
