/*
 * Holds Claude Code's tool names as exact string constants for comparison with a hook's tool_name,
 * plus lists grouping related tools. WatchedTools is built from ShellTools, so the declaration
 * order of those static fields matters.
 */
namespace Braneto.Shared;

/// <summary>Claude Code's tool names, exactly as it spells them in a hook's <c>tool_name</c>.</summary>
internal static class ClaudeTools
{
    public const string Edit = "Edit";
    public const string Write = "Write";
    public const string MultiEdit = "MultiEdit";
    public const string NotebookEdit = "NotebookEdit";

    public const string NotebookRead = "NotebookRead";

    public const string Read = "Read";

    public const string Bash = "Bash";
    public const string PowerShell = "PowerShell";

    public const string Grep = "Grep";
    public const string Glob = "Glob";

    /// <summary>The tool that spawns a subagent.</summary>
    public const string Agent = "Agent";
    public const string Task = "Task";

    public const string AskUserQuestion = "AskUserQuestion";
    public const string ExitPlanMode = "ExitPlanMode";
    public const string TodoWrite = "TodoWrite";
    public const string WebFetch = "WebFetch";
    public const string WebSearch = "WebSearch";

    /// <summary>Prefix of MCP tool names.</summary>
    public const string McpPrefix = "mcp__";

    /// <summary>
    /// Holds the four tools that change file contents.
    /// </summary>
    public static readonly IReadOnlyList<string> EditTools = [Edit, Write, MultiEdit, NotebookEdit];

    public static readonly IReadOnlyList<string> ShellTools = [Bash, PowerShell];

    /// <summary>
    /// Static initialisers run in textual order, so ShellTools must stay declared above this line
    /// or the spread would read null. "apply_patch" has no constant of its own here.
    /// </summary>
    public static readonly IReadOnlyList<string> WatchedTools = [.. ShellTools, "apply_patch"];
}
