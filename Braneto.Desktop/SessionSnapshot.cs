using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>
/// What the tabs looked like when the app was last open: their kinds, positions, and each
/// terminal's recent scrollback, which is what gets drawn back into a freshly opened tab on
/// startup. Sealed with the vault key, since scrollback can hold command output.
/// </summary>
internal sealed class SessionSnapshot
{
    /// <summary>How many scrollback lines are kept per tab across restarts.</summary>
    public const int MaxLines = 50_000;

    // Only the "tabs" object is trimmed: the rest are the renderer's own, and the renderer
    // decides what belongs across a restart (its pane groups), not this file.
    public const string TabsField = "tabs";

    private readonly Vault _vault;

    public SessionSnapshot(Vault vault)
    {
        _vault = vault;
    }

    public string FilePath => _vault.PathOf("session.tms");

    /// <summary>
    /// Stores the renderer's snapshot, with scrollback cut to the most recent
    /// <see cref="MaxLines"/> lines per tab. Unchanged when locked, so the last saved
    /// session is still there when the window reopens and unlocks.
    /// </summary>
    public void Save(JsonElement snapshot, bool redactSecrets)
    {
        // A locked vault, or a snapshot whose root isn't an object, leaves the saved file
        // untouched.
        if (_vault.IsLocked || JsonNode.Parse(snapshot.GetRawText()) is not JsonObject root)
            return;

        if (root[TabsField] is JsonObject tabs)
        {
            foreach (var (_, tabNode) in tabs)
            {
                if (tabNode?["lines"] is not JsonArray lines)
                    continue;

                // Null lines become "" so the line count is kept; 60,000 lines are cut to the last
                // 50,000.
                var kept = lines.Select(l => l?.ToString() ?? "").TakeLast(MaxLines).ToList();
                if (redactSecrets)
                    kept = SecretRedactor.Redact(kept).ToList();

                tabNode["lines"] = new JsonArray(kept.Select(l => (JsonNode)l).ToArray());
            }
        }

        // The snapshot is a copy of the live state: seal it under the vault key.
        _vault.WriteSealed(FilePath, root.ToJsonString());
    }

    public JsonDocument? Load() => _vault.ReadJson(FilePath);
}
