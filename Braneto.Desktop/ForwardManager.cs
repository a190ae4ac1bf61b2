using System.Collections.Concurrent;
using System.Diagnostics;

namespace Braneto.Desktop;

/// <summary>Starts and stops the ssh client that runs each port forward, reporting how each
/// one ended.</summary>
/// <remarks>A forward's session is an ssh client, and ssh holds the tunnel open only as
/// long as it lives — so the manager owns the processes.</remarks>
internal sealed class ForwardManager(Action<string, string, string?> changed) : IDisposable
{
    /// <summary>The OpenSSH client the forwards run through.</summary>
    private static readonly string Ssh = SshConnections.OpenSshProgram("ssh");

    private readonly ConcurrentDictionary<string, Process> _running = new();

    /// <summary>Whether the forward's ssh process is still alive.</summary>
    public bool IsRunning(string id) => _running.ContainsKey(id);

    /// <summary>Starts the forward's ssh, or does nothing when it's running.</summary>
    /// <param name="destinationArguments">The destination's words — user@host, or a
    /// ~/.ssh/config name</param>
    public void Start(PortForward forward, string destinationArguments,
        IReadOnlyDictionary<string, string>? environment)
    {
        if (_running.ContainsKey(forward.Id))
        {
            return;
        }
        Process process;
        try
        {
            process = StartSsh(
                SshConnections.ForwardArguments(forward, destinationArguments,
                    environment is null), environment);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // ssh couldn't start at all — said where the status does, and no process to watch
            changed(forward.Id, "failed", "ssh couldn't start: " + e.Message);
            return;
        }
        _running[forward.Id] = process;
        changed(forward.Id, "starting", null);
        Follow(forward.Id, process);
    }

    /// <summary>Starts ssh hidden, with its streams redirected and the given variables set.</summary>
    /// <param name="environment">Variables to set for ssh, or null for none</param>
    private static Process StartSsh(string arguments,
        IReadOnlyDictionary<string, string>? environment)
    {
        var startInfo = new ProcessStartInfo(Ssh, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }
        Process process = Process.Start(startInfo)!;
        // no input — a password prompt would wait forever with nothing to answer it
        process.StandardInput.Close();
        return process;
    }

    /// <summary>Watches the forward's ssh: keeps what it said last, reports it running once it
    /// has lived through the settle time, and reports how it ended.</summary>
    /// <remarks>What ssh said last on stderr is what a failed forward shows.</remarks>
    private void Follow(string id, Process process)
    {
        string? lastError = null;
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                lastError = e.Data.Trim();
            }
        };
        process.BeginErrorReadLine();
        process.EnableRaisingEvents = true;
        // when Stop already took the entry, the exit is the stop; otherwise ssh ended by itself
        process.Exited += (_, _) =>
        {
            bool ownStop = !_running.TryRemove(new KeyValuePair<string, Process>(id, process));
            if (!ownStop || !_running.ContainsKey(id))
            {
                changed(id, ownStop ? "stopped" : "failed", ownStop
                    ? null : lastError ?? $"ssh exited ({process.ExitCode})");
            }
            process.Dispose();
        };
        // still alive after the settle time: the forward is up
        Task.Delay(Settle).ContinueWith(_ =>
        {
            if (_running.TryGetValue(id, out var started) && started == process && !process.HasExited)
            {
                changed(id, "running", null);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>How long ssh must stay alive before its forward counts as running.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2.5);

    /// <summary>Stops the forward's ssh if it's running.</summary>
    public void Stop(string id)
    {
        if (_running.TryRemove(id, out var process))
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Kills every forward's ssh — the window closing.</summary>
    public void Dispose()
    {
        foreach (string id in _running.Keys.ToList())
        {
            Stop(id);
        }
    }
}
