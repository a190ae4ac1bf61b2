using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// The <c>--settings</c> document that wires Claude's events to Braneto's hook script. Kept
/// apart from the process launching because the right JSON shape for this flag is easy to get
/// subtly wrong.
/// </summary>
internal static class ClaudeHookSettings
{
    private static class Keys
    {
        public const string Hooks = "hooks";
        public const string StatusLine = "statusLine";
        public const string Type = "type";
        public const string Command = "command";
        public const string Timeout = "timeout";
        public const string Matcher = "matcher";
    }

    /// <summary>
    /// Seconds Claude waits for each hook.
    /// </summary>
    private const int HookTimeoutSeconds = 5;
    private const string EveryTool = "*";

    // Only the two fields that exist for padding and refresh cadence. Taking the whole block from
    // the user's settings would bring their script along with it.
    private static readonly string[] CopiedFromTheirs = ["padding", "refreshInterval"];

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <param name="hookExe">this same binary, which becomes the hook via <see cref="AgentHooks.EventArgument"/>.</param>
    /// <param name="statusLine">
    /// Whether the status line should run through Braneto as well. Off by default.
    /// </param>
    /// <param name="userSettings">
    /// The file the user's status line spacing is copied from.
    /// </param>
    public static void Write(
        string path, string hookExe, bool statusLine = false, string? userSettings = null)
    {
        // Paths here are read back through a bash that treats backslashes as escapes and loses
        // them, following a path that then does not exist. Forward slashes survive unchanged on
        // Windows as well as Unix, so nothing is gained by the other spelling.
        var command = $"\"{hookExe.Replace('\\', '/')}\" {AgentHooks.EventArgument} {AgentHooks.Claude}";

        var document = new JsonObject
        {
            [Keys.Hooks] = Hooks(command),
        };

        if (statusLine)
        {
            var ours = new JsonObject
            {
                [Keys.Type] = "command",
                [Keys.Command] = $"\"{hookExe.Replace('\\', '/')}\" {AgentHooks.StatusEventArgument} {AgentHooks.Claude}",
            };
            try
            {
                // Borrow their spacing so the line looks as it did before.
                if (userSettings is not null && File.Exists(userSettings) &&
                    JsonNode.Parse(File.ReadAllText(userSettings))?[Keys.StatusLine] is JsonObject theirLine)
                {
                    foreach (var key in CopiedFromTheirs)
                        if (theirLine[key] is JsonValue value)
                            ours[key] = value.DeepClone();
                }
            }
            catch (Exception error) when (Storage.IsFileError(error) || error is JsonException)
            {
                // Their spacing is simply not copied this time around.
            }
            document[Keys.StatusLine] = ours;
        }

        AppPaths.WriteAtomically(path, document.ToJsonString(Indented));
    }

    /// <summary>
    /// The same file for a machine where the hook is a script in the home directory, such as a
    /// dev container. The hook commands run under a shell, which expands <c>$HOME</c> inside
    /// the double quotes.
    /// </summary>
    public static string ForRemote() =>
        new JsonObject
        {
            [Keys.Hooks] = Hooks($"\"$HOME/.braneto/braneto-hook.sh\" {AgentHooks.EventArgument} {AgentHooks.Claude}"),
        }.ToJsonString(Indented);

    /// <summary>One hook per event that uses it, each reporting which event it is.</summary>
    private static JsonObject Hooks(string command)
    {
        var hooks = new JsonObject();
        // A tool event gets the "*" matcher so it fires for every tool. The others carry no
        // matcher.
        foreach (var (name, tool) in HookEvents.Claude)
        {
            var entry = new JsonObject
            {
                [Keys.Hooks] = new JsonArray(
                    new JsonObject
                    {
                        [Keys.Type] = "command",
                        [Keys.Command] = $"{command} {name}",
                        [Keys.Timeout] = HookTimeoutSeconds,
                    }),
            };
            if (tool)
                entry[Keys.Matcher] = EveryTool;

            // Each event holds an array of matcher entries, each with its own hooks array, hence
            // the double nesting.
            hooks[name] = new JsonArray(entry);
        }
        return hooks;
    }
}
