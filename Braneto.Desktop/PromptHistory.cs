using System.Globalization;
using System.Text.Json;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>
/// One prompt typed into a terminal: the pane it was typed in, the session when known,
/// the text, and when it was typed (UTC).
/// </summary>
internal sealed record StoredPrompt(string Pane, string? Session, string Text, string At);

/// <summary>What the user typed into terminals, kept sealed in the vault.</summary>
internal sealed class PromptHistory(Vault vault)
{
    private const string FileName = "prompts.tmw";

    /// <summary>The most kept; the oldest beyond it are dropped.</summary>
    public const int MaxKept = 5000;

    // yyyy-MM-dd'T'HH:mm:ss.fff'Z' — parsing At back needs the same shape, so the format is a constant, not a behaviour of the locale.
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    private readonly Lock _lock = new();
    private List<StoredPrompt>? _prompts;

    /// <summary>The history’s file in the vault.</summary>
    private string FilePath => vault.PathOf(FileName);

    /// <summary>
    /// Keeps a prompt, trimmed; nothing is kept while the vault is locked or when the prompt is empty.
    /// </summary>
    public void Add(string pane, string? session, string text, bool redact, int retentionDays, DateTimeOffset? at = null)
    {
        string trimmed = text.Trim();
        // Trimming comes first, so a prompt of only spaces counts as empty and isn't kept.
        if (vault.IsLocked || pane.Length == 0 || trimmed.Length == 0) return;

        var record = new StoredPrompt(pane, session, redact ? SecretRedactor.Redact(trimmed) : trimmed,
            (at ?? DateTimeOffset.UtcNow).UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture));

        using Lock.Scope _ = _lock.EnterScope();

        // Load caches the list, and Add and Expire change that same list in place, so the cache
        // always matches what Save writes.
        List<StoredPrompt> all = Load();
        all.Add(record);

        Expire(all, retentionDays);
        // New prompts are appended, so the oldest sit at the front. At 5001 kept, one is dropped
        // from index 0.
        if (all.Count > MaxKept) all.RemoveRange(0, all.Count - MaxKept);

        Save(all);
    }

    /// <summary>What was typed in <paramref name="pane"/>, which may be nothing.</summary>
    public IReadOnlyList<StoredPrompt> Of(string pane, int retentionDays)
    {
        if (string.IsNullOrEmpty(pane) || vault.IsLocked) return [];

        using Lock.Scope _ = _lock.EnterScope();

        List<StoredPrompt> all = Load();
        // The file is rewritten only when something expired, not on every read.
        if (Expire(all, retentionDays) > 0) Save(all);
        // The result is a copy, so callers never hold the list that Add changes under the lock.
        return all.Where(p => p.Pane == pane).ToList();
    }

    public void Clear()
    {
        using Lock.Scope _ = _lock.EnterScope();

        // The cache is replaced as well, so the next Load doesn't read the old history back.
        _prompts = [];
        vault.WriteSealed(FilePath, JsonSerializer.Serialize(_prompts, Json));
    }

    private List<StoredPrompt> Load()
    {
        if (_prompts is null)
        {
            using JsonDocument? document = vault.ReadJson(FilePath);
            // A null document reads as an empty history.
            _prompts = document?.RootElement.Deserialize<List<StoredPrompt>>(Json) ?? [];
        }

        return _prompts;
    }

    private void Save(List<StoredPrompt> prompts) => vault.WriteSealed(FilePath, JsonSerializer.Serialize(prompts, Json));

    /// <returns>How many dropped.</returns>
    private static int Expire(List<StoredPrompt> prompts, int retentionDays)
    {
        long cutoff = Retention.CutoffMs(retentionDays);
        // A cutoff of long.MinValue turns expiry off. A prompt whose At doesn't parse is never
        // expired.
        return cutoff == long.MinValue ? 0
            : prompts.RemoveAll(p => DateTimeOffset.TryParse(p.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset at)
                                  && at.ToUnixTimeMilliseconds() < cutoff);
    }

    /// <summary>
    /// Reads and writes share these options, so property names match both ways.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
