namespace Braneto.Shared;

/// <summary>Persisted profile values and their display names.</summary>
internal static class AgentKinds
{
    /// <summary>
    /// These values are stored in profiles, so changing them breaks existing saved ones.
    /// </summary>
    public const string Claude = "claude";
    public const string Codex = "codex";
    public const string ClaudeName = "Claude Code";
    public const string CodexName = "Codex";
}
