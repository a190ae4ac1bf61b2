using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// Reads Claude Code's transcript into compact lines. A tool call is shown as soon as it is
/// made, not yet done; its result comes on a later line and takes its place.
internal sealed class CompactClaude : ICompactReader
{
    private static class Types
    {
        public const string User = "user";
        public const string Assistant = "assistant";
        public const string System = "system";
        public const string TurnDuration = "turn_duration";

        public const string Text = "text";
        public const string Thinking = "thinking";
        public const string ToolUse = "tool_use";
        public const string ToolResult = "tool_result";
    }

    private static class Fields
    {
        public const string Type = "type";
        public const string Subtype = "subtype";
        public const string Uuid = "uuid";
        public const string Cwd = "cwd";
        public const string IsSidechain = "isSidechain";
        public const string IsMeta = "isMeta";
        public const string IsCompactSummary = "isCompactSummary";
        public const string DurationMs = "durationMs";

        public const string Message = "message";
        public const string Content = "content";
        public const string Text = "text";
        public const string Thinking = "thinking";
        public const string Id = "id";
        public const string Name = "name";
        public const string Input = "input";
        public const string ToolUseId = "tool_use_id";
        public const string IsError = "is_error";
        public const string ToolUseResult = "toolUseResult";
    }

    private static readonly byte[][] Wanted =
        ["\"type\":\"user\""u8.ToArray(), "\"type\":\"assistant\""u8.ToArray(), "\"turn_duration\""u8.ToArray()];

    /// What Claude Code writes as the user's message when a turn is stopped.
    private const string Interrupted = "[Request interrupted by user";

    /// Claude Code's own wrapping of a slash command and its output, which are not prompts.
    private static readonly string[] NotPrompts = ["<command-", "<local-command-"];

    /// The calls still waiting for their result, by id.
    private readonly Dictionary<string, ClaudeCall> _calls = new(StringComparer.Ordinal);
    private string? _cwd;

    public void Read(ReadOnlySpan<byte> line, CompactLog log)
    {
        if (!Wants(line)) return;
        if (CompactJson.Parse(line) is not { } entry || entry[Fields.IsSidechain].AsBool() == true ||
            entry[Fields.Uuid].AsText() is not { } key) return;
        _cwd = entry[Fields.Cwd].AsText() ?? _cwd;

        switch (entry[Fields.Type].AsText())
        {
            case Types.User when entry[Fields.IsMeta].AsBool() != true && entry[Fields.IsCompactSummary].AsBool() != true:
                ReadUser(entry, key, log); break;
            case Types.Assistant:
                ReadAssistant(entry, key, log); break;
            case Types.System when entry[Fields.Subtype].AsText() == Types.TurnDuration:
                var ms = entry[Fields.DurationMs].AsLong();
                log.Put(new CompactLine("end:" + key, "end", "",
                    Detail: ms is { } elapsed ? CompactText.Duration(elapsed) : null)); break;
        }
    }

    private static bool Wants(ReadOnlySpan<byte> line)
    {
        foreach (var needle in Wanted)
            if (line.IndexOf(needle) >= 0) return true;
        return false;
    }

    /// A user line is a prompt, a stopped turn, or the results of tool calls.
    private void ReadUser(JsonObject entry, string key, CompactLog log)
    {
        var content = (entry[Fields.Message] as JsonObject)?[Fields.Content];
        if (content is JsonArray blocks && blocks.OfType<JsonObject>().Any(IsResult))
        {
            foreach (var result in blocks.OfType<JsonObject>().Where(IsResult))
                Result(result, entry[Fields.ToolUseResult] as JsonObject, log);
            return;
        }

        var text = content is null ? "" : CompactJson.Texts(content, Types.Text).TrimStart();
        if (text.StartsWith(Interrupted, StringComparison.Ordinal))
            log.Put(new CompactLine("interrupted:" + key, "interrupted", ""));
        else if (text.Length > 0 && !NotPrompts.Any(p => text.StartsWith(p, StringComparison.Ordinal)))
            log.Put(CompactText.Words(key, "prompt", text));
    }

    private static bool IsResult(JsonObject block) => block[Fields.Type].AsText() == Types.ToolResult;

    /// The call's line again, now with what came back; a result Claude marked an error fails it.
    private void Result(JsonObject block, JsonObject? details, CompactLog log)
    {
        if (block[Fields.ToolUseId].AsText() is not { } id || !_calls.Remove(id, out var call)) return;
        var output = block[Fields.Content] is { } content ? CompactJson.Texts(content, Types.Text) : "";
        var line = ClaudeToolLine.Result(id, call, details, output);
        log.Put(block[Fields.IsError].AsBool() == true
            ? line with { Failed = true, Detail = CompactText.Reason(output) }
            : line);
    }

    /// Each block of an assistant line, keyed by the line and its place in it.
    private void ReadAssistant(JsonObject entry, string key, CompactLog log)
    {
        if ((entry[Fields.Message] as JsonObject)?[Fields.Content] is not JsonArray blocks) return;
        var index = 0;
        foreach (var node in blocks)
        {
            var at = $"{key}#{index++}";
            if (node is not JsonObject block) continue;
            switch (block[Fields.Type].AsText())
            {
                case Types.Text:
                    Words(log, at, "reply", block[Fields.Text].AsText()); break;
                case Types.Thinking:
                    Words(log, at, "thinking", block[Fields.Thinking].AsText()); break;
                case Types.ToolUse when block[Fields.Id].AsText() is { } id && block[Fields.Name].AsText() is { } name:
                    var call = ClaudeToolLine.Call(name, block[Fields.Input] as JsonObject, _cwd);
                    _calls[id] = call;
                    log.Put(new CompactLine(id, "tool", call.Subject, call.Verb, Done: false, Questions: call.Questions)); break;
            }
        }
    }

    private static void Words(CompactLog log, string key, string kind, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text)) log.Put(CompactText.Words(key, kind, text));
    }
}
