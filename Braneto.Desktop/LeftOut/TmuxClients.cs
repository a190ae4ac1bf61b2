using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Braneto.Desktop;

/// <summary>
/// Keyed tmux control-mode clients, one per terminal session — the
/// dictionary and its start-stop lifecycle, apart from the window that owns
/// the panes. The callbacks arrive on reader threads, so whoever owns this
/// marshals back to the UI.
/// </summary>
internal sealed class TmuxClients
{
    /// <summary>
    /// The command a saved session starts with when none is given — create
    /// or attach to the "main" session, one shared view across devices.
    /// </summary>
    public const string DefaultCommand = "tmux -C new -A -s main";

    /// <summary>The exit code reported when a client couldn't be started.</summary>
    public const int FailedCode = -1;

    private readonly ConcurrentDictionary<string, TmuxClient> _clients = new();

    /// <summary>
    /// Stops whatever the id had and spawns the command line to drive the
    /// given terminal — failed gets the reason when the command can't be
    /// started at all.
    /// </summary>
    public void Start(string id, string command,
        Action<string> output, Action<int> exited, Action<string> failed)
    {
        // Stopping first keeps a restart from leaving the old process running beside the new one.
        Stop(id);
        try
        {
            _clients[id] = TmuxClient.Start(command, output, code =>
            {
                // Drops the entry once tmux exits on its own, so a later Write to this id does
                // nothing.
                _clients.TryRemove(id, out _);
                exited(code);
            });
        }
        catch (Exception exception) when (
            exception is IOException or Win32Exception or InvalidOperationException)
        {
            // Native error 2 is file-not-found, which Process.Start reports when the executable
            // isn't there. The message names only the first space-separated word of the command.
            var message = exception is Win32Exception { NativeErrorCode: 2 }
                ? $"{command.Trim().Split(' ')[0]} isn’t installed here (or "
                    + "isn’t on the PATH)."
                : exception.Message;
            failed(message);
        }
    }

    /// <summary>Commands into the id's control-mode client, when it has one.</summary>
    public void Write(string id, string text)
    {
        if (_clients.TryGetValue(id, out var client))
        {
            client.Write(text);
        }
    }

    /// <summary>Ends the id's client, when it has one.</summary>
    public void Stop(string id)
    {
        if (_clients.TryRemove(id, out var client))
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Copies the keys first, so Stop removing entries doesn't change the set being walked.
    /// </summary>
    public void StopAll() =>
        _clients.Keys.ToList().ForEach(Stop);
}
