/*
 * Host-to-page message shapes are nested records inside ToPage, each a positional record
 * implementing IHostMessage, with a static Type string that identifies it apart from its data
 * fields.
 */
using System.Collections.Generic;
using Braneto.Desktop.Backends.Codex;
namespace Braneto.Desktop.Messaging;
/// <summary>
/// Host → page messages. Each record carries its own fixed <c>Type</c> tag.
/// </summary>
internal static partial class ToPage
{
    /// <summary>
    /// Only Id, Event and Session are non-null strings and Background is a plain bool; every other
    /// field may be null.
    /// </summary>
    internal sealed record SubagentRow(
        string Id,
        string Event,
        string? AgentId,
        string? AgentType,
        string? ToolUseId,
        string? Description,
        string? SubagentType,
        bool Background,
        string? LaunchedId,
        string? Tool,
        string? Target,
        string? Message,
        string Session) : IHostMessage
    {
        public static string Type => "subagent";
    }

    /// <summary>
    /// Per-subagent token usage and cost, keyed by AgentId.
    /// </summary>
    internal sealed record SubagentCost(
        string Id,
        string AgentId,
        double? Usd,
        string Model,
        long Input,
        long Output) : IHostMessage
    { public static string Type => "subagent:cost"; }

    /// <summary>
    /// The Claude and Codex limit reports share the same two-window shape and differ only in their
    /// Type tag.
    /// </summary>
    internal sealed record UsageReport(string Id, ClaudeUsage Usage) : IHostMessage
    { public static string Type => "claude:usage"; }

    internal sealed record LimitsReport(PlanWindow FiveHour, PlanWindow SevenDay) : IHostMessage
    { public static string Type => "claude:limits"; }

    internal sealed record CodexLimitsReport(PlanWindow FiveHour, PlanWindow SevenDay) : IHostMessage
    { public static string Type => "codex:limits"; }

    /// <summary>
    /// The @ prefix is needed because default is a C# keyword.
    /// </summary>
    internal sealed record CodexModelList(IReadOnlyList<CodexModel> Models, string @Default) : IHostMessage
    { public static string Type => "codex:models"; }

    internal sealed record PlanReport(string Subscription, string AuthMethod) : IHostMessage
    { public static string Type => "claude:plan"; }

    /// <summary>
    /// Usd is required here, unlike SubagentCost, while DurationMs may be null.
    /// </summary>
    internal sealed record CostReport(string Id, string Session, double Usd, double? DurationMs) : IHostMessage
    { public static string Type => "claude:cost"; }
}
