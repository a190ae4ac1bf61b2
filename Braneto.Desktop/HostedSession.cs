using Braneto.Pty;

namespace Braneto.Desktop;

/// <summary>
/// A tab's shell that the host helper owns: what is typed, resized and closed goes to the host as
/// requests, and the host's events for this session come back through <see cref="HostClient"/>.
/// </summary>
internal sealed class HostedSession(HostClient client, string id, Action<string> onOutput, Action<int> onExit, Action<string> onFailed)
    : IShellSession
{
    private readonly ManualResetEventSlim _started = new();

    public int ProcessId { get; internal set; }

    /// <summary>Waits until the host says the shell started or couldn't.</summary>
    public void WaitStarted() => _started.Wait(HostClient.StartWait);

    internal void Started(int pid)
    {
        ProcessId = pid;
        _started.Set();
    }

    internal void Failed(string message)
    {
        _started.Set();
        client.Forget(id);
        onFailed(message);
    }

    internal void Output(string data) => onOutput(data);

    internal void Exit(int code)
    {
        client.Forget(id);
        onExit(code);
    }

    public void Write(string text) => client.Send(new HostRequest.Input(id, text));

    public void Resize(int columns, int rows) => client.Send(new HostRequest.Resize(id, columns, rows));

    public void Dispose()
    {
        client.Send(new HostRequest.Kill(id));
        client.Forget(id);
    }
}
