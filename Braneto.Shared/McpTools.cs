namespace Braneto.Shared;

/// <summary>MCP tool names.</summary>
internal static class McpTools
{
    /// <summary>Asks the user to allow or deny.</summary>
    public const string AskPermission = "ask_permission";
}
