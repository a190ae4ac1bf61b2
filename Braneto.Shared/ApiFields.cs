namespace Braneto.Shared;

/// <summary>The JSON property names of the command-pipe protocol.</summary>
internal static class ApiFields
{
    /// <summary>The protocol version.</summary>
    public const string Version = "v";

    /// <summary>Which method a request asks for.</summary>
    public const string Method = "api";

    /// <summary>Who sent a request.</summary>
    public const string From = "from";

    /// <summary>True on a response that carries a result, false on one that carries an error.</summary>
    public const string Ok = "ok";

    /// <summary>A response's result value, whatever shape it has.</summary>
    public const string Result = "result";

    /// <summary>A response's error, when it has one.</summary>
    public const string Error = "error";

    /// <summary>Names a terminal.</summary>
    public const string Pane = "pane";

    /// <summary>The text typed into or asked of a pane.</summary>
    public const string Text = "text";

    /// <summary>Whether the text is followed by a carriage return.</summary>
    public const string Enter = "enter";

    /// <summary>A name, such as a snippet's.</summary>
    public const string Name = "name";

    /// <summary>A snippet's variable values, by name.</summary>
    public const string Vars = "vars";

    /// <summary>A schedule's command.</summary>
    public const string Command = "command";

    /// <summary>A schedule's argv.</summary>
    public const string Argv = "argv";

    /// <summary>A schedule's profile.</summary>
    public const string Profile = "profile";

    /// <summary>A schedule's starting folder.</summary>
    public const string Cwd = "cwd";

    /// <summary>A schedule's workspace.</summary>
    public const string Workspace = "workspace";

    /// <summary>
    /// The names below are wire strings too; renaming a member leaves the protocol unchanged, but
    /// editing a value changes it.
    /// </summary>
    public const string What = "what";
    public const string Count = "count";
    public const string Until = "until";
    public const string Pattern = "pattern";
    /// <summary>
    /// The value is a count of seconds, as the member name and the wire suffix both say.
    /// </summary>
    public const string TimeoutSeconds = "timeout_s";
    /// <summary>
    /// Wire casing is mixed: snake_case here and in tool_name, camelCase from allowInput on, so
    /// match each string exactly.
    /// </summary>
    public const string AfterTurn = "after_turn";
    public const string Query = "query";
    public const string Question = "question";
    public const string Failed = "failed";
    public const string In = "in";
    public const string Limit = "limit";
    public const string Activate = "activate";
    public const string Reuse = "reuse";
    public const string Task = "task";
    public const string Tick = "tick";
    public const string Step = "step";
    public const string Summary = "summary";
    public const string Details = "details";
    public const string Tags = "tags";
    public const string List = "list";
    public const string Schedule = "schedule";
    public const string On = "on";
    public const string Prompt = "prompt";
    public const string Snippet = "snippet";
    public const string At = "at";
    public const string Every = "every";
    public const string Unit = "unit";
    public const string Days = "days";
    public const string OnStart = "on_start";
    public const string Page = "page";
    public const string Mode = "mode";
    public const string Show = "show";
    public const string Run = "run";
    public const string ToolName = "tool_name";
    public const string Input = "input";
    public const string Tasks = "tasks";
    /// <summary>
    /// The member is TaskStatus, but the wire name is plain status.
    /// </summary>
    public const string TaskStatus = "status";
    public const string Id = "id";
    public const string Title = "title";
    public const string Agent = "agent";
    public const string Busy = "busy";
    public const string Queued = "queued";
    public const string AllowInput = "allowInput";
    public const string TimedOut = "timedOut";
    public const string ExitCode = "exitCode";
    public const string Matched = "matched";
    public const string Reply = "reply";
    /// <summary>
    /// This is the same string as ApiReadModes.Lines, but that one is a read-mode value, not a
    /// property name, so the two can change independently.
    /// </summary>
    public const string Lines = "lines";
}
