using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Braneto.Desktop;

/// <summary>Versioned agent-hook protocol: the desktop owns the pipe and the pipe file,
/// and bundled hook helpers emit JSON lines.</summary>
internal sealed class AgentHooks : IDisposable
{
    /// <summary>Current protocol and settings version.</summary>
    public const int Version = 1;

    private const int Kb = 1024;
    private const int MaxLine = 64 * Kb;
    private const int FirstRead = 16 * Kb;
    private const int KindCheckAt = 256;
    private const int KindWindow = 512;
    private const string AgentFolder = "agent";
    private const int MaxRemoteEvent = 40;
    private const double MaxPercent = 100;
    private const int MaxEditLine = 40 * Kb * Kb;
    private const int MaxRemoteReport = 16 * Kb;
    private static readonly TimeSpan EditReadTime = TimeSpan.FromSeconds(5);
    private static readonly string EditMark = "\"event\":\"Edit\"";

    /// <summary>Report fields that only describe the local machine; dropped from remote events.</summary>
    private static readonly string[] LocalOnly =
        ["file", "cwd", "dirs", "limits", "context", "cost", "transcript"];

    /// <summary>Application bundle directory for the pre-built agent helpers.</summary>
    public static string AgentDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "agent");

    private static readonly TimeSpan ListenRetry = TimeSpan.FromSeconds(1);

    private readonly CancellationTokenSource _stop = new();
    private readonly Func<AgentEvent, HookReply> _received;
    private readonly Func<JsonObject, Task<JsonObject>>? _api;
    private readonly Action<EditContent>? _edit;

    /// <summary>Hook-helper executable path in the application bundle.</summary>
    public static string HookExe => Path.Combine(AgentDirectory, AppPaths.Exe("braneto-hook"));

    /// <summary>The hook helper's words before the agent and the event: <c>hook 1</c>.</summary>
    public static string EventArgument { get; } = $"{Shared.HookCommands.Hook} {Version}";

    /// <summary>The hook helper's words for Claude's status line: <c>statusline 1</c>.</summary>
    public static string StatusEventArgument { get; } = $"{Shared.HookCommands.StatusLine} {Version}";

    /// <summary>The agent word of Claude's hooks.</summary>
    public const string Claude = Shared.AgentKinds.Claude;

    /// <summary>Claude settings path referenced by launched terminals.</summary>
    public static string ClaudeSettingsPath =>
        Path.Combine(AppPaths.DataDirectory, AgentFolder, "claude-settings.json");

    /// <summary>MCP registry path referenced by Claude settings.</summary>
    public static string ClaudeMcpPath =>
        Path.Combine(AppPaths.DataDirectory, AgentFolder, "claude-mcp.json");

    /// <remarks>
    /// <paramref name="received"/> reports whether the desktop tracks the pane.
    /// <paramref name="pipeName"/> replaces this process's own pipe name when given.
    /// </remarks>
    public AgentHooks(
        Func<AgentEvent, HookReply> received,
        string? pipeName = null,
        Func<JsonObject, Task<JsonObject>>? api = null,
        Action<EditContent>? edit = null)
    {
        _received = received;
        _api = api;
        _edit = edit;
        PipeName = PipeFor(pipeName);
        Task.Run(AcceptAsync);
    }

    /// <summary>Uses the fixed name when given, otherwise this process's unique pipe name.</summary>
    public static string PipeFor(string? fixedName) =>
        fixedName ?? Shared.PipeNames.ForProcess(Environment.ProcessId);

    /// <summary>Compatibility constructor whose callback only answers tracked or not.</summary>
    public AgentHooks(
        Func<AgentEvent, bool> received,
        string? pipeName = null,
        Func<JsonObject, Task<JsonObject>>? api = null)
        : this(e => received(e) ? HookReply.Ok : HookReply.Unknown, pipeName, api)
    {
    }

    /// <summary>Pipe passed to hook helpers.</summary>
    public string PipeName { get; }

    /// <summary>The pane state an event implies, or null when it leaves the state as it was.</summary>
    public static string? StateFor(AgentEvent e) => e.Event switch
    {
        "SessionStart" or "Interrupt" => "idle",
        "PreToolUse" when e.Tool == "AskUserQuestion" => "needs-input",
        "PreToolUse" or "PreCompact" or "UserPromptSubmit" or "PostToolUse" => "working",
        "PermissionRequest" => "needs-input",
        "Stop" => "done",
        "StopFailure" => "error",
        "SessionEnd" => "exited",
        _ => null,
    };

    /// <summary>An event relayed from another host: the hook name and its base64 JSON
    /// report. A report that does not decode is replaced by an empty one, and fields
    /// that only describe the local machine are dropped before parsing.</summary>
    public static AgentEvent? ParseRemote(string pane, string? hookEvent, string? base64)
    {
        if (string.IsNullOrEmpty(hookEvent) || hookEvent.Length > MaxRemoteEvent ||
            !hookEvent.All(char.IsAsciiLetter) || base64 is null || base64.Length > MaxRemoteReport)
        {
            return null;
        }
        JsonObject message;
        try
        {
            message = base64.Length > 0 &&
                      JsonNode.Parse(Convert.FromBase64String(base64)) is JsonObject report
                ? report
                : new JsonObject();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            message = new JsonObject();
        }
        foreach (var name in LocalOnly) message.Remove(name);
        message["v"] = Version;
        message["pane"] = pane;
        message["event"] = hookEvent;
        return Parse(message.ToJsonString());
    }

    /// <summary>Serves desktop requests until stopped: each named-pipe instance
    /// accepts one connection, and a new instance is created before handling it.</summary>
    /// <remarks>
    /// ConfigureAwait(false) on every await: this loop spends its life awaiting.
    /// </remarks>
    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(
                    PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
                return;
            }
            // A failed listen (another endpoint of this pipe, a full table) would
            // otherwise spin a core flat out.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
                try { await Task.Delay(ListenRetry, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            _ = Task.Run(() => HandleAsync(server));
        }
    }

    private async Task HandleAsync(NamedPipeServerStream server)
    {
        await using var stream = server.ConfigureAwait(false);
        try
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // Read deadline, not cancel-on-connect: a helper that connects and
            // goes silent would otherwise tie us up until the desktop quits.
            cancel.CancelAfter(Shared.PipeTimeouts.Read);
            var line = await ReadLineAsync(server, cancel).ConfigureAwait(false);
            // An API request can take longer than the read deadline, so it gets
            // a deadline of its own.
            string reply;
            var request = ApiRequest(line);
            if (request is not null && _api is { } api)
            {
                cancel.CancelAfter(Shared.PipeTimeouts.ForApi(request["api"]?.ToString()));
                reply = (await api(request).ConfigureAwait(false)).ToJsonString();
            }
            else if (ParseEdit(line) is { } edit)
            {
                // Showing the redline is fire-and-forget — the helper does not wait for it.
                _edit?.Invoke(edit);
                reply = "{\"ok\":true}";
            }
            else
            {
                var e = Parse(line);
                reply = (e is null ? HookReply.Unknown : _received(e)) switch
                {
                    HookReply.Ok => "{\"ok\":true}",
                    HookReply.SendEdit => "{\"ok\":true,\"send\":\"edit\"}",
                    _ => "{\"ok\":false}",
                };
            }
            await server.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"), cancel.Token)
                .ConfigureAwait(false);
            await server.FlushAsync(cancel.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or ObjectDisposedException)
        {
            // Disconnecting mid-write, an over-long or unterminated line, or the
            // server going away.
        }
    }

    /// <summary>Reads one newline-terminated line of bytes and decodes the whole line
    /// at once. Lines over 64 KB are rejected, except an edit event, recognised in the
    /// first bytes, which may run to 40 MB under its own shorter read deadline. A peer
    /// that connects and goes silent is cut off by <paramref name="cancel"/> rather
    /// than held forever.</summary>
    private static async Task<string?> ReadLineAsync(
        Stream stream, CancellationTokenSource cancel)
    {
        var buffer = new byte[FirstRead];
        var length = 0;
        var max = MaxLine;
        var checkedKind = false;
        while (true)
        {
            if (length == buffer.Length)
            {
                if (length >= max) return null;
                Array.Resize(ref buffer, Math.Min(buffer.Length * 2, max));
            }
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancel.Token)
                .ConfigureAwait(false);
            if (read == 0) return length < max ? Encoding.UTF8.GetString(buffer, 0, length) : null;
            var terminator = Array.IndexOf(buffer, (byte)'\n', length, read);
            length += read;
            if (terminator >= 0) return Encoding.UTF8.GetString(buffer, 0, terminator);
            if (!checkedKind && length >= KindCheckAt)
            {
                checkedKind = true;
                if (Encoding.UTF8.GetString(buffer, 0, Math.Min(length, KindWindow))
                    .Contains(EditMark, StringComparison.Ordinal))
                {
                    max = MaxEditLine;
                    cancel.CancelAfter(EditReadTime);
                }
            }
        }
    }

    /// <summary>A request for data the desktop owns: a line of the current version
    /// that names an api, else null.</summary>
    public static JsonObject? ApiRequest(string? line)
    {
        try
        {
            return JsonNode.Parse(line ?? "") is JsonObject message && IsThisVersion(message) &&
                   Text(message, "api") is not null
                ? message : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Each field is read independently and dropped when it does not decode.
    /// A line is rejected when it is not an object, has the wrong version, or lacks a
    /// pane or an event.</summary>
    public static AgentEvent? Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            if (JsonNode.Parse(line) is not JsonObject message || !IsThisVersion(message) ||
                Text(message, "pane") is not { } pane || Text(message, "event") is not { } currentEvent)
            {
                return null;
            }
            return new(
                pane, currentEvent, Text(message, "session"),
                Text(message, "tool"), Text(message, "message"),
                Text(message, "reason"), Text(message, "file"), Text(message, "cwd"),
                Folders(message), Text(message, "target"), SubagentOf(message), StatusOf(message),
                Text(message, "folder"),
                // A prompt this long is not kept.
                Text(message, "prompt") is { Length: <= 4001 } prompt ? prompt : null,
                Text(message, "agent") == "codex" ? "codex" : "claude");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>A hook line that describes an edit: the pane, the file, and the
    /// replacements or content the agent would write. Texts are kept raw.</summary>
    public static EditContent? ParseEdit(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            if (JsonNode.Parse(line) is not JsonObject message || !IsThisVersion(message) ||
                Text(message, "event") != "Edit" ||
                Text(message, "pane") is not { } pane || Text(message, "file") is not { } file ||
                message["edit"] is not JsonObject payload)
            {
                return null;
            }
            var edits = new List<EditReplace>();
            foreach (var node in payload["edits"] as JsonArray ?? new JsonArray())
            {
                if (node is not JsonObject edit) continue;
                edits.Add(new(Raw(edit, "old"), Raw(edit, "new"), Flag(edit, "replaceAll")));
            }
            return new(
                pane, Text(message, "session"), Text(message, "tool"), file,
                Text(message, "cwd"), edits, Raw(payload, "content"), Raw(payload, "newSource"),
                Raw(payload, "original"), Flag(payload, "truncated"));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The pane's context window; null when the used percentage or a positive
    /// size does not decode.</summary>
    static ContextFigures? Context(JsonObject message)
    {
        if (message["context"] is not JsonObject context ||
            FiniteNumber(context["used"]) is not { } used || FiniteNumber(context["size"]) is not { } size ||
            size <= 0) return null;
        return new(Math.Clamp(used, 0, MaxPercent), (long)size,
            FiniteNumber(context["tokens"]) is { } tokens ? (long)tokens : null);
    }

    /// <summary>Both windows; a window that does not decode stays absent.</summary>
    static PlanLimits? Limits(JsonObject message)
    {
        return message["limits"] is not JsonObject limits
            ? null
            : new(Window(limits["fiveHour"]), Window(limits["sevenDay"]));
    }

    static List<string>? Folders(JsonObject message)
    {
        var dirs = (message["dirs"] as JsonArray ?? [])
            .Select(d => d is JsonValue v && v.TryGetValue(out string? path)
                && path.Length is > 0 and <= Shared.HookMessage.MaxPath ? path : null)
            .OfType<string>().Take(Shared.HookMessage.MaxFolders).ToList();
        return dirs.Count > 0 ? dirs : null;
    }

    private static string? Raw(JsonObject message, string name) =>
        message[name] is JsonValue v && v.TryGetValue(out string? raw) ? raw : null;

    private static string? Text(JsonObject message, string name) =>
        message[name] is JsonValue v && v.TryGetValue(out string? text) && text.Length > 0
            ? text : null;

    private static bool Flag(JsonObject message, string name) =>
        message[name] is JsonValue v && v.TryGetValue(out bool flag) && flag;

    private static bool IsThisVersion(JsonObject message) =>
        Shared.JsonRead.AsInt(message["v"]) == Version;

    private static StatusReport? StatusOf(JsonObject message)
    {
        var limits = Limits(message);
        var context = Context(message);
        var cost = CostOf(message, "usd") is { } usd
            ? new ClaudeCost(usd, CostOf(message, "durationMs")) : null;
        return limits is null && context is null && cost is null ? null : new(limits, context, cost);
    }

    /// <summary>A finite cost figure, else nothing.</summary>
    static double? CostOf(JsonObject message, string name)
    {
        if (message["cost"] is JsonObject cost
            && cost[name] is JsonValue value && value.TryGetValue(out double figure)
            && double.IsFinite(figure))
            return figure;
        return null;
    }

    /// <summary>The delegation context a subagent hook carries: which agent it is, and
    /// the call, description, and launch settings the delegated work was issued with.
    /// Each field independent, and nothing when a hook carries none of them.</summary>
    static Subagent? SubagentOf(JsonObject message)
    {
        var agentId = Text(message, "agentId");
        var handle = Text(message, "toolUseId");
        if (agentId is null && handle is null) return null;
        return new(agentId, Text(message, "agentType"), handle, Text(message, "description"),
            Text(message, "subagentType"), Flag(message, "background"), Text(message, "launchedId"),
            Text(message, "transcript"));
    }

    /// <summary>A finite number, else nothing.</summary>
    internal static double? FiniteNumber(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out double x) && double.IsFinite(x) ? x : null;

    /// <summary>Percent and reset instant; null when the percentage does not decode.</summary>
    internal static PlanWindow? Window(JsonNode? node)
    {
        if (node is not JsonObject window || FiniteNumber(window["used"]) is not { } used) return null;
        var resets = window["resetsAt"] is JsonValue r && r.TryGetValue(out double t)
            && double.IsFinite(t) ? (long)t : (long?)null;
        return new(Math.Clamp(used, 0, MaxPercent), resets);
    }

    /// <summary>Stops the pipe, stops recreating it, and removes its pipe file.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        PipeFiles.Remove(PipeName);
    }
}
