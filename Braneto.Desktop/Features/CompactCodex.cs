/*
 * Turns each line of a Codex rollout log into compact lines in a CompactLog. Read first checks the
 * raw bytes for the event names it handles, and parses the JSON only when one is present. A
 * session_meta line stores its working directory in _cwd. Later command and file lines pass their
 * paths through CompactText.Relative with that directory, so a session_meta line has to be read
 * before them for its directory to apply. Completed items go to ReadItem by item type. Task
 * completions and aborts put end markers keyed by turn.
 */
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// Reads Codex's rollout log into compact lines.
internal sealed class CompactCodex : ICompactReader
{
    private static class Types
    {
        public const string SessionMeta = "session_meta";
        public const string EventMsg = "event_msg";

        public const string ItemCompleted = "item_completed";
        public const string TaskComplete = "task_complete";
        public const string TurnAborted = "turn_aborted";

        public const string UserMessage = "UserMessage";
        public const string AgentMessage = "AgentMessage";
        public const string Reasoning = "Reasoning";
        public const string Command = "CommandExecution";
        public const string FileChange = "FileChange";
        public const string McpToolCall = "McpToolCall";
        public const string Extension = "Extension";
        public const string WebSearch = "web.search";
        public const string Failed = "failed";
    }

    private static class Fields
    {
        public const string Type = "type";
        public const string Payload = "payload";
        public const string Item = "item";
        public const string Id = "id";

        public const string Cwd = "cwd";
        public const string Content = "content";
        public const string Phase = "phase";
        public const string SummaryText = "summary_text";
        public const string ParsedCmd = "parsed_cmd";
        public const string Cmd = "cmd";
        public const string Name = "name";
        public const string Path = "path";
        public const string Query = "query";
        public const string ExitCode = "exit_code";

        public const string Output = "aggregated_output";
        public const string Status = "status";
        public const string Changes = "changes";
        public const string UnifiedDiff = "unified_diff";
        public const string Server = "server";
        public const string Tool = "tool";
        public const string Kind = "kind";
        public const string Action = "action";
        public const string Queries = "queries";
        public const string TurnId = "turn_id";
        public const string DurationMs = "duration_ms";
        public const string Timestamp = "timestamp";
    }

    private static class Parsed
    {
        public const string Read = "read";
        public const string Search = "search";
        public const string ListFiles = "list_files";
    }

    private static class Phases
    {
        public const string FinalAnswer = "final_answer";
        public const string Commentary = "commentary";
    }

    private static class Change
    {
        public const string Add = "add";
        public const string Delete = "delete";
    }

    /// <summary>
    /// Each needle includes its quotes, so only a quoted JSON string matches. A line that merely
    /// mentions one of these names still gets parsed, and the type checks in Read then drop it.
    /// </summary>
    private static readonly byte[][] Wanted =
        ["\"item_completed\""u8.ToArray(), "\"task_complete\""u8.ToArray(),
         "\"turn_aborted\""u8.ToArray(), "\"session_meta\""u8.ToArray()];

    /// <summary>
    /// Null until a session_meta line is read; each later one overwrites it.
    /// </summary>
    private string? _cwd;

    public void Read(ReadOnlySpan<byte> line, CompactLog log)
    {
        // The byte search is the cheap path: most lines are skipped here without any parsing.
        if (!Wants(line)) return;
        // A line that fails to parse, or whose payload is not an object, is dropped.
        if (CompactJson.Parse(line) is not { } entry ||
            entry[Fields.Payload] is not JsonObject payload) return;

        var kind = entry[Fields.Type].AsText();
        if (kind == Types.SessionMeta)
        {
            _cwd = payload[Fields.Cwd].AsText();
            return;
        }
        if (kind != Types.EventMsg) return;

        switch (payload[Fields.Type].AsText())
        {
            // The item id becomes the line key, so an item without one cannot be shown. A later
            // completion with the same id replaces the earlier line, because CompactLog.Put
            // overwrites by key.
            case Types.ItemCompleted when payload[Fields.Item] is JsonObject { } item &&
                                          item[Fields.Id].AsText() is { } id:
                ReadItem(item, id, log); break;
            case Types.TaskComplete when payload[Fields.TurnId].AsText() is { } turn:
                // The duration is shown only when duration_ms is present; otherwise the detail is
                // null.
                var ms = payload[Fields.DurationMs].AsLong();
                log.Put(new CompactLine("end:" + turn, "end", "", null,
                    ms is { } elapsed ? CompactText.Duration(elapsed) : null,
                    false, true, null, null, null, null)); break;
            case Types.TurnAborted:
                // Keys on the turn id, falling back to the entry's timestamp. If both are missing,
                // concatenating null gives the key "aborted:", so all such aborts share one line.
                log.Put(new CompactLine("aborted:" + (payload[Fields.TurnId].AsText() ?? entry[Fields.Timestamp].AsText()),
                    "interrupted", "", null, null, false, true, null, null, null, null)); break;
        }
    }

    private static bool Wants(ReadOnlySpan<byte> line)
    {
        // Returns true on the first needle found anywhere in the line.
        foreach (var needle in Wanted)
            if (line.IndexOf(needle) >= 0) return true;
        return false;
    }

    private void ReadItem(JsonObject item, string id, CompactLog log)
    {
        // Item types not listed here put nothing.
        switch (item[Fields.Type].AsText())
        {
            case Types.UserMessage:
                Words(log, id, "prompt", CompactJson.Texts(item[Fields.Content])); break;
            case Types.AgentMessage:
                Words(log, id, "reply", CompactJson.Texts(item[Fields.Content]), final: IsFinal(item[Fields.Phase].AsText())); break;
            case Types.Reasoning:
                // Joins the string entries of summary_text with newlines and skips entries that
                // are not strings. A missing array yields an empty string, which Words then drops.
                Words(log, id, "thinking",
                    string.Join("\n", (item[Fields.SummaryText] as JsonArray)
                        ?.Select(s => s.AsText()).OfType<string>() ?? [])); break;
            case Types.Command:
                log.Put(CommandLine(item, id)); break;
            case Types.FileChange:
                FileLines(item, id, log); break;
            case Types.McpToolCall:
                var failed = item[Fields.Status].AsText() == Types.Failed;
                log.Put(new CompactLine(id, "tool", item[Fields.Server].AsText() + ": " + item[Fields.Tool].AsText(),
                    "MCP", failed ? Types.Failed : "done", failed, true, null, null, null, null)); break;
            // Only the web.search kind of Extension is shown; other kinds fall through and put
            // nothing.
            case Types.Extension when item[Fields.Kind].AsText() == Types.WebSearch:
                var queries = item[Fields.Action]?[Fields.Queries] is JsonArray array
                    ? array.Select(q => q.AsText()).OfType<string>().ToList()
                    : null;
                // The queries list wins when it is non-empty: ["a","b"] gives "a; b". Otherwise
                // the single query field is used, or an empty string.
                var search = queries is { Count: > 0 } ? string.Join("; ", queries) : item[Fields.Query].AsText() ?? "";
                log.Put(new CompactLine(id, "tool", CompactText.Cut(search, CompactText.MaxSubject), "Web", "searched",
                    false, true, null, null, null, null)); break;
        }
    }

    private static void Words(CompactLog log, string id, string kind, string? text, bool? final = null)
    {
        // Blank or whitespace text puts no line at all.
        if (!string.IsNullOrWhiteSpace(text)) log.Put(CompactText.Words(id, kind, text!, final));
    }

    /// <summary>
    /// Gives null for any phase other than the two known ones, so the reply is left neither final
    /// nor commentary.
    /// </summary>
    internal static bool? IsFinal(string? phase) => phase switch
    {
        Phases.FinalAnswer => true,
        Phases.Commentary => false,
        _ => null,
    };

    private CompactLine CommandLine(JsonObject item, string id)
    {
        // Only the first parsed_cmd object is used to classify the command.
        var parsed = (item[Fields.ParsedCmd] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        var command = CompactText.FirstLine(parsed?[Fields.Cmd].AsText(), CompactText.MaxSubject);
        var output = item[Fields.Output].AsText();
        var exit = item[Fields.ExitCode].AsLong();
        // The switch below gives read, search and list commands their own verbs and details. Any
        // other command takes its verb from the command text and its detail from the output.
        var path = CompactText.Relative(parsed?[Fields.Path].AsText(), _cwd);

        var (verb, text, detail) = parsed?[Fields.Type].AsText() switch
        {
            Parsed.Read => ("Read", path is { Length: > 0 } ? path : parsed?[Fields.Name].AsText() ?? command, CompactText.LineCount(CompactText.Lines(output))),
            Parsed.Search => ("Search", Searched(parsed?[Fields.Query].AsText(), path, command), CompactText.HitCount(CompactText.Entries(output))),
            Parsed.ListFiles => ("List", path is { Length: > 0 } ? path : command, CompactText.Count(CompactText.Entries(output), "entry", "entries")),
            _ => (CompactText.CommandVerb(command), command, CompactText.Output(command, output)),
        };
        // Any non-zero exit fails, except exit 1 from a search, which is treated as a normal
        // result. For example, exit 2 from a test shows CompactText.TestResult(output) if that
        // gives a value, else "exit 2". A missing exit code never counts as failed.
        var failed = exit is not null and not 0 && !(verb == "Search" && exit == 1);
        return new CompactLine(id, "tool", text, verb,
            failed ? (verb == "Test" ? CompactText.TestResult(output) : null) ?? "exit " + exit : detail,
            failed, true, null, null, null, null);
    }

    /// <summary>
    /// With query "foo" and path "src" this gives "\"foo\" in src". With no path it gives
    /// "\"foo\"", and with no query it gives the command.
    /// </summary>
    private static string? Searched(string? query, string path, string command) =>
        string.IsNullOrEmpty(query) ? command : path.Length > 0 ? "\"" + query + "\" in " + path : "\"" + query + "\"";

    private void FileLines(JsonObject item, string id, CompactLog log)
    {
        // changes is an object keyed by full path, one entry per file; anything else puts nothing.
        if (item[Fields.Changes] is not JsonObject changes) return;
        var failed = item[Fields.Status].AsText() == Types.Failed;
        foreach (var (fullPath, change) in changes)
        {
            var path = CompactText.Relative(fullPath, _cwd);
            // An added file counts the lines of its content, and a deleted one reads "deleted".
            // Anything else counts the lines of its unified diff, or reads "changed" when no
            // counts come back.
            var (verb, detail) = change?[Fields.Type].AsText() switch
            {
                Change.Add => ("Write", "new · " + CompactText.LineCount(CompactText.Lines(change?[Fields.Content].AsText()))),
                Change.Delete => ("Edit", "deleted"),
                _ => ("Edit", Counts(change?[Fields.UnifiedDiff].AsText()) ?? "changed"),
            };
            // The key joins the item id and the full path, so each file in one item gets its own
            // line. The item's failed status applies to every file.
            log.Put(new CompactLine(id + ":" + fullPath, "tool", path, verb, failed ? Types.Failed : detail,
                failed, true, null, null, null, null));
        }
    }

    private static string? Counts(string? diff)
    {
        // The added and removed counts from the diff are formatted by CompactText.Changes, which
        // may return null.
        var (added, removed) = CompactText.DiffCounts(diff);
        return CompactText.Changes(added, removed);
    }
}
