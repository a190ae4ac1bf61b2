/*
 * Turns a Claude tool call into a ClaudeCall, then, once the tool's result arrives, into one
 * finished CompactLine. Call uses Describe to pick a verb and a subject from the tool name and its
 * JSON input. Call also keeps the shell command, to-do progress and asked questions, but only for
 * the tools that carry them. Result reads the tool's structured details according to the call's
 * name and uses the terminal output only for shell commands. Where nothing more specific is found,
 * Result reports "done". The nested Input and Detail classes hold the JSON field names read from
 * the input and from the details.
 */
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Folds a Claude tool call and its result into one compact line: who asked, who answered.
/// </summary>
internal static class ClaudeToolLine
{
    // The MCP wire separator, not ours: "mcp__<server>__<tool>".
    private const string McpSeparator = "__";
    /// <summary>
    /// Status codes of 400 and up make a WebFetch line show "HTTP &lt;code&gt;" instead of
    /// "fetched"; for example, 404 shows "HTTP 404" and 302 shows "fetched".
    /// </summary>
    private const int HttpErrors = 400;

    public static ClaudeCall Call(string name, JsonObject? input, string? cwd)
    {
        var (verb, subject) = Describe(name, input, cwd);
        // Result copies the command, progress and questions from the call rather than reading the
        // input again, so they are worked out here, once, for the tools that use them.
        return new ClaudeCall(
            name,
            verb,
            subject,
            name is "Bash" or "PowerShell" ? input?[Input.Command].AsText() : null,
            name is "TodoWrite" ? TodoProgress(input) : null,
            name is "AskUserQuestion" ? QuestionsOf(input) : null);
    }

    /// <summary>
    /// Verb and subject are always defined: a tool that is not known here is shown by its
    /// own name.
    /// </summary>
    public static (string Verb, string Subject) Describe(string name, JsonObject? input, string? cwd)
    {
        // Every field is read up front whatever the tool is, and a missing field becomes "" (paths
        // are made relative to cwd), so each branch below yields non-null strings.
        var path = Rel(Input.FilePath);
        var search = input?[Input.Pattern].AsText() ?? "";
        var searchIn = Rel(Input.Path);
        var command = input?[Input.Command].AsText() ?? "";
        var url = input?[Input.Url].AsText() ?? "";
        var description = input?[Input.Description].AsText() ?? "";
        // A name that matches no case shows as "MCP" when it starts with "mcp__" and otherwise as
        // "Tool" with the raw name as subject; "Task" and "Agent" share the Agent row.
        return name switch
        {
            "Read" or "NotebookRead" => ("Read", path),
            "Grep" => ("Search", In($"\"{search}\"", searchIn)),
            "Glob" => ("List", In(search, searchIn)),
            "Edit" or "MultiEdit" => ("Edit", path),
            "NotebookEdit" => ("Edit", Rel(Input.NotebookPath)),
            "Write" => ("Write", path),
            "Bash" or "PowerShell" => (CompactText.CommandVerb(command), CompactText.FirstLine(command)),
            "WebFetch" => ("Web", url),
            "WebSearch" => ("Web", input?[Input.Query].AsText() ?? ""),
            "Task" or "Agent" => ("Agent", Subagent(input?[Input.SubagentType].AsText(), description)),
            "TodoWrite" => ("Plan", "to do list"),
            "ExitPlanMode" => ("Plan", "plan ready for you"),
            "AskUserQuestion" => ("Ask", FirstQuestion(input)),
            _ when name.StartsWith("mcp__", StringComparison.Ordinal) => ("MCP", McpName(name)),
            _ => ("Tool", name),
        };

        // Local function that captures input and cwd, so each path field goes through
        // CompactText.Relative in the same way.
        string Rel(string field) => CompactText.Relative(input?[field].AsText() ?? "", cwd);
    }

    /// <summary>
    /// What came back, from the structured block where the CLI gave one; the terminal
    /// output is only the fallback.
    /// </summary>
    public static CompactLine Result(string id, ClaudeCall call, JsonObject? details, string? output)
    {
        // Write can change this verb to "Edit" through the ref parameter when the write changed an
        // existing file rather than creating one.
        var what = call.Verb;
        var result = call.Name switch
        {
            "Read" or "NotebookRead" => details?[Detail.File]?[Detail.NumLines].AsLong() is { } lines ? CompactText.LineCount(lines) : null,
            "Grep" => SearchResult(details),
            "Glob" => details?[Detail.NumFiles].AsLong() is { } found ? CompactText.FileCount(found) : null,
            "Edit" or "NotebookEdit" or "MultiEdit" => PatchResult(details),
            "Write" => WriteResult(details, ref what),
            "Bash" or "PowerShell" => CommandResult(call.Command, details, output),
            "WebFetch" => details?[Detail.Code].AsLong() is { } code and >= HttpErrors ? $"HTTP {code}" : "fetched",
            "TodoWrite" => call.Progress,
            "AskUserQuestion" => AnswersOf(details),
            _ => null,
        };
        // Every line built here is done and not failed; a null result, from an unknown tool or
        // missing details, shows as "done".
        return new CompactLine(id, "tool", call.Subject, what, result ?? "done", Failed: false, Done: true, Questions: call.Questions);
    }

    /// <summary>The tool's own description of what it did, not a mirror of the terminal.</summary>
    private static string? CommandResult(string? command, JsonObject? details, string? output) =>
        details is not null && details[Detail.Interrupted].AsBool() == true
            ? "stopped"
            : CompactText.Output(command ?? "", details?[Detail.Stdout].AsText() ?? output);

    private static string? SearchResult(JsonObject? details)
    {
        if (details is null)
            return null;
        // In "files_with_matches" mode Grep reports a file count; in any other mode numLines is
        // shown as a hit count. A missing count gives null, so the line reads "done".
        return details[Detail.Mode].AsText() == Detail.FilesMode
            ? details[Detail.NumFiles].AsLong() is { } files ? CompactText.FileCount(files) : null
            : details[Detail.NumLines].AsLong() is { } hits ? CompactText.HitCount(hits) : null;
    }

    private static string? PatchResult(JsonObject? details)
    {
        if (details?[Detail.StructuredPatch] is not JsonArray patch)
            return null;
        var added = 0;
        var removed = 0;
        // Each hunk in structuredPatch holds a "lines" array; a hunk without one adds nothing, and
        // entries that are not objects are skipped.
        foreach (var line in patch.OfType<JsonObject>().SelectMany(h =>
            (h[Detail.Lines] as JsonArray)?.Select(l => l.AsText()) ?? []))
        {
            // Context lines, which start with neither sign, are ignored; for example, ["+a","-b","
            // c","+d"] gives 2 added and 1 removed.
            if (line?.StartsWith('+') == true)
                added++;
            else if (line?.StartsWith('-') == true)
                removed++;
        }
        return CompactText.Changes(added, removed);
    }

    private static string? WriteResult(JsonObject? details, ref string verb)
    {
        // Only type "create" shows "new · " with the content's line count; any other type is
        // treated as an edit of an existing file.
        if (details?[Detail.Type].AsText() == Detail.Create)
            return "new · " + CompactText.LineCount(CompactText.Lines(details[Detail.Content].AsText()));
        // The verb changes so the line reads as an Edit that carries the patch's counts.
        verb = "Edit";
        return PatchResult(details);
    }

    /// <summary>The questions the tool carried unchanged, its options included.</summary>
    private static List<Messaging.CompactQuestion>? QuestionsOf(JsonObject? input)
    {
        // Options with an empty label are dropped first, then questions with no text or with no
        // remaining option, so a question whose options all lack labels disappears too.
        List<Messaging.CompactQuestion>? questions = input?[Input.Questions] is JsonArray list
            ? list.OfType<JsonObject>().Select(q =>
            {
                List<Messaging.CompactOption>? options = q[Input.Options] is JsonArray choices
                    ? choices.OfType<JsonObject>()
                        .Select(o => new Messaging.CompactOption(
                            o[Input.Label].AsText() ?? "",
                            o[Input.Description].AsText()))
                        .Where(o => o.Label.Length > 0)
                        .ToList()
                    : null;
                return new Messaging.CompactQuestion(
                    q[Input.Question].AsText() ?? "",
                    q[Input.Header].AsText(),
                    q[Input.MultiSelect].AsBool() == true,
                    options ?? []);
            })
            .Where(q => q.Question.Length > 0 && q.Options.Count > 0)
            .ToList()
            : null;
        // An empty list becomes null, so the call and its line carry no questions instead of an
        // empty list.
        return questions is { Count: > 0 } ? questions : null;
    }

    /// <summary>The answers the tool wrote back: question text to chosen label.</summary>
    private static string? AnswersOf(JsonObject? details)
    {
        // Only answer values that read as text are kept, in the object's order; they are then
        // joined with ", " and cut to CompactText.MaxSubject.
        var answers = (details?[Detail.Answers] as JsonObject)
            ?.Select(a => a.Value.AsText())
            .OfType<string>()
            .ToList();
        return answers is { Count: > 0 } ? CompactText.Cut(string.Join(", ", answers), CompactText.MaxSubject) : null;
    }

    /// <summary>
    /// Only the first line of the first question becomes the subject; when questions are missing,
    /// FirstLine receives null.
    /// </summary>
    private static string FirstQuestion(JsonObject? input) =>
        CompactText.FirstLine((input?[Input.Questions] as JsonArray)?.OfType<JsonObject>().FirstOrDefault()?[Input.Question].AsText());

    private static string? TodoProgress(JsonObject? input)
    {
        if (input?[Input.Todos] is not JsonArray todos || todos.Count is 0)
            return null;
        var done = todos.OfType<JsonObject>().Count(t => t[Input.Status].AsText() == Detail.Completed);
        return $"{done} of {todos.Count}";
    }

    /// <summary>
    /// For example, In("\"foo\"", "src") gives "\"foo\" in src"; an empty location leaves the
    /// pattern alone.
    /// </summary>
    private static string In(string what, string where) => where.Length > 0 ? $"{what} in {where}" : what;

    /// <summary>
    /// Both parts join as "type: description"; either one alone is shown by itself, and both empty
    /// give "".
    /// </summary>
    private static string Subagent(string? type, string description)
        => !string.IsNullOrEmpty(type)
            ? (!string.IsNullOrEmpty(description) ? $"{type}: {description}" : type)
            : description;

    private static string McpName(string name)
    {
        // For example, "mcp__files__read" gives "files: read"; only the first separator splits, so
        // "mcp__a__b__c" gives "a: b__c", and a name with no further separator is shown whole.
        var inner = name["mcp__".Length..];
        var at = inner.IndexOf(McpSeparator, StringComparison.Ordinal);
        return at < 0 ? inner : inner[..at] + ": " + inner[(at + McpSeparator.Length)..];
    }

    /// <summary>
    /// Field names read from the tool's input object.
    /// </summary>
    private static class Input
    {
        public const string Command = "command";
        public const string FilePath = "file_path";
        public const string NotebookPath = "notebook_path";
        public const string Path = "path";
        public const string Pattern = "pattern";
        public const string Url = "url";
        public const string Query = "query";
        public const string Description = "description";
        public const string SubagentType = "subagent_type";
        public const string Questions = "questions";
        public const string Question = "question";
        public const string Header = "header";
        public const string MultiSelect = "multiSelect";
        public const string Options = "options";
        public const string Label = "label";
        public const string Todos = "todos";
        public const string Status = "status";
    }

    /// <summary>
    /// Field names and values read from the result details the CLI returned.
    /// </summary>
    private static class Detail
    {
        public const string File = "file";
        public const string NumLines = "numLines";
        public const string NumFiles = "numFiles";
        public const string Mode = "mode";
        public const string StructuredPatch = "structuredPatch";
        public const string Lines = "lines";
        public const string Type = "type";
        public const string Content = "content";
        public const string Stdout = "stdout";
        public const string Interrupted = "interrupted";
        public const string Code = "code";
        public const string Create = "create";
        public const string FilesMode = "files_with_matches";
        public const string Completed = "completed";
        public const string Answers = "answers";
    }
}
