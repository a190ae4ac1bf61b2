using System.Globalization;
using System.Text.Json.Nodes;
using Braneto.Shared;
using Fields = Braneto.Shared.HookMessage.Fields;

namespace Braneto.Agent;

/// <summary>
/// Claude Code's status line: the JSON Claude gives it on standard input becomes the message the app
/// reads for the pane's plan limits, context and cost, and the short line Claude shows under its prompt.
/// </summary>
internal static class StatusLine
{
    private const string Separator = " · ";

    /// <summary>The status message for the app: the session, and whichever of the plan's two windows, the
    /// context window and the session's cost the JSON carries.</summary>
    public static string Message(string paneId, string payloadJson)
    {
        var payload = Parse(payloadJson);
        var message = new JsonObject
        {
            [Fields.Version] = HookMessage.Version,
            [Fields.Pane] = paneId,
            [Fields.Event] = HookMessage.StatusEvent,
            [Fields.Session] = Text(payload, Payload.SessionId),
        };
        if (Limits(payload?[Payload.RateLimits] as JsonObject) is { } limits)
        {
            message[Fields.Limits] = limits;
        }
        if (Context(payload?[Payload.ContextWindow] as JsonObject) is { } context)
        {
            message[Fields.Context] = context;
        }
        if (Cost(payload?[Payload.Cost] as JsonObject) is { } cost)
        {
            message[Fields.Cost] = cost;
        }
        return message.ToJsonString();
    }

    /// <summary>The line Claude shows: the model, how full its context is and what the session has cost,
    /// each when the JSON has it.</summary>
    public static string Line(string payloadJson)
    {
        var payload = Parse(payloadJson);
        var parts = new List<string>();
        if (Text(payload?[Payload.Model] as JsonObject, Payload.DisplayName) is { } model)
        {
            parts.Add(model);
        }
        if (Number(payload?[Payload.ContextWindow] as JsonObject, Payload.UsedPercentage) is { } used)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{used:0}% context"));
        }
        if (Number(payload?[Payload.Cost] as JsonObject, Payload.TotalCostUsd) is { } usd)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"${usd:0.00}"));
        }
        return string.Join(Separator, parts);
    }

    /// <summary>The five-hour and seven-day windows; null when neither has a used percentage.</summary>
    private static JsonObject? Limits(JsonObject? rateLimits)
    {
        var fiveHour = Window(rateLimits?[Payload.FiveHour] as JsonObject);
        var sevenDay = Window(rateLimits?[Payload.SevenDay] as JsonObject);
        return fiveHour is null && sevenDay is null
            ? null
            : new JsonObject { [Fields.FiveHour] = fiveHour, [Fields.SevenDay] = sevenDay };
    }

    private static JsonObject? Window(JsonObject? window) =>
        Number(window, Payload.UsedPercentage) is { } used
            ? new JsonObject { [Fields.Used] = used, [Fields.ResetsAt] = Number(window, Payload.ResetsAt) }
            : null;

    /// <summary>The used percentage and size of the context window, and the tokens the last request put
    /// in it; null until Claude knows the percentage.</summary>
    private static JsonObject? Context(JsonObject? window)
    {
        if (Number(window, Payload.UsedPercentage) is not { } used || Number(window, Payload.ContextWindowSize) is not { } size)
        {
            return null;
        }
        var usage = window?[Payload.CurrentUsage] as JsonObject;
        return new JsonObject
        {
            [Fields.Used] = used,
            [Fields.Size] = size,
            [Fields.Tokens] = usage is null
                ? null
                : (Number(usage, Payload.InputTokens) ?? 0) + (Number(usage, Payload.CacheCreationTokens) ?? 0)
                  + (Number(usage, Payload.CacheReadTokens) ?? 0),
        };
    }

    private static JsonObject? Cost(JsonObject? cost) =>
        Number(cost, Payload.TotalCostUsd) is { } usd
            ? new JsonObject { [Fields.Usd] = usd, [Fields.DurationMs] = Number(cost, Payload.TotalDurationMs) }
            : null;

    private static JsonObject? Parse(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonObject? from, string name) =>
        from?[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    private static double? Number(JsonObject? from, string name) =>
        from?[name] is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) ? number : null;

    /// <summary>The field names of the JSON Claude Code gives its status line.</summary>
    private static class Payload
    {
        public const string SessionId = "session_id";
        public const string Model = "model";
        public const string DisplayName = "display_name";
        public const string ContextWindow = "context_window";
        public const string UsedPercentage = "used_percentage";
        public const string ContextWindowSize = "context_window_size";
        public const string CurrentUsage = "current_usage";
        public const string InputTokens = "input_tokens";
        public const string CacheCreationTokens = "cache_creation_input_tokens";
        public const string CacheReadTokens = "cache_read_input_tokens";
        public const string Cost = "cost";
        public const string TotalCostUsd = "total_cost_usd";
        public const string TotalDurationMs = "total_duration_ms";
        public const string RateLimits = "rate_limits";
        public const string FiveHour = "five_hour";
        public const string SevenDay = "seven_day";
        public const string ResetsAt = "resets_at";
    }
}
