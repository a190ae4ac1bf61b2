/*
 * Tracks which of our terminals has Claude waiting at a prompt by polling every two seconds. Each
 * tick takes the terminals' root process ids from the supplied function and finds the terminals
 * with a Claude process anywhere below them. It drops the terminals that hooks already cover, runs
 * `claude agents --json`, and ties each listed agent to a terminal by its pid. The changed
 * callback fires only when a terminal's session or state differs from what was last reported.
 * Terminals that stop matching are reported as exited. `_hooked` is shared with callers of
 * `Hooked` and guarded by `_lock`; `_reported` is touched only inside a tick, and `_ticking` keeps
 * ticks from overlapping.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// Matches Claude's registry to our terminals so the sidebar can say which one is waiting at
/// a prompt. Hooks are preferred because they know the change; this watches for the sessions
/// they do not report: ones already running when Braneto starts, and ones started elsewhere.
/// Matching is by process ancestry.
/// </summary>
internal sealed class ClaudeAgentsPoller : IDisposable
{
    private static class Fields
    {
        public const string Pid = "pid";
        public const string SessionId = "sessionId";
        public const string Status = "status";
        public const string WaitingFor = "waitingFor";
    }

    private static class Statuses
    {
        public const string Busy = "busy";
        public const string Waiting = "waiting";
        public const string Idle = "idle";
    }

    private const string ClaudeExe = "claude";

    private static readonly string[] ListArguments = ["agents", "--json"];
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly string NativeInstall = Path.Combine(".local", "bin");
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Terminal to the session id its hooks reported. A terminal listed here is left out of
    /// polling, and each tick drops entries whose terminal no longer has Claude below it.
    /// </summary>
    private readonly Dictionary<string, string> _hooked = [];
    private readonly Func<IReadOnlyDictionary<string, int>> _roots;
    private readonly Action<string, string, string?, string?> _changed;
    private readonly IProcessRunner _runner;
    /// <summary>
    /// Last session and state sent per terminal, so that a status that stays the same across polls
    /// does not call `_changed` again.
    /// </summary>
    private readonly Dictionary<string, (string Session, string State)> _reported = [];
    private readonly Lock _lock = new();
    private readonly string _claude;
    private readonly Timer _timer;
    private int _ticking;

    public ClaudeAgentsPoller(
        IProcessRunner runner,
        Func<IReadOnlyDictionary<string, int>> roots,
        Action<string, string, string?, string?> changed,
        string claude)
    {
        _runner = runner;
        _roots = roots;
        _changed = changed;
        _claude = claude;
        // The first tick comes one interval after construction. Timer callbacks can overlap
        // because the list call may take up to five seconds against a two-second interval, which
        // is why `Tick` guards itself with `_ticking`.
        _timer = new Timer(_ => Tick(), null, Interval, Interval);
    }

    /// <summary>
    /// Where Claude is, keeping Braneto's copy of it out of the way: we put that one on PATH so
    /// that it can be launched, which means we must never hand it to ourselves to run.
    /// </summary>
    public static string? FindClaude()
    {
        // PATH directories are tried in order, and the first existing file wins. Candidates under
        // the agent directory are skipped, and `~/.local/bin` is tried only when no PATH entry
        // matched.
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(dir => Path.Combine(dir, AppPaths.Exe(ClaudeExe)))
            .Where(path => !path.StartsWith(AgentHooks.AgentDirectory, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(File.Exists);
        var home = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), NativeInstall,
            AppPaths.Exe(ClaudeExe));
        return found ?? (File.Exists(home) ? home : null);
    }

    public void Hooked(string terminal, string session, bool ended)
    {
        using var _ = _lock.EnterScope();
        if (ended) _hooked.Remove(terminal);
        else _hooked[terminal] = session ?? "";
    }

    private bool IsHooked(string terminal)
    {
        using var _ = _lock.EnterScope();
        return _hooked.ContainsKey(terminal);
    }

    public void Dispose() => _timer.Dispose();

    private void Tick()
    {
        // `Exchange` returns the previous value, so a tick that finds 1 there returns at once and
        // is skipped rather than queued.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var roots = _roots();
            var withClaude = TerminalsWithClaude(roots);
            var hookedSessions = LeaveOutHooked(withClaude);
            // `withClaude` no longer holds hooked terminals here, so Claude is not run at all when
            // every such terminal is hooked.
            var agents = withClaude.Count > 0 ? ListAgents() : [];
            // An agent whose session a hook already reports is dropped even if its pid sits under
            // a terminal that is not hooked.
            var seen = Report(Match(withClaude, agents.Where(a => !hookedSessions.Contains(a.SessionId))));
            ReportGone(seen, roots);
        }
        catch (Exception error) when (
            error is System.ComponentModel.Win32Exception
                  or InvalidOperationException or IOException or JsonException)
        {
        }
        finally
        {
            // The flag is cleared in `finally`, so a caught or uncaught failure never leaves
            // polling stopped for good.
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>Which terminals have Claude running anywhere underneath.</summary>
    private static Dictionary<string, HashSet<int>> TerminalsWithClaude(
        IReadOnlyDictionary<string, int> roots)
    {
        // The process snapshot is taken only when there are terminals to check.
        var snapshot = roots.Count > 0 ? BusyWatcher.Snapshot() : [];
        var claude = AppPaths.Exe(ClaudeExe);
        // A terminal is kept when any descendant's executable name matches case-insensitively. Its
        // value is the full set of descendant pids, which `Match` searches later.
        return roots.Select(r => (Terminal: r.Key, Descendants: Descendants(snapshot, r.Value)))
            .Where(t => t.Descendants.Any(p => p.Exe.Equals(claude, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(t => t.Terminal, t => t.Descendants.Select(p => p.Id).ToHashSet());
    }

    private HashSet<string> LeaveOutHooked(Dictionary<string, HashSet<int>> withClaude)
    {
        using var _ = _lock.EnterScope();
        // A hooked terminal with no Claude below it any more stops counting as hooked, so it is
        // polled again if Claude starts there later.
        foreach (var terminal in _hooked.Keys.Where(t => !withClaude.ContainsKey(t)).ToList())
            _hooked.Remove(terminal);
        // This removes entries from the caller's dictionary, which `Tick` relies on when it
        // decides whether to list agents.
        foreach (var terminal in _hooked.Keys) withClaude.Remove(terminal);
        return _hooked.Values.ToHashSet();
    }

    /// <summary>Reports each matched terminal whose state changed, and returns the terminals seen.</summary>
    private HashSet<string> Report(IEnumerable<(string Terminal, ClaudeAgent Agent)> matched)
    {
        var seen = new HashSet<string>();
        foreach (var (terminal, agent) in matched)
        {
            seen.Add(terminal);
            // On a miss, `before` stays default, with both session and state null, so it never
            // equals a real session.
            _reported.TryGetValue(terminal, out var before);
            // The earlier state counts only for the same session. For example, idle after busy in
            // session A gives Done, but idle from a new session B gives Idle.
            var state = NextState(
                before.Session == agent.SessionId ? before.State : null, agent.Status);
            // An unknown status gives null and is ignored. An unchanged session and state are not
            // reported again.
            if (state is null || (before.Session == agent.SessionId && before.State == state))
                continue;
            _reported[terminal] = (agent.SessionId, state);
            _changed(terminal, state, agent.WaitingFor, agent.SessionId);
        }
        return seen;
    }

    private void ReportGone(HashSet<string> seen, IReadOnlyDictionary<string, int> roots)
    {
        // `ToList` copies the pairs first because entries are removed from `_reported` while
        // iterating.
        foreach (var (terminal, (session, _)) in _reported.Where(r => !seen.Contains(r.Key)).ToList())
        {
            _reported.Remove(terminal);
            // Exited is sent only for terminals that are still open and not hooked. Closed or
            // hooked terminals are forgotten without a report.
            if (roots.ContainsKey(terminal) && !IsHooked(terminal))
                _changed(terminal, AgentStates.Exited, null, session);
        }
    }

    /// <summary>
    /// What the state should change to for a status the registry reports, or null when
    /// there is nothing to say about it.
    /// </summary>
    public static string? NextState(string? before, string status) => status switch
    {
        Statuses.Busy => AgentStates.Working,
        Statuses.Waiting => AgentStates.NeedsInput,
        Statuses.Idle when before is AgentStates.Working or AgentStates.NeedsInput or AgentStates.Done => AgentStates.Done,
        Statuses.Idle => AgentStates.Idle,
        _ => null,
    };

    /// <summary>
    /// Each agent gives at most one pair, the first terminal in enumeration order whose descendant
    /// set contains its pid. Agents under no terminal are dropped.
    /// </summary>
    public static IEnumerable<(string Terminal, ClaudeAgent Agent)> Match(
        IReadOnlyDictionary<string, HashSet<int>> terminals, IEnumerable<ClaudeAgent> agents)
    {
        foreach (var agent in agents)
            foreach (var (terminal, descendants) in terminals)
                if (descendants.Contains(agent.Pid))
                {
                    yield return (terminal, agent);
                    break;
                }
    }

    /// <summary>Pure traversal, so it is tested against a fake tree rather than real processes.</summary>
    public static List<ProcessEntry> Descendants(IReadOnlyList<ProcessEntry> all, int rootPid)
    {
        // A lookup returns an empty sequence for a pid with no children, so leaves need no special
        // case.
        var byParent = all.ToLookup(p => p.ParentId);
        var found = new List<ProcessEntry>();
        // The root is seeded as visited, so it is never returned. A repeated pid or a loop back to
        // the root cannot cycle forever.
        var visited = new HashSet<int> { rootPid };
        var stack = new Stack<ProcessEntry>(byParent[rootPid]);
        while (stack.Count > 0)
        {
            var process = stack.Pop();
            // A process reachable twice is added only once.
            if (!visited.Add(process.Id)) continue;
            found.Add(process);
            foreach (var child in byParent[process.Id])
                stack.Push(child);
        }
        return found;
    }

    public static List<ClaudeAgent> ParseAgents(string json)
    {
        using var document = JsonDocument.Parse(json);
        var agents = new List<ClaudeAgent>();
        // Any root other than an array yields an empty list rather than an error.
        if (document.RootElement.ValueKind != JsonValueKind.Array) return agents;

        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Entries without an integer pid, a string session id, and a string status are
            // skipped. `waitingFor` is optional and may stay null.
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty(Fields.Pid, out var pid) ||
                !pid.TryGetInt32(out var id))
                continue;
            var session = Text(item, Fields.SessionId);
            var status = Text(item, Fields.Status);
            if (session is null || status is null) continue;
            agents.Add(new ClaudeAgent(id, session, status, Text(item, Fields.WaitingFor)));
        }
        return agents;
    }

    /// <summary>
    /// Returns null both when the property is missing and when it is not a string.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private List<ClaudeAgent> ListAgents()
    {
        try
        {
            var result = _runner.Run(new ProcessRequest(_claude, ListArguments) { Timeout = ListTimeout });
            // A failed run gives no agents. Malformed output throws `JsonException`, which `Tick`
            // catches.
            return result.Succeeded ? ParseAgents(result.Text) : [];
        }
        catch (IOException)
        {
            return [];
        }
    }
}
