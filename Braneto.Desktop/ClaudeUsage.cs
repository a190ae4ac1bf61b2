using System.IO;
using System.Text;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>A session's accumulated token usage, read from its transcript.</summary>
internal sealed record ClaudeUsage(
    string Session, string Model, long ContextWindow, long Context,
    long Input, long CacheWrite, long CacheRead, long Output,
    int Replies, int Compactions,
    string Version, string Branch, DateTimeOffset? Started, DateTimeOffset? Last)
{
    public double? EstimatedUsd => Pricing.Estimate(Model, Input, CacheWrite, CacheRead, Output);
}

/// <summary>
/// Reads a Claude transcript and totals its token usage — one assistant entry per
/// reply, deduplicated by message id (streaming writes duplicate entries), or by
/// uuid when an entry has no id. Input, output and cache tokens for
/// every reply accumulate, and "context" reads the latest reply's
/// input + cache_write + cache_read, which is what the window is sent.
/// </summary>
internal sealed class TranscriptUsage : IUsageReader
{
    /// <summary>Longest transcript line read.</summary>
    const int MaxLine = 4 * 1024 * 1024;

    readonly string _session;
    readonly TranscriptTail _tail;
    readonly bool _sidechain;
    readonly Dictionary<string, Tokens> _replies = new();

    string? _model;
    long _context;
    Tokens _total;
    int _compactions;
    string? _version, _cwd;
    DateTimeOffset? _started, _last;

    // Until a reply asks for a long-context model.
    long _window = DefaultContextWindow;

    public TranscriptUsage(string path, string session, bool sidechain = false)
    {
        _tail = new TranscriptTail(path, MaxLine);
        _session = session;
        _sidechain = sidechain;
    }

    public string Path => _tail.Path;

    public ClaudeUsage Usage =>
        new(_session, _model!, _window, _context, _total.In, _total.Write, _total.Read, _total.Out,
            _replies.Count, _compactions, _version!, GitBranch.Of(_cwd, null), _started, _last);

    public bool Read() => _tail.Read(Line);

    /// <summary>
    /// Returns true only when the line changed the usage: a compaction or a reply.
    /// </summary>
    bool Line(ReadOnlySpan<byte> line)
    {
        // Once a start time is known, only lines holding one of the byte marks are parsed; until
        // then every line is parsed so the first timestamp can be taken from whatever line carries
        // one.
        if (line.IndexOf(AssistantMark) < 0 && line.IndexOf(CompactMark) < 0 && _started != null)
            return false;
        try
        {
            // JsonDocument cannot hold a span, so the line is copied.
            using var doc = JsonDocument.Parse(line.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            // The start time comes from the first parseable timestamp on any line, not only
            // replies.
            if (DateTimeOffset.TryParse(Str(root, Fields.Timestamp), out var at)) _started ??= at;

            if (Str(root, Fields.Subtype) == CompactBoundary)
            {
                // Compaction replaces the context: the next reply's usage starts it again.
                _compactions++;
                _context = 0;
                return true;
            }

            if (ReplyUsage(root) is not ({ ValueKind: JsonValueKind.Object } message,
                                         { ValueKind: JsonValueKind.Object } usage))
                return false;

            AddReply(root, message, usage);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The reply's model and usage, or nothing when this line isn't one.</summary>
    (JsonElement Message, JsonElement Usage)? ReplyUsage(JsonElement root)
    {
        if (Str(root, Fields.Type) != Assistant
            || !_sidechain && root.TryGetProperty(Fields.IsSidechain, out var side) && side.ValueKind == JsonValueKind.True
            || !root.TryGetProperty(Fields.Message, out var message) || message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty(Fields.Usage, out var usage) || usage.ValueKind != JsonValueKind.Object)
            return null;
        return (message, usage);
    }

    void AddReply(JsonElement root, JsonElement message, JsonElement usage)
    {
        var tokens = new Tokens(
            Num(usage, Fields.InputTokens),
            Num(usage, Fields.CacheWriteTokens),
            Num(usage, Fields.CacheReadTokens),
            Num(usage, Fields.OutputTokens));

        // Streaming writes an assistant entry as it grows, so the same message
        // id turns up several times - keep every usage object once.
        var key = Str(message, Fields.Id) ?? Str(root, Fields.Uuid) ?? Guid.NewGuid().ToString();
        // A repeated key replaces its earlier usage instead of adding to it: output 10 then 50 for
        // one id totals 50, not 60.
        if (_replies.TryGetValue(key, out var previous)) _total -= previous;
        _replies[key] = tokens;
        _total += tokens;
        // Context is the latest reply only, e.g. 3 + 1,200 + 40,000 = 41,203; it is not summed
        // across replies.
        _context = tokens.In + tokens.Write + tokens.Read;

        // A model value starting with '<' keeps the previous model.
        if (Str(message, Fields.Model) is { } m && !m.StartsWith('<')) _model = m;
        // A reply without requestedModel keeps the previous window; one with it resets the window
        // before the max is applied.
        if (Str(root, Fields.RequestedModel) is { } requested)
            _window = requested.Contains(LongContextMark, StringComparison.OrdinalIgnoreCase)
                ? LongContextWindow : DefaultContextWindow;
        // The window never falls below the context seen, e.g. 250,000 context under the 200,000
        // default reports 250,000.
        _window = Math.Max(_window, _context);

        _version = Str(root, Fields.Version) ?? _version;
        _cwd = Str(root, Fields.Cwd) ?? _cwd;
        if (DateTimeOffset.TryParse(Str(root, Fields.Timestamp), out var at)) _last = at;
    }

    /// <summary>
    /// Returns null when the property is missing or not a string.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : null!;

    /// <summary>
    /// Missing, non-numeric or out-of-range counts read as 0.
    /// </summary>
    static long Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number &&
        p.TryGetInt64(out var n) ? n : 0;

    /// <summary>Each line is one JSON value; these anchor a byte-level filter.</summary>
    static readonly byte[] AssistantMark = "\"type\":\"assistant\""u8.ToArray();
    static readonly byte[] CompactMark = "\"compact_boundary\""u8.ToArray();

    const string Assistant = "assistant";
    const string CompactBoundary = "compact_boundary";
    const string LongContextMark = "[1m]";
    const long DefaultContextWindow = 200_000, LongContextWindow = 1_000_000;

    readonly record struct Tokens(long In, long Write, long Read, long Out)
    {
        public static Tokens operator +(Tokens a, Tokens b) =>
            new(a.In + b.In, a.Write + b.Write, a.Read + b.Read, a.Out + b.Out);
        public static Tokens operator -(Tokens a, Tokens b) =>
            new(a.In - b.In, a.Write - b.Write, a.Read - b.Read, a.Out - b.Out);
    }

    /// <summary>Property names.</summary>
    static class Fields
    {
        public const string Timestamp = "timestamp", Subtype = "subtype", Type = "type",
            IsSidechain = "isSidechain", Message = "message", Usage = "usage", Id = "id",
            Uuid = "uuid", Model = "model", RequestedModel = "requestedModel",
            Version = "version", Cwd = "cwd", InputTokens = "input_tokens",
            CacheWriteTokens = "cache_creation_input_tokens",
            CacheReadTokens = "cache_read_input_tokens", OutputTokens = "output_tokens";
    }
}

internal sealed record UsageSource(Func<string, string?> Find, Func<string, string, IUsageReader?> Open);
