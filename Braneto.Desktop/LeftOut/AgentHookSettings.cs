using System.IO;
using System.Text.Json;
using Braneto.Shared;

namespace Braneto.Shared;

/// <summary>
/// Tool executables dispatched by bare name. <c>braneto</c> is the CLI, and
/// PTY panes are launched with this copy's directory at the front of their
/// PATH. <c>claude</c> is the agent itself and <c>braneto-askpass</c> the
/// tiny helper a pane's SSH client uses to ask for a password.
/// </summary>
internal static class AgentExecutables
{
    /// <summary>
    /// The hook executable, run with one of the HookCommands subcommands. Like the others it is
    /// found by bare name, so renaming it changes what every PATH lookup has to find.
    /// </summary>
    public const string Hook = "braneto-hook";
    public const string Claude = "claude";
    public const string Cli = "braneto";
    public const string Askpass = "braneto-askpass";
}

/// <summary>
/// The replies a hook receives: one that worked, one that did not, and one
/// asking the hook to send its edit.
/// </summary>
internal static class HookReplies
{
    /// <summary>
    /// Each reply must contain its mark below character for character. Ok carries OkMark, SendEdit
    /// carries both OkMark and SendEditMark, and Unknown carries neither. Changing spacing or key
    /// order here stops a mark from matching.
    /// </summary>
    public const string Ok = "{\"ok\":true}";
    public const string Unknown = "{\"ok\":false}";
    public const string SendEdit = "{\"ok\":true,\"send\":\"edit\"}";

    // Fragments that identify a reply once it has been read back as JSON text.
    public const string OkMark = "\"ok\":true";
    /// <summary>
    /// OkMark alone cannot tell Ok from SendEdit, because SendEdit contains it too. Only this
    /// fragment tells them apart.
    /// </summary>
    public const string SendEditMark = "\"send\":\"edit\"";
}

/// <summary>
/// The subcommands the hook executable is run with: one for Claude Code's hook
/// events, one for its status line.
/// </summary>
internal static class HookCommands
{
    /// <summary>
    /// These spellings are the first argument the hook executable receives, so they must match what
    /// it parses.
    /// </summary>
    public const string Hook = "hook";
    public const string StatusLine = "statusline";
}

/// <summary>
/// Command-line switches the installer understands.
/// </summary>
internal static class SetupFlags
{
    public const string Quiet = "--quiet";
    public const string Start = "--start";
    public const string AllUsers = "--all-users";
    public const string Dir = "--dir";
}

internal static class HookMessage
{
    /// <summary>
    /// Sent in the v field of every message, alongside pane.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Limits a message is held to. Keeping them here gives the code that builds a message and the
    /// code that reads it the same numbers.
    /// </summary>
    public const int MaxPath = 1000;
    public const int MaxFolders = 10;

    /// <remarks>
    /// `v` and `pane` travel on every message; the rest ride along on the
    /// events that carry them.
    /// </remarks>
    public static class Fields
    {
        /// <summary>
        /// The values are the JSON keys on the wire. Renaming a C# member is harmless, but changing
        /// a string changes the message format.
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
        public const string AgentId = "agentId";
        public const string AgentType = "agentType";
        public const string Transcript = "transcript";
        public const string ToolUseId = "toolUseId";
        public const string Description = "description";
        public const string SubagentType = "subagentType";
        public const string Background = "background";
        public const string LaunchedId = "launchedId";
        public const string Limits = "limits";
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

/// <summary>
/// The product's display name.
/// </summary>
internal static class Product
{
    public const string Name = "Braneto";
}

/// <summary>
/// Where and how a process is told about a pane, through variables the host sets
/// on a PTY it owns.
/// </summary>
internal static class TerminalEnvironment
{
    /// <summary>
    /// Set in the environment of a PTY the host owns. The shell and everything it starts inherit
    /// them, and that is how a hook finds its pane and pipe.
    /// </summary>
    public const string PaneId = "BRANETO_PANE_ID";
    public const string Pipe = "BRANETO_PIPE";
    public const string AgentSettings = "BRANETO_AGENT_SETTINGS";
    public const string AgentShim = "BRANETO_AGENT_SHIM";
    public const string Credential = "BRANETO_CREDENTIAL";
}

/// <summary>
/// The modes an API read or wait request can ask for.
/// </summary>
internal static class ApiReadModes
{
    public const string LastCommand = "last_command";
    public const string Lines = "lines";
    public const string CommandFinished = "command_finished";
    public const string OutputMatches = "output_matches";
}

/// <summary>
/// A default an API caller does not supply, shared rather than restated where
/// its meaning is the same everywhere it is read.
/// </summary>
internal static class ApiDefaults
{
    /// <summary>
    /// Applied when a caller gives no value. Every reader takes it from here, so changing it moves
    /// them all at once.
    /// </summary>
    public const int HistoryLimit = 30;
}

/// <summary>
/// The JSON keys of API requests and replies.
/// </summary>
internal static class ApiFields
{
    public const string Version = "v";
    /// <summary>
    /// The member name and the wire key differ here: Method goes out as "api".
    /// </summary>
    public const string Method = "api";
    public const string From = "from";
    public const string Ok = "ok";
    public const string Result = "result";
    public const string Error = "error";
    public const string Pane = "pane";
    public const string Text = "text";
    public const string Enter = "enter";
    public const string Name = "name";
    public const string Vars = "vars";
    public const string Command = "command";
    public const string Argv = "argv";
    public const string Profile = "profile";
    public const string Cwd = "cwd";
    public const string Workspace = "workspace";
    public const string What = "what";
    public const string Count = "count";
    public const string Until = "until";
    public const string Pattern = "pattern";
    /// <summary>
    /// On the wire this is snake_case timeout_s, unlike camelCase keys such as allowInput and
    /// exitCode.
    /// </summary>
    public const string TimeoutSeconds = "timeout_s";
    public const string Query = "query";
    public const string Failed = "failed";
    public const string In = "in";
    public const string Limit = "limit";
    public const string Activate = "activate";
    public const string Reuse = "reuse";
    public const string Id = "id";
    public const string Title = "title";
    public const string Agent = "agent";
    public const string Busy = "busy";
    public const string Queued = "queued";
    public const string AllowInput = "allowInput";
    public const string TimedOut = "timedOut";
    public const string ExitCode = "exitCode";
    public const string Matched = "matched";
    public const string Lines = "lines";
}

/// <summary>
/// The folder and file names of a Git for Windows install, so every install
/// location is built from the same parts.
/// </summary>
internal static class GitForWindows
{
    public const string Folder = "Git";
    /// <summary>
    /// Used for the per-user install location, which nests the Git folder under this one.
    /// </summary>
    public const string UserPrograms = "Programs";
    public const string Bin = "bin";
    public const string BashExe = "bash.exe";
    public const string GitExe = "git.exe";
}

/// <summary>
/// Names of the system environment variables that are read.
/// </summary>
internal static class SystemVariables
{
    public const string Path = "PATH";
    /// <summary>
    /// The extensions Windows tries when a bare name such as braneto or claude is resolved along
    /// PATH.
    /// </summary>
    public const string PathExt = "PATHEXT";
}
