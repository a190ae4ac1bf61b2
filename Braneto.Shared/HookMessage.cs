/*
 * Fixes the shape of the message that the agent hook and status-line executables send over the
 * pipe. It sets the one version number accepted, the length caps on paths, URLs and prompts, the
 * cap on folders, and the event name that marks a status-line message; Fields lists the JSON
 * property names. These are shared constants, so renaming a field or lowering a cap changes the
 * wire format.
 */
namespace Braneto.Shared;

/// <summary>The agent hook and status-line pipe message.</summary>
internal static class HookMessage
{
    /// <summary>The message version Braneto accepts.</summary>
    public const int Version = 1;

    /// <summary>The longest path or URL a message carries.</summary>
    public const int MaxPath = 1000;

    /// <summary>The longest user prompt a message carries.</summary>
    public const int MaxPrompt = 4000;

    /// <summary>
    /// The most folders one message carries. This is the same kind of cap as MaxPath and MaxPrompt,
    /// but it counts entries rather than length.
    /// </summary>
    public const int MaxFolders = 10;

    /// <summary>The event a status-line message names.</summary>
    public const string StatusEvent = "StatusLine";

    /// <summary>The message's own JSON field names.</summary>
    public static class Fields
    {
        /// <summary>
        /// Fields.Version is the property's name, "v", while HookMessage.Version is the number 1
        /// that property must carry.
        /// </summary>
        public const string Version = "v";
        public const string Pane = "pane";
        public const string Event = "event";
        public const string Session = "session";
        public const string Tool = "tool";
        public const string Message = "message";
        public const string Reason = "reason";
        public const string Target = "target";
        public const string File = "file";
        public const string Cwd = "cwd";
        public const string Dirs = "dirs";
        public const string Folder = "folder";
        public const string Prompt = "prompt";
        public const string Agent = "agent";
        public const string AgentId = "agentId";
        public const string AgentType = "agentType";
        public const string Transcript = "transcript";
        public const string ToolUseId = "toolUseId";
        public const string Description = "description";
        public const string SubagentType = "subagentType";
        public const string Background = "background";
        public const string LaunchedId = "launchedId";

        /// <summary>The per-window rate limits Claude Code puts in the status-line JSON.</summary>
        public const string Limits = "limits";
        /// <summary>
        /// FiveHour and SevenDay name the two rate-limit windows reported under Limits.
        /// </summary>
        public const string FiveHour = "fiveHour";
        public const string SevenDay = "sevenDay";
        public const string Used = "used";
        public const string ResetsAt = "resetsAt";
        public const string Context = "context";
        public const string Size = "size";
        public const string Tokens = "tokens";
        public const string Cost = "cost";
        public const string Usd = "usd";
        public const string DurationMs = "durationMs";
        public const string Edit = "edit";
        public const string Edits = "edits";
        public const string Old = "old";
        public const string New = "new";
        public const string ReplaceAll = "replaceAll";
        public const string Content = "content";
        public const string CellId = "cellId";
        public const string NewSource = "newSource";
        public const string EditMode = "editMode";
        public const string Original = "original";
        public const string Truncated = "truncated";
    }
}
