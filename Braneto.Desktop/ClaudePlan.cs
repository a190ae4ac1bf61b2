using System.Text.Json;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

// Asks Claude which plan a terminal's account runs under (`claude auth status`).
// Runs headless.
internal sealed class ClaudePlan(IProcessRunner runner)
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public async Task<Info?> ReadAsync(string claude)
    {
        try
        {
            // The runner's Timeout bounds the call to 15 seconds. Only an IOException becomes
            // null; any other exception reaches the caller.
            var r = await runner.RunAsync(new(claude, ["auth", "status"]) { Timeout = Timeout }).ConfigureAwait(false);
            return Parse(r.Text);
        }
        catch (IOException) { return null; } // a failed read is not a label
    }

    // `subscriptionType` is the plan and `authMethod` how it signed in.
    // Each value is bounded in length.
    public static Info? Parse(string json)
    {
        try
        {
            // A null input parses as an empty string, which throws JsonException and so yields
            // null.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            // A top-level array or scalar yields null rather than an Info with two nulls.
            return root.ValueKind != JsonValueKind.Object ? null
                : new Info(Str(root, "subscriptionType"), Str(root, "authMethod"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing, non-string, empty or over-40-character value becomes null alone; the other field
    /// still parses.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
        v.GetString() is { Length: > 0 and <= MaxPlanText } s ? s : null;

    private const int MaxPlanText = 40;

    public sealed record Info(string? Subscription, string? AuthMethod);
}
