/*
 * Keeps at most one tmux control-mode process per tab id in a concurrent map. Starting a tab first
 * stops whatever already runs under that id. A process that exits drops its own entry before
 * passing its exit code on. Launch failures of the caught kinds go to the failed callback instead
 * of being thrown.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Braneto.Desktop;

/// <summary>
/// The tmux control-mode sessions behind tmux tabs, one per tab id.
/// </summary>
sealed class TmuxClients {
    public const string DefaultCommand = "tmux -C new -A -s main";

    public const int FailedCode = -1;

    private readonly ConcurrentDictionary<string, TmuxClient> _clients = new();

    public void Start(string id, string command, Action<string> output, Action<int> exited, Action<string> failed) {
        Stop(id);
        try {
            _clients[id] = TmuxClient.Start(command, output, code => {
                _clients.TryRemove(id, out _);
                exited(code);
            });
        } catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException) {
            // Error code 2 means the program file wasn't found, so the message names the command's
            // first word, e.g. "tmux" for the default command.
            string detail = ex is Win32Exception { NativeErrorCode: 2 }
                ? command.Trim().Split(' ')[0] + " isn’t installed here (or isn’t on the PATH)."
                : ex.Message;
            failed(detail);
        }
    }

    /// <summary>Sends terminal input to the tab's client, if it is still running.</summary>
    public void Write(string id, string text) {
        if (_clients.TryGetValue(id, out TmuxClient? client)) client.Write(text);
    }

    public void Stop(string id) {
        if (_clients.TryRemove(id, out TmuxClient? client)) client.Dispose();
    }

    public void StopAll() {
        // Copies the keys first, so the loop walks a fixed list while Stop removes entries.
        foreach (string id in _clients.Keys.ToList()) Stop(id);
    }
}
