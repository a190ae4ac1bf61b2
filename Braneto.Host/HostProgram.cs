using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;

namespace Braneto.Pty;

/// <summary>
/// <c>braneto-host</c>: keeps the shells a window starts through it running after the window has gone, and hands each back
/// to the next window that attaches it, with the output it printed meanwhile (<see cref="OutputRing"/>). One per user,
/// on <see cref="HostProtocol.PipeName"/>; it ends when a window asks it to shut down.
/// </summary>
internal static class HostProgram
{
    private const int ReadSize = 16 * 1024;
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);
    private static readonly ConcurrentDictionary<string, Hosted> Sessions = new();

    public static int Main()
    {
        if (AlreadyServed()) return 0;
        while (true)
        {
            var pipe = new NamedPipeServerStream(HostProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.WaitForConnection();
            new Thread(() => Serve(new Window(pipe))) { IsBackground = true, Name = "host-window" }.Start();
        }
    }

    // A second host started while one is running (two windows starting at once) leaves the pipe to the first.
    private static bool AlreadyServed()
    {
        using var pipe = new NamedPipeClientStream(".", HostProtocol.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try { pipe.Connect(100); return true; }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    private static void Serve(Window window)
    {
        try
        {
            while (HostProtocol.ReadRequest(window.Pipe) is { } request)
            {
                switch (request)
                {
                    case HostRequest.Hello:
                        window.Send(new HostEvent.Hello(HostProtocol.Version, Listed()));
                        break;
                    case HostRequest.Start start:
                        Start(window, start);
                        break;
                    case HostRequest.Attach attach:
                        if (Sessions.TryGetValue(attach.Id, out var kept)) kept.Attach(window);
                        break;
                    case HostRequest.Input input:
                        if (Sessions.TryGetValue(input.Id, out var typed)) typed.Write(input.Data);
                        break;
                    case HostRequest.Resize resize:
                        if (Sessions.TryGetValue(resize.Id, out var sized)) sized.Resize(resize.Cols, resize.Rows);
                        break;
                    case HostRequest.Kill kill:
                        if (Sessions.TryRemove(kill.Id, out var killed)) killed.Dispose();
                        break;
                    case HostRequest.Shutdown:
                        ShutDown();
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or System.Text.Json.JsonException) { }
        // The window has gone (the app quit): its shells run on, held by no one until a window attaches them.
        foreach (var session in Sessions.Values) session.Release(window);
        window.Pipe.Dispose();
    }

    // Every shell is hung up and given a moment to end, so none is left behind unwaited for, then the host ends.
    private static void ShutDown()
    {
        var ending = Sessions.Keys.Select(id => Sessions.TryRemove(id, out var session) ? session : null).OfType<Hosted>().ToList();
        foreach (var session in ending) session.Dispose();
        Task.WaitAll(ending.Select(s => s.Pty.Exited).ToArray(), ShutdownWait);
        Environment.Exit(0);
    }

    // What is running, for a window saying hello; a shell that ended while no window held it is listed once, then dropped.
    private static List<HostEvent.Session> Listed()
    {
        var listed = Sessions.Values.Select(s => new HostEvent.Session(s.Id, s.Pty.ProcessId, s.Exit is null, s.Exit)).ToList();
        foreach (var ended in listed.Where(s => !s.Alive)) Sessions.TryRemove(ended.Id, out _);
        return listed;
    }

    private static void Start(Window window, HostRequest.Start start)
    {
        if (Sessions.TryRemove(start.Id, out var old)) old.Dispose();
        try
        {
            var environment = start.Env?.ToDictionary(v => v.Key, v => (string?)v.Value);
            var pty = PseudoTerminal.Start(new PtyOptions(start.Cmd, start.Cols, start.Rows, start.Cwd, environment));
            var session = new Hosted(start.Id, pty, window);
            Sessions[start.Id] = session;
            window.Send(new HostEvent.Started(start.Id, pty.ProcessId));
            session.Run();
        }
        catch (Exception e) { window.Send(new HostEvent.Failed(start.Id, e.Message)); }
    }

    /// <summary>One window's connection; writes are one at a time, and one to a window that has gone is dropped.</summary>
    private sealed class Window(NamedPipeServerStream pipe)
    {
        private readonly Lock _gate = new();

        public NamedPipeServerStream Pipe => pipe;

        public void Send(HostEvent message)
        {
            try { lock (_gate) HostProtocol.Write(pipe, message); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>A shell the host owns: its output goes to the ring and to the window holding it, if one does.</summary>
    private sealed class Hosted(string id, IPty pty, Window window) : IDisposable
    {
        private readonly OutputRing _ring = new();
        private Window? _window = window;
        private volatile bool _disposed;

        public string Id => id;
        public IPty Pty => pty;
        public int? Exit { get; private set; }

        public void Run() => new Thread(ReadLoop) { IsBackground = true, Name = "host-pty-" + id }.Start();

        /// <summary>A window takes the shell over: what it printed so far, then what it prints next.</summary>
        public void Attach(Window next)
        {
            lock (_ring)
            {
                _window = next;
                next.Send(new HostEvent.Replay(id, _ring.Text()));
            }
        }

        public void Release(Window gone)
        {
            lock (_ring) if (_window == gone) _window = null;
        }

        public void Write(string text)
        {
            try { pty.Input.Write(Encoding.UTF8.GetBytes(text)); pty.Input.Flush(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }

        public void Resize(int columns, int rows)
        {
            try { if (!_disposed) pty.Resize(columns, rows); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _disposed = true;
            pty.Dispose();
        }

        private void ReadLoop()
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[ReadSize];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            try
            {
                int count;
                while ((count = pty.Output.Read(bytes, 0, bytes.Length)) > 0)
                {
                    var text = new string(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0));
                    if (text.Length == 0) continue;
                    lock (_ring)
                    {
                        _ring.Add(text);
                        _window?.Send(new HostEvent.Output(id, text));
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            if (_disposed) return;
            var code = pty.Exited.GetAwaiter().GetResult();
            lock (_ring)
            {
                Exit = code;
                // A window that hears of the end is done with the shell; otherwise the next hello reports it.
                if (_window is not { } held) return;
                held.Send(new HostEvent.Exited(id, code));
                Sessions.TryRemove(new(id, this));
            }
        }
    }
}
