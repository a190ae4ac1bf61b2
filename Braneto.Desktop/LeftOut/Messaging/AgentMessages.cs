namespace Braneto.Desktop.Messaging;

/// <summary>
/// Where an agent's state reached the host from. <c>alert</c> is the coding agent's own
/// "needs input" notification: the agent has stopped and cannot continue without
/// the user, so it must always become a badge and a desktop notification.
/// </summary>
internal static class AgentSources
{
    /// <summary>
    /// The values travel as plain strings, and senders and readers compare them by spelling.
    /// </summary>
    public const string Hooks = "hooks";
    public const string Poll = "poll";
    public const string Alert = "alert";
}

/// <summary>
/// Every state a port forward reports: what a <c>port-forward</c> result and what
/// <c>ports list</c> can each be.
/// </summary>
internal static class ForwardStates
{
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Stopped = "stopped";
    public const string Failed = "failed";
}
