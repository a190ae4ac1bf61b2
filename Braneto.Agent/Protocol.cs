using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Shared;

namespace Braneto.Agent;

/// <summary>
/// The hook wire protocol: turns a hook's stdin JSON into the messages the app reads, and sends them
/// over the app's named pipe.
/// </summary>
internal static partial class Protocol
{
    private const string DirGroup = "dir";
    public const string PaneVariable = "BRANETO_PANE_ID";
    public const string PipeVariable = "BRANETO_PIPE";
    public const string SettingsVariable = "BRANETO_AGENT_SETTINGS";
    public const string ShimVariable = "BRANETO_AGENT_SHIM";
    public const string HookProgramVariable = "BRANETO_HOOK_EXE";

    public const int Version = 1;
    private const int MaxId = 100;
    private const int MaxError = 200;
    public const int MaxMessage = 500;
    public const int MaxPath = 1000;
    /// <summary>Cap on each edit text (and the original-file snapshot) carried over: 8 MiB.</summary>
    public const int MaxEditChars = 8 * 1024 * 1024;

    /// <summary>How many folders one command names, at most.</summary>
    public const int MaxFolders = 10;
    private const int MaxCommandLook = 2000;
    private const int MaxProgram = 40;
    private const int MaxPattern = 40;
    private const int MaxSubagentType = 60;
    private const int MaxCellId = 200;
    private const int MaxEditMode = 20;
    private const int MaxPrompt = 4000;
    private const string Ellipsis = "…";

    /// <summary>
    /// The folders a shell command names: each path-like token (see <see cref="CommandPath"/>) folds to its
    /// folder when its leaf looks like a file name (a dot in it, bar <c>.</c> and <c>..</c>), and stays whole
    /// otherwise. A relative folder is joined to the target of the first <c>cd</c> (see
    /// <see cref="ChangeDirectory"/>). Duplicates (case-insensitively) and folders longer than
    /// <see cref="MaxPath"/> are skipped; at most <see cref="MaxFolders"/> are returned.
    /// </summary>
    public static List<string> CommandFolders(string command)
    {
        var folders = new List<string>();
        if (string.IsNullOrEmpty(command))
        {
            return folders;
        }
        var cdMatch = ChangeDirectory().Match(command);
        var changed = (cdMatch.Success) ? cdMatch.Groups[DirGroup].Value : null;
        foreach (Match match in CommandPath().Matches(command))
        {
            var raw = match.Value.TrimEnd('.', ',', ';', ':');
            var slash = Math.Max(raw.LastIndexOf('\\'), raw.LastIndexOf('/'));
            var leaf = raw[(slash + 1)..];
            var keep = !leaf.Contains('.') || DotFolders.Contains(leaf);
            var folder = keep ? raw : (slash > 0) ? raw[..slash] : (slash == 0) ? raw[..1] : ".";
            if (changed != null && !Rooted(folder)) ///  joined to the leading cd
            {
                folder = (folder == ".") ? changed : $"{changed.TrimEnd('/', '\\')}/{folder}";
            }
            if (folder.Length > 0
                && (folder.Length <= MaxPath
                    && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase)))
            {
                folders.Add(folder);
            }
            if (folders.Count == MaxFolders)
            {
                break;
            }
        }
        return folders;
    }

    /// <summary>
    /// The folders a Codex <c>apply_patch</c> names: the folder of each <c>*** Add|Update|Delete File:</c>
    /// and <c>*** Move to:</c> path.
    /// </summary>
    public static List<string> PatchFolders(string patch)
    {
        var folders = new List<string>();
        foreach (Match match in PatchFile().Matches(patch ?? ""))
        {
            var path = match.Groups[DirGroup].Value.Trim();
            var slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            var folder = (slash > 0) ? path[..slash] : (slash == 0) ? path[..1] : ".";
            if (folder.Length <= MaxPath && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                folders.Add(folder);
            }
            if (folders.Count == MaxFolders)
            {
                break;
            }
        }
        return folders;
    }

    [GeneratedRegex(@"^\*\*\* (?:Add File|Update File|Delete File|Move to): (?<dir>.+?)\r?$", RegexOptions.Multiline)]
    private static partial Regex PatchFile();

    private static bool Rooted(string path)
    {
        return path.Length >= 2 && path[1] == ':' || path.StartsWith('/') || path.StartsWith('\\') || path.StartsWith('~');
    }

    /// <summary>
    /// A command line's paths (see <see cref="CommandFolders"/>): drive paths (<c>C:\A</c>), drive-letter
    /// Unix paths (<c>/c/A</c>), <c>~</c> paths, rooted Unix paths (<c>/tmp/x</c>), paths behind
    /// <c>./</c> or <c>../</c>, and bare names that end in a dot and a short extension.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\w$-])(?:[A-Za-z]:[\\/]|/[a-zA-Z]/|~[\\/]|\.{1,2}[\\/]|/(?=[\w.@-]{2}))?(?:[\w.@-]+[\\/])*[\w@-][\w.@-]*\.[A-Za-z0-9]{1,10}(?![\w(])|(?<![\w$-])(?:[A-Za-z]:[\\/]|/[a-zA-Z]/|~[\\/]|/(?=[\w.@-]{2}))(?:[\w.@-]+[\\/])*[\w.@-]*"
    )]
    private static partial Regex CommandPath();

    /// <summary>
    /// The folder a <c>cd</c> moves to (<see cref="CommandFolders"/>): <c>cd path</c>, <c>pushd</c>,
    /// <c>Set-Location -Path 'p'</c> and the <c>-LiteralPath</c> form, at the start of a statement.
    /// Only the first one is used; relative folders are joined to it.
    /// </summary>
    [GeneratedRegex(@"(?:^|[;&|(]\s*)(?:cd|pushd|Set-Location|Push-Location|sl)\s+(?:-(?:Literal)?Path\s+)?(['""]?)(?<dir>[^'""\s;&|)]+)\1", RegexOptions.IgnoreCase)]
    private static partial Regex ChangeDirectory();

    /// <summary>Builds the wire message for a hook event from the hook's stdin JSON; the agent is named
    /// only when it isn't Claude.</summary>
    public static string Message(string paneId, string hookEvent, string payloadJson, string agent = "claude")
    {
        var payload = Parse(payloadJson);
        var tool = Text(payload, Payload.ToolName, MaxId);
        var message = new JsonObject
        {
            ["v"] = Version,
            ["pane"] = paneId,
            ["event"] = hookEvent,
            ["session"] = Text(payload, Payload.SessionId, MaxId),
            ["tool"] = tool,
            ["message"] = Text(payload, Payload.Message, MaxMessage) ?? Text(payload, Payload.LastAssistantMessage, MaxMessage),
            ["reason"] = Text(payload, Payload.Reason, MaxId) ?? Text(payload, Payload.Error, MaxError),
        };
        if (agent != "claude")
        {
            message["agent"] = agent;
        }
        var agentId = Text(payload, Payload.AgentId, MaxId);
        if (agentId != null)
        {
            message["agentId"] = agentId;
            message["agentType"] = Text(payload, Payload.AgentType, MaxId);
            if (hookEvent == "SubagentStop")
            {
                message["transcript"] = Text(payload, Payload.AgentTranscriptPath, MaxPath, cut: false);
            }
        }
        var pre = hookEvent == "PreToolUse";
        var toolEvent = pre || hookEvent == "PostToolUse";
        if (toolEvent)
        {
            if (tool == "Agent" || tool == "Task") ///  a subagent launched, or one returned
            {
                AddAgentCall(message, payload);
            }
        }
        if (pre)
        {
            /// The target rides on PreToolUse only.
            var target = ActivityTarget(payload);
            if (target != null)
            {
                message["target"] = target;
            }
        }
        /// Files and folders ride on both tool events
        if (toolEvent)
        {
            AddFiles(message, payload, tool);
        }
        AddSessionFields(message, payload, hookEvent);
        return message.ToJsonString();
    }

    /// <summary>A session's own fields: the folder a session starts in (unless it restarts after a compact
    /// or a clear), and the prompt a user submits.</summary>
    private static void AddSessionFields(JsonObject message, JsonObject? payload, string hookEvent)
    {
        if (hookEvent == "SessionStart" && Text(payload, Payload.Source, MaxId) is not ("compact" or "clear"))
        {
            message["folder"] = Text(payload, Payload.Cwd, MaxPath, cut: false);
            return;
        }
        if (hookEvent == "UserPromptSubmit")
        {
            message["prompt"] = Text(payload, Payload.Prompt, MaxPrompt);
        }
    }

    /// <summary>A subagent call's own fields: its tool-use id, what it was asked for (description, type,
    /// whether it runs in the background) and, from the call's response, the id of the subagent it
    /// launched.</summary>
    private static void AddAgentCall(JsonObject message, JsonObject? payload)
    {
        var input = payload?[Payload.ToolInput] as JsonObject;
        message["toolUseId"] = Text(payload, Payload.ToolUseId, MaxId);
        message["description"] = Text(input, Input.Description, MaxId);
        message["subagentType"] = Text(input, Input.SubagentType, MaxId);
        message["background"] = (input?[Input.RunInBackground] as JsonValue)?.TryGetValue<bool>(out var background) is true && background;
        message["launchedId"] = Text(payload?[Payload.ToolResponse] as JsonObject, Payload.LaunchedAgentId, MaxId);
    }

    /// <summary>Fills a message with the file a text edit touches and its working directory; for other
    /// watched tools, with the working directory and the folders the call names (Bash/PowerShell:
    /// <see cref="CommandFolders"/>; apply_patch: <see cref="PatchFolders"/>).</summary>
    private static void AddFiles(JsonObject message, JsonObject? payload, string? tool)
    {
        var file = EditFile(payload);
        if (file != null)
        {
            message["file"] = file;
            message["cwd"] = Text(payload, Payload.Cwd, MaxPath, cut: false);
            return;
        }
        if (tool != null && ClaudeTools.WatchedTools.Contains(tool))
        {
            message["cwd"] = Text(payload, Payload.Cwd, MaxPath, cut: false);
            var command = Text(payload?[Payload.ToolInput] as JsonObject, Input.Command, int.MaxValue);
            var folders = (tool == "apply_patch") ? PatchFolders(command!) : CommandFolders(command!);
            if (folders.Count > 0)
            {
                message["dirs"] = new JsonArray(folders.Select(folder => (JsonNode)folder).ToArray());
            }
        }
    }

    /// <summary>
    /// Leaves that hold a dot but name a folder, not a file: <c>.</c> and <c>..</c>.
    /// </summary>
    private static readonly string[] DotFolders = [".", ".."];

    /// <summary>The line an Activity display shows for a tool call — its command head, search pattern,
    /// what it reads, or the subagent type — or null when the tool has no such line.</summary>
    public static string? ActivityTarget(JsonObject? payload)
    {
        var input = payload?[Payload.ToolInput] as JsonObject;
        return Text(payload, Payload.ToolName, MaxId) switch
        {
            "Bash" or "PowerShell" => RuleHead(Text(input, Input.Command, MaxCommandLook)),
            "Read" or "NotebookRead" => Text(input, Input.FilePath, MaxPath, cut: false) ?? Text(input, Input.NotebookPath, MaxPath, cut: false),
            "Grep" or "Glob" => Text(input, Input.Pattern, MaxPattern),
            "Task" or "Agent" => Text(input, Input.SubagentType, MaxSubagentType),
            _ => null,
        };
    }

    /// <summary>A shell line's head: its first word, cut at a command separator and at
    /// <see cref="MaxProgram"/> characters; null when there is none.
    /// </summary>
    private static string? RuleHead(string? command)
    {
        var head = command?.TrimStart().Split([' ', '\t', '\n', '\r', ';', '|', '&'], 2)[0];
        return head is { Length: > 0 } ? (head.Length > MaxProgram) ? head[..MaxProgram] : head : null;
    }

    /// <summary>
    /// Builds the "Edit" message for a text edit: the edit's texts from the call (see <see cref="EditBody"/>)
    /// and the original file from the call's response, when it carries one. Texts longer than
    /// <paramref name="maxChars"/> are left out and flag <c>truncated</c> instead.
    /// </summary>
    public static string EditMessage(string paneId, string payloadJson, int maxChars = MaxEditChars)
    {
        var payload = Parse(payloadJson);
        var texts = new EditTexts(maxChars);
        var body = EditBody(payload, texts);
        body["original"] = texts.Full(payload?[Payload.ToolResponse] as JsonObject, Payload.OriginalFile);
        body["truncated"] = texts.Truncated;
        return new JsonObject
        {
            ["v"] = Version,
            ["pane"] = paneId,
            ["event"] = "Edit",
            ["session"] = Text(payload, Payload.SessionId, MaxId),
            ["tool"] = Text(payload, Payload.ToolName, MaxId),
            ["file"] = EditFile(payload),
            ["cwd"] = Text(payload, Payload.Cwd, MaxPath),
            ["edit"] = body,
        }.ToJsonString();
    }

    /// <summary>
    /// What one tool call's input contributes to an edit, per tool: Edit and MultiEdit their changes,
    /// Write its content, NotebookEdit its cell, new source and edit mode. Texts over the cap are left out.
    /// </summary>
    private static JsonObject EditBody(JsonObject? payload, EditTexts texts)
    {
        var input = payload?[Payload.ToolInput] as JsonObject;
        var body = new JsonObject();
        switch (Text(payload, Payload.ToolName, MaxId))
        {
            case "Edit":
                body["edits"] = new JsonArray(texts.Change(input));
                break;
            case "MultiEdit":
            {
                var list = new JsonArray();
                foreach (var item in (input?[Input.Edits] as JsonArray) ?? [])
                {
                    list.Add(texts.Change(item as JsonObject));
                }
                body["edits"] = list;
                break;
            }
            case "Write":
                body["content"] = texts.Full(input, Input.Content);
                break;
            case "NotebookEdit":
                body["cellId"] = Text(input, Input.CellId, MaxCellId);
                body["newSource"] = texts.Full(input, Input.NewSource);
                body["editMode"] = Text(input, Input.EditMode, MaxEditMode);
                break;
        }
        return body;
    }

    /// <summary>Gathers the texts an edit message carries, against the cap: a text over it is left out
    /// and sets <see cref="Truncated"/>.</summary>
    private sealed class EditTexts(int maxChars)
    {
        public bool Truncated { get; private set; }

        public string? Full(JsonObject? from, string name)
        {
            if (from?[name] is not JsonValue value || !value.TryGetValue<string>(out var text))
            {
                return null;
            }
            if (text.Length <= maxChars)
            {
                return text;
            }
            Truncated = true;
            return null;
        }

        public JsonObject Change(JsonObject? item) => new()
        {
            ["old"] = Full(item, Input.OldString),
            ["new"] = Full(item, Input.NewString),
            ["replaceAll"] = (item?[Input.ReplaceAll] as JsonValue)?.TryGetValue<bool>(out var all) is true && all,
        };
    }

    /// <summary>The file a text edit touches — file_path, or notebook_path on a notebook edit —
    /// or null for a tool or input the app would show no edit for.</summary>
    private static string? EditFile(JsonObject? payload)
    {
        var tool = Text(payload, Payload.ToolName, MaxId);
        if (tool == null || !ClaudeTools.EditTools.Contains(tool))
        {
            return null;
        }
        var input = payload?[Payload.ToolInput] as JsonObject;
        return Text(input, Input.FilePath, MaxPath, cut: false) ?? Text(input, Input.NotebookPath, MaxPath, cut: false);
    }

    /// <summary>
    /// Whether a Codex hook payload speaks for a subagent: it names an agent_id.
    /// </summary>
    public static bool IsCodexSubagent(string payloadJson)
    {
        return Text(Parse(payloadJson), Payload.AgentId, MaxId) != null;
    }

    private static JsonObject? Parse(string json)
    {
        try
        {
            return (string.IsNullOrWhiteSpace(json)) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonObject? payload, string name, int max, bool cut = true)
    {
        if (payload?[name] is not JsonValue value || !value.TryGetValue<string>(out var text) || text.Length <= 0)
        {
            return null;
        }
        if (text.Length <= max)
        {
            return text;
        }
        return (cut) ? text[..max] + Ellipsis : null;
    }

    /// <summary>
    /// The field names of the payload a hook command receives on stdin.
    /// </summary>
    private static class Payload
    {
        public const string SessionId = "session_id";
        public const string ToolName = "tool_name";
        public const string ToolInput = "tool_input";
        public const string ToolResponse = "tool_response";
        public const string ToolUseId = "tool_use_id";
        public const string Message = "message";
        public const string LastAssistantMessage = "last_assistant_message";
        public const string Prompt = "prompt";
        public const string Reason = "reason";
        public const string Error = "error";
        public const string AgentId = "agent_id"; ///  a subagent, set when the hook talks for one
        public const string AgentType = "agent_type";
        public const string AgentTranscriptPath = "agent_transcript_path";
        public const string Cwd = "cwd";
        public const string Source = "source"; ///  SessionStart's
        public const string OriginalFile = "originalFile"; ///  a write's response, carrying the pre-edit text
        public const string LaunchedAgentId = "agentId"; ///  an Agent call's returned id
    }

    /// <summary>The tool_input names a call's fields are read from, per tool.</summary>
    private static class Input
    {
        public const string Command = "command";
        public const string FilePath = "file_path";
        public const string NotebookPath = "notebook_path";
        public const string Pattern = "pattern";
        public const string Description = "description";
        public const string SubagentType = "subagent_type";
        public const string RunInBackground = "run_in_background";
        public const string Edits = "edits";
        public const string OldString = "old_string";
        public const string NewString = "new_string";
        public const string ReplaceAll = "replace_all";
        public const string Content = "content"; ///  Write's, the file's new content whole
        public const string CellId = "cell_id";
        public const string NewSource = "new_source";
        public const string EditMode = "edit_mode";
    }

    /// <summary>
    /// Writes one message to the named pipe and reads back the reply line. Returns null when there's no
    /// listener or no reply within the timeout — the caller then passes the event over in silence.
    /// </summary>
    public static string? Send(string pipeName, string message, TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            var bytes = System.Text.Encoding.UTF8.GetBytes(message + "\n");
            pipe.WriteAsync(bytes, cancel.Token).AsTask().GetAwaiter().GetResult();
            pipe.FlushAsync(cancel.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8);
            return reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult(); ///  waits for the reply
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
        {
            return null; ///  no listener, or the reply missed — the caller hands the event over in silence
        }
    }
}
