using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The coding agents in the panes: owns the pipe their hooks and the <c>braneto</c> program talk
/// to, gives each terminal what those need to find it, and tells the page what the agents are
/// doing, from their hooks, Claude's own registry and Claude's transcripts.
/// </summary>
internal sealed class AgentMonitor(
    PageChannel page, ISettingsStore settings, TerminalSessions terminals, BackgroundHost host,
    PageApi api, IProcessRunner runner) : IStartable, IDisposable
{
    private AgentHooks? _hooks;
    private ClaudeAgentsPoller? _poller;
    private UsageTracker? _usage;

    /// <summary>Raised with each edit an agent's hook sends; while nothing listens, no hook is
    /// asked for one.</summary>
    public event Action<EditContent>? Edited;

    /// <summary>Raised with each local hook's event before it is answered, so a file can be read
    /// before the tool that changes it runs.</summary>
    public event Action<AgentEvent>? Hooked;

    /// <summary>The plan limits Claude's status line reported last, for a page that asks again.</summary>
    public PlanLimits? Limits { get; private set; }

    public void Start()
    {
        Storage.Try(() =>
        {
            ClaudeHookSettings.Write(AgentHooks.ClaudeSettingsPath, AgentHooks.HookExe,
                settings.Current.Agents.ClaudeLimits,
                Path.Combine(ClaudeCodeFiles.ConfigDirectory(), ClaudeCodeFiles.Settings));
            ClaudeMcpConfig.Write(AgentHooks.ClaudeMcpPath);
        });
        _hooks = new AgentHooks(Received, host.PipeName, api.HandleAsync, edit => Edited?.Invoke(edit));
        _usage = new UsageTracker((pane, usage) => page.Post(new ToPage.UsageReport(pane, usage)));
        terminals.Closed += _usage.Forget;
        if (ClaudeAgentsPoller.FindClaude() is { } claude)
        {
            _poller = new ClaudeAgentsPoller(runner, terminals.Pids,
                (pane, state, waitingFor, session) => page.Post(new ToPage.PolledAgent(pane, state, waitingFor!, session!)),
                claude);
        }
    }

    /// <summary>The environment a terminal starts with: its pane, the pipe, Claude's settings and
    /// the hook program added to <paramref name="environment"/>.</summary>
    public IReadOnlyDictionary<string, string> WithAgent(IReadOnlyDictionary<string, string> environment, string paneId) =>
        new Dictionary<string, string>(environment, StringComparer.OrdinalIgnoreCase)
        {
            [TerminalEnvironment.PaneId] = paneId,
            [TerminalEnvironment.Pipe] = _hooks?.PipeName ?? AgentHooks.PipeFor(host.PipeName),
            [TerminalEnvironment.AgentSettings] = AgentHooks.ClaudeSettingsPath,
            [TerminalEnvironment.HookProgram] = AgentHooks.HookExe,
        };

    /// <summary>An event from an agent on another host, relayed by the page.</summary>
    public void OnRemoteEvent(AgentEvent e) => Report(e);

    /// <summary>A local hook's event: the pane it names must be one of ours.</summary>
    private HookReply Received(AgentEvent e)
    {
        if (!terminals.Has(e.Pane))
            return HookReply.Unknown;
        Hooked?.Invoke(e);
        if (e.Agent == AgentKinds.Claude && e.Session is { } session)
        {
            var ended = e.Event == "SessionEnd";
            _poller?.Hooked(e.Pane, session, ended);
            if (ended) _usage?.Forget(e.Pane);
            else _usage?.Track(e.Pane, session);
        }
        Report(e);
        if (e is { Subagent: { AgentId: { } agentId, Transcript: { } transcript } })
            _ = Task.Run(() => ReportSubagentCost(e.Pane, e.Session, agentId, transcript));
        // The finished edit's response carries the file as it was before.
        return e.Event == "PostToolUse" && e.File is not null && Edited is not null
            ? HookReply.SendEdit
            : HookReply.Ok;
    }

    private void Report(AgentEvent e)
    {
        if (e.Event == HookMessage.StatusEvent)
        {
            if (e.Status is { } status) ReportStatus(e.Pane, e.Session, status);
            return;
        }
        page.Post(new ToPage.HookedAgent(e.Pane, AgentHooks.StateFor(e)!, e.Event, e.Tool, e.Message, e.Reason,
            e.Session, e.Target!, e.Folder!, e.Prompt!, e.Agent!));
        if (e.Subagent is { } s)
        {
            page.Post(new ToPage.SubagentRow(e.Pane, e.Event, s.AgentId, s.AgentType, s.ToolUseId, s.Description,
                s.SubagentType, s.Background, s.LaunchedId, e.Tool, e.Target, e.Message, e.Session));
        }
    }

    /// <summary>What Claude's status line reports: the account's limits, and the session's
    /// context and cost.</summary>
    private void ReportStatus(string pane, string session, StatusReport status)
    {
        if (status.Limits is { } limits && (limits.FiveHour ?? limits.SevenDay) is not null)
        {
            Limits = limits;
            page.Post(new ToPage.LimitsReport(limits.FiveHour!, limits.SevenDay!));
        }
        if (status.Context is { } context)
            page.Post(new ToPage.ContextReport(pane, session, context.Used, context.Size, context.Tokens));
        if (status.Cost is { } cost)
            page.Post(new ToPage.CostReport(pane, session, cost.Usd, cost.DurationMs));
    }

    /// <summary>A finished subagent's tokens and cost, read from its own transcript.</summary>
    private void ReportSubagentCost(string pane, string session, string agentId, string transcript)
    {
        var reader = new TranscriptUsage(transcript, session, sidechain: true);
        if (!reader.Read())
            return;
        var usage = reader.Usage;
        page.Post(new ToPage.SubagentCost(pane, agentId, usage.EstimatedUsd, usage.Model,
            usage.Input + usage.CacheWrite + usage.CacheRead, usage.Output));
    }

    public void Dispose()
    {
        _hooks?.Dispose();
        _poller?.Dispose();
        _usage?.Dispose();
    }
}
