using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>
/// The workstream process timeline: the mid-turn steps a Claude Code transcript records,
/// reduced to a short human account — any assistant text, plus the tool each call used (its
/// file path, shell command, or search pattern). The whole file is read on purpose: tool
/// calls land long before the reply. Entries carry the transcript's own timestamp, steps
/// arrive in file order, and a tool call whose result said is_error is marked failed.
/// </summary>
internal static class TranscriptSteps
{
    public const int MaxSteps = 4000;

    private const int MaxReply = 20_000;

    private const int MaxToolText = 300;

    /// <summary>Each thing a tool call was about, most specific first.</summary>
    private static readonly string[] SubjectFields =
        ["command", "file_path", "notebook_path", "path", "pattern", "url", "query", "description", "pane", "prompt"];

    private const string Assistant = "assistant";

    private const string User = "user";

    private const string TextBlock = "text";

    private const string ToolUse = "tool_use";

    private const string ToolResult = "tool_result";

    private static class Fields
    {
        public const string Type = "type", Message = "message", Content = "content", Text = "text";

        public const string Name = "name", Input = "input", Id = "id", ToolUseId = "tool_use_id", IsError = "is_error";

        public const string Timestamp = "timestamp", IsSidechain = "isSidechain", Uuid = "uuid";
    }

    /// <summary>Every step, keyed by its file line and block index, for the merged group read.</summary>
    public static IReadOnlyList<(AgentStep, string)> ReadKeyed(string path)
    {
        var steps = new List<(AgentStep, string, string?)>();
        var failed = new HashSet<string>(StringComparer.Ordinal);

        TranscriptPrompts.EachLine(path, line => Read(line, steps, failed));

        return steps
            .Select(s => (s.Item3 is { } id && failed.Contains(id) ? s.Item1 with { Failed = true } : s.Item1, s.Item2))
            .ToList();
    }

    private static void Read(string line, List<(AgentStep Step, string Key, string? ToolUseId)> steps, HashSet<string> failed)
    {
        // Pre-filter the only two lines this screen needs, before paying for a parse.
        if (!line.Contains("\"type\":\"assistant\"", StringComparison.Ordinal)
            && !line.Contains("\"is_error\":true", StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object || IsTrue(root, Fields.IsSidechain)
                || !root.TryGetProperty(Fields.Message, out var message)
                || message.ValueKind != JsonValueKind.Object
                || !message.TryGetProperty(Fields.Content, out var content)
                || content.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            switch (Str(root, Fields.Type))
            {
                case User:
                    NoteFailures(content, failed);
                    break;

                case Assistant when Str(root, Fields.Timestamp) is { } at:
                    var identity = Str(root, Fields.Uuid) ?? at;
                    AddSteps(content, at, identity, steps);
                    break;
            }
        }
        catch (JsonException)
        {
            // A truncated tail line mid-write.
        }
    }

    private static void AddSteps(
        JsonElement content, string at, string key, List<(AgentStep, string, string?)> steps)
    {
        var index = 0;

        foreach (var block in content.EnumerateArray())
        {
            var type = block.ValueKind == JsonValueKind.Object ? Str(block, Fields.Type) : null;

            if (type == TextBlock
                && Str(block, Fields.Text) is { } text
                && text.Trim() is { Length: > 0 } reply)
            {
                steps.Add((new AgentStep("reply", Cut(reply, MaxReply), at), $"{key}#{index}", null));
            }
            else if (type == ToolUse && Str(block, Fields.Name) is { } tool)
            {
                var subject = block.TryGetProperty(Fields.Input, out var input) ? SubjectOf(input) : null;
                steps.Add((new AgentStep("tool", Cut(subject ?? "", MaxToolText), at, tool), $"{key}#{index}", Str(block, Fields.Id)));
            }

            index++;
        }
    }

    /// <summary>Tool results recorded is_error, by the call they answer (marked on the way out — order doesn't matter).</summary>
    private static void NoteFailures(JsonElement content, HashSet<string> failed)
    {
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind == JsonValueKind.Object
                && Str(block, Fields.Type) == ToolResult
                && IsTrue(block, Fields.IsError)
                && Str(block, Fields.ToolUseId) is { } id)
            {
                failed.Add(id);
            }
        }
    }

    /// <summary>The tool input's most telling field, one line: by known names, else the first string value.</summary>
    private static string? SubjectOf(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in SubjectFields)
        {
            if (Str(input, name) is { Length: > 0 } value)
            {
                return OneLine(value);
            }
        }

        return input.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String)
            .Select(p => OneLine(p.Value.GetString() ?? ""))
            .FirstOrDefault();
    }

    private static string OneLine(string s) =>
        string.Join(' ', s.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool IsTrue(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
