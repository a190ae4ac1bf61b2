namespace Braneto.Shared;

/// <summary>Command words handled by the Braneto executables.</summary>
internal static class AgentCommands
{
    /// <summary>Starts the Braneto MCP server.</summary>
    public const string Mcp = "mcp";
}
