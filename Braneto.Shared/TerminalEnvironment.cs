namespace Braneto.Shared;

/// <summary>Environment variables injected into every shell Braneto starts, and into the local agent tools launched from a pane.</summary>
internal static class TerminalEnvironment
{
    public const string PaneId = "BRANETO_PANE_ID";
    public const string Pipe = "BRANETO_PIPE";
    public const string Run = "BRANETO_RUN";
    public const string AgentSettings = "BRANETO_AGENT_SETTINGS";
    public const string AgentShim = "BRANETO_AGENT_SHIM";
    /// <summary>
    /// The member is HookProgram, but the variable is BRANETO_HOOK_EXE, so search by the string,
    /// not the member name.
    /// </summary>
    public const string HookProgram = "BRANETO_HOOK_EXE";

    /// <summary>The credential variable.</summary>
    public const string Credential = "BRANETO_CREDENTIAL";
}
