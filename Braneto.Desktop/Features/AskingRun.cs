using System.Text.Json.Nodes;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// What lets a scheduled agent run ask the user for a permission instead of stopping at it: an MCP config of the run's
/// own, naming Braneto's server with the run's id and the app's pipe, so <c>braneto mcp</c> offers <c>ask_permission</c>
/// alone and the question shows in the task's row. The config lives as long as the run.
/// </summary>
internal static class AskingRun
{
    private const string Folder = "runs";
    private const string Extension = ".json";

    /// <summary>The tool Claude asks through, by the name it gives an MCP server's tool.</summary>
    private const string PromptTool = "mcp__" + ClaudeMcpConfig.Server + "__" + McpTools.AskPermission;

    /// <summary>Writes the run's MCP config and returns the arguments that point the agent at it, quoted for the
    /// <paramref name="shell"/> the command runs in.</summary>
    public static string Prepare(string runId, string shell, string pipe)
    {
        string path = PathOf(runId);
        AppPaths.WriteAtomically(path, ClaudeMcpConfig.Of(new JsonObject
        {
            [TerminalEnvironment.Run] = runId,
            [TerminalEnvironment.Pipe] = pipe,
        }).ToJsonString());

        return $" --mcp-config {Quote(shell, path)} --permission-prompt-tool {PromptTool}";
    }

    /// <summary>Removes the run's config once the run has ended. One already gone is forgotten.</summary>
    public static void Forget(string runId) => Storage.Try(() => File.Delete(PathOf(runId)));

    private static string PathOf(string runId) =>
        Path.Combine(Path.GetDirectoryName(AgentHooks.ClaudeMcpPath)!, Folder, runId + Extension);

    /// <summary>One word of the shell's own command line: PowerShell doubles a single quote, cmd takes a path in
    /// double quotes as it is, and a POSIX shell keeps everything in single quotes literal.</summary>
    private static string Quote(string shell, string path) => shell switch
    {
        "powershell" => "'" + path.Replace("'", "''") + "'",
        "cmd" => "\"" + path + "\"",
        _ => SshGitRunner.Quote(path),
    };
}
