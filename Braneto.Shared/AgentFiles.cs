namespace Braneto.Shared;

/// <summary>Local files owned by Braneto integrations.</summary>
internal static class AgentFiles
{
    /// <summary>
    /// These are bare file names; callers choose the folder they live in.
    /// </summary>
    public const string ClaudeSettings = "claude-settings.json";
    public const string ClaudeMcp = "claude-mcp.json";
}
