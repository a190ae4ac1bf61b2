using System.Text.Json;

namespace Braneto.Desktop;

// The useful subset of Claude Code's statusLine JSON. Nullable throughout: the command only
// receives the payload on assistant turns, and plan limits are themselves optional.
internal sealed record StatusReport(PlanLimits? Limits, ContextFigures? Context, ClaudeCost? Cost);

// The session-cost rollup the statusLine payload reports as `cost`. The duration is measured in
// milliseconds and may be absent.
internal sealed record ClaudeCost(double Usd, double? DurationMs);

// A sub-agent's body, parsed at the ingress: the agent's id and type, the tool call that
// launched it, its description and requested type, whether it runs in the background, the id
// it was launched under, and its transcript.
internal sealed record Subagent(
    string AgentId,
    string AgentType,
    string? ToolUseId = null,
    string? Description = null,
    string? SubagentType = null,
    bool Background = false,
    string? LaunchedId = null,
    string? Transcript = null);
