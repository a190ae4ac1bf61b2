/*
 * Builds the MCP configuration that names a single stdio server, "braneto", launched as the
 * program in the agent directory with the argument "mcp". `Of` returns the node so that a caller
 * can attach an environment block or embed it. `Write` serialises that node without an environment
 * and writes it atomically, creating the target folder first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Desktop;

/// <summary>
/// The MCP config Braneto writes and offers to a Claude it starts: Braneto's own server,
/// and nothing else.
/// </summary>
internal static class ClaudeMcpConfig
{
    public const string Server = "braneto";

    private static class Keys
    {
        public const string Servers = "mcpServers";
        public const string Type = "type";
        public const string Stdio = "stdio";
        public const string Command = "command";
        public const string Args = "args";
        public const string Env = "env";
    }

    /// <summary>
    /// This lives in the same agent directory that `FindClaude` skips when searching PATH.
    /// </summary>
    public static string ServerProgram =>
        Path.Combine(AgentHooks.AgentDirectory, AppPaths.Exe(Server));

    public static JsonObject Of(JsonObject? environment = null)
    {
        var server = new JsonObject
        {
            [Keys.Type] = Keys.Stdio,
            [Keys.Command] = ServerProgram,
            [Keys.Args] = new JsonArray("mcp"),
        };
        // The given object is attached as is. A `JsonNode` can have only one parent, so passing
        // one that already sits in another tree throws.
        if (environment is not null)
            server[Keys.Env] = environment;

        return new JsonObject
        {
            [Keys.Servers] = new JsonObject
            {
                [Server] = server,
            },
        };
    }

    public static void Write(string path)
    {
        // `CreateDirectory` does nothing when the folder already exists, so repeated writes are
        // fine.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AppPaths.WriteAtomically(path, Of().ToJsonString());
    }
}
