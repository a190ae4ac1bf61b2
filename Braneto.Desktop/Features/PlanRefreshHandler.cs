using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The page asking again for an agent's plan and limits. Claude's plan is asked of Claude itself
/// and its limits are the ones its status line last reported; Codex's limits are read from its
/// newest session log, which records them with each turn's token count.
/// </summary>
internal sealed class PlanRefreshHandler(PageChannel page, ClaudePlan plan, AgentMonitor monitor) : IMessageHandler
{
    private static class Fields
    {
        public const string Payload = "payload";
        public const string Type = "type";
        public const string TokenCount = "token_count";
        public const string RateLimits = "rate_limits";
        public const string Primary = "primary";
        public const string Secondary = "secondary";
        public const string UsedPercent = "used_percent";
        public const string WindowMinutes = "window_minutes";
        public const string ResetsAt = "resets_at";
    }

    private const string RolloutPattern = "rollout-*.jsonl";
    private const int FiveHourMinutes = 5 * 60;
    private const double MaxPercent = 100;

    // A single codex entry can be a screenshot, as base64.
    private const int MaxLine = 16 * 1024 * 1024;

    private static readonly byte[] RateLimits = "\"rate_limits\""u8.ToArray();

    public void Register(MessageRouter router)
    {
        router.On<FromPage.LimitsRefresh>(m => m.Agent == AgentKinds.Codex ? Task.Run(RefreshCodex) : RefreshClaudeAsync());
    }

    private async Task RefreshClaudeAsync()
    {
        if (ClaudeAgentsPoller.FindClaude() is { } claude && await plan.ReadAsync(claude).ConfigureAwait(false) is { } info)
            page.Post(new ToPage.PlanReport(info.Subscription!, info.AuthMethod!));
        if (monitor.Limits is { } limits)
            page.Post(new ToPage.LimitsReport(limits.FiveHour!, limits.SevenDay!));
    }

    private void RefreshCodex()
    {
        if (Newest(CodexFiles.SessionsDirectory()) is not { } log) return;
        PlanLimits? limits = null;
        new TranscriptTail(log, MaxLine).Read(line =>
        {
            if (line.IndexOf(RateLimits) >= 0 && LimitsOf(line) is { } read) limits = read;
            return false;
        });
        if (limits is { } found)
            page.Post(new ToPage.CodexLimitsReport(found.FiveHour!, found.SevenDay!));
    }

    /// <summary>The session log written last.</summary>
    private static string? Newest(string sessions)
    {
        try
        {
            return Directory.Exists(sessions)
                ? Directory.EnumerateFiles(sessions, RolloutPattern, SearchOption.AllDirectories).MaxBy(File.GetLastWriteTimeUtc)
                : null;
        }
        catch (Exception e) when (Storage.IsFileError(e)) { return null; }
    }

    /// <summary>
    /// The windows a token count carries. Each says how long it is: the five-hour one goes by
    /// that, and a window that doesn't say is the five-hour one when it is the primary.
    /// Null when neither window has a used percentage.
    /// </summary>
    private static PlanLimits? LimitsOf(ReadOnlySpan<byte> line)
    {
        if (CompactJson.Parse(line)?[Fields.Payload] is not JsonObject payload ||
            payload[Fields.Type].AsText() != Fields.TokenCount ||
            payload[Fields.RateLimits] is not JsonObject limits) return null;

        PlanWindow? fiveHour = null, sevenDay = null;
        foreach (var (name, primary) in new[] { (Fields.Primary, true), (Fields.Secondary, false) })
        {
            if (limits[name] is not JsonObject window || AgentHooks.FiniteNumber(window[Fields.UsedPercent]) is not { } used)
                continue;
            var read = new PlanWindow(Math.Clamp(used, 0, MaxPercent), window[Fields.ResetsAt].AsLong());
            if (window[Fields.WindowMinutes].AsLong() is { } minutes ? minutes <= FiveHourMinutes : primary)
                fiveHour = read;
            else
                sevenDay = read;
        }
        return fiveHour is null && sevenDay is null ? null : new PlanLimits(fiveHour, sevenDay);
    }
}
