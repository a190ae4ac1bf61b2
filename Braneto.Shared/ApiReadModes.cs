namespace Braneto.Shared;

/// <summary>How a <c>read</c> request says what to wait for and what to return.</summary>
internal static class ApiReadModes
{
    /// <summary>The last command with its output.</summary>
    public const string LastCommand = "last_command";

    /// <summary>The latest lines of output.</summary>
    public const string Lines = "lines";

    /// <summary>The latest finished command with its output.</summary>
    public const string CommandFinished = "command_finished";

    /// <summary>The latest lines where a regular expression is found, in order.</summary>
    public const string OutputMatches = "output_matches";

    /// <summary>The pane's agent finishing its next turn.</summary>
    public const string AgentDone = "agent_done";
}
