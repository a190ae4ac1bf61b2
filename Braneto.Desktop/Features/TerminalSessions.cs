using System.Collections.Concurrent;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>Owns terminal sessions and their process-id records.</summary>
sealed class TerminalSessions : IDisposable
{
    /// <summary>Raised with each block of output a session prints.</summary>
    public event Action<string, string>? Output;
    public event Action<string, int, int>? Resized;
    public event Action<string>? Restarting, Closed;
    readonly ConcurrentDictionary<string, IShellSession> _sessions = new();
    readonly ConcurrentDictionary<string, int> _pids = new();
    readonly ConcurrentDictionary<string, SessionProfile> _profiles = new();

    /// <summary>Whether there are no sessions at all, local or hosted.</summary>
    public bool IsEmpty => _sessions.IsEmpty;

    /// <summary>Whether a session with the given id exists.</summary>
    public bool Has(string id) => _sessions.ContainsKey(id);

    /// <summary>Returns a session by id, or null.</summary>
    public IShellSession? Get(string id) => _sessions.TryGetValue(id, out var session) ? session : null;

    /// <summary>Returns the profile a session's tab runs.</summary>
    public SessionProfile? ProfileOf(string id) => _profiles.TryGetValue(id, out var profile) ? profile : null;

    /// <summary>Returns the process ids of all sessions.</summary>
    public IReadOnlyDictionary<string, int> Pids() => new Dictionary<string, int>(_pids);

    /// <summary>Returns the ids of all sessions hosted by the stoppable helper.</summary>
    public IReadOnlyList<string> Hosted()
    {
        var hosted = new List<string>();
        hosted.AddRange(_sessions.Where(s => s.Value is HostedSession).Select(s => s.Key));
        return hosted.AsReadOnly();
    }

    /// <summary>Retires a session before its tab restarts with a new profile.</summary>
    public void Starting(string id, SessionProfile profile)
    {
        // The process-id record is dropped before listeners hear of the restart and before the old
        // shell is disposed, so Pids never lists a shell that is being torn down.
        _pids.TryRemove(id, out _);
        Restarting?.Invoke(id);
        if (_sessions.TryRemove(id, out var old)) old.Dispose();
        _profiles[id] = profile;
    }

    /// <summary>Records a newly started session and its process id.</summary>
    public void Started(string id, IShellSession session, int pid)
    {
        _sessions[id] = session;
        // A pid of zero or less is not recorded, so such a session exists but is missing from
        // Pids.
        if (pid > 0) _pids[id] = pid;
    }

    /// <summary>Raises a session's output for output listeners.</summary>
    public void Print(string id, string data) => Output?.Invoke(id, data);

    /// <summary>Resizes a session and tells output listeners about it.</summary>
    public void Resize(string id, int columns, int rows)
    {
        Get(id)?.Resize(columns, rows);
        // Raised even when no session has this id.
        Resized?.Invoke(id, columns, rows);
    }

    /// <summary>Drops the process-id record of a shell that exited on its own.</summary>
    public void Exited(string id, int pid) => _pids.TryRemove(new(id, pid));

    /// <summary>Closes a session whose tab has gone.</summary>
    public void Close(string id)
    {
        _pids.TryRemove(id, out _);
        Closed?.Invoke(id);
        if (_sessions.TryRemove(id, out var session)) session.Dispose();
    }

    /// <summary>Forgets a session without disposing it; used when its shell is already gone.</summary>
    public void Forget(string id)
    {
        // Raises no Closed event and disposes nothing, unlike Close.
        _sessions.TryRemove(id, out _);
        _pids.TryRemove(id, out _);
    }

    /// <summary>Stops every local session; hosted ones are left to their helper.</summary>
    public void Dispose()
    {
        // Hosted sessions are left running but still dropped from the map.
        foreach (var session in _sessions.Values.Where(s => s is not HostedSession)) session.Dispose();
        _sessions.Clear();
    }
}
