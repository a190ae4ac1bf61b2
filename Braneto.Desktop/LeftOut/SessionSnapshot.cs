using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>
/// The last scrollback of session tabs, kept in session.tms in the vault so it can be
/// restored; nothing is saved while the vault is locked.
/// </summary>
internal sealed class SessionSnapshot(Vault vault)
{
    /// <summary>Cap per tab — a dump of scrolled-off lines, not the grid.</summary>
    public const int MaxLines = 500;

    private string FilePath => vault.PathOf("session.tms");

    /// <summary>
    /// Whatever document came in, to disk: the lines of each tab capped to <see cref="MaxLines"/>,
    /// secrets redacted when asked.
    /// </summary>
    public void Save(JsonElement snapshot, bool redactSecrets)
    {
        // A locked vault writes nothing, and a root that is not an object is dropped; the raw-text
        // round trip gives a mutable copy.
        if (vault.IsLocked || JsonNode.Parse(snapshot.GetRawText()) is not JsonObject document) return;

        if (document["tabs"] is JsonObject tabs)
        {
            foreach (var (_, node) in tabs)
            {
                if (node?["lines"] is not JsonArray lines) continue;
                // TakeLast keeps the newest lines; a null entry becomes an empty line.
                var kept = lines.Select(l => l?.ToString() ?? "").TakeLast(MaxLines).ToList();
                if (redactSecrets) kept = [..SecretRedactor.Redact(kept)];
                // Replaced wholesale, so the capped and redacted lines are what get sealed.
                node["lines"] = new JsonArray([..kept.Select(l => (JsonNode)l)]);
            }
        }
        vault.WriteSealed(FilePath, document.ToJsonString());
    }

    /// <summary>
    /// The saved document as the vault reads it. Disposal is the caller's.
    /// </summary>
    public JsonDocument? Load() => vault.ReadJson(FilePath);
}
