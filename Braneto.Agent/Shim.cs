using System.Diagnostics;
using Braneto.Shared;

namespace Braneto.Agent;

/// <summary>
/// `claude+` and `codex+`: the actual agents with Braneto's activity hooks merged in per launch
/// (--settings for Claude; per-launch -c overrides for Codex's user config — arguments, no file),
/// so a bare `claude` in any terminal stays untouched.
/// </summary>
internal static class Shim
{
    /// <summary>cmd's "command not found" exit code.</summary>
    private const int CommandNotFound = 9009;
    private const string ConfigOption = "-c";
    public const string CodexMcpServer = "braneto";
    /// <summary>
    /// The tool timeout outlasts the pipe wait by ten seconds, so Codex never cuts off a call that
    /// is still waiting (a 120 s wait gives 130). The cast drops any fractional second.
    /// </summary>
    private static readonly int CodexToolTimeoutSeconds = (int)PipeTimeouts.ApiWaiting.TotalSeconds + 10;
    private const int CodexHookTimeoutSeconds = 3;
    private const string CodexApproveTools = "approve";
    private const string CodexAltScreen = "tui.alternate_screen";
    private const string CodexAltScreenNever = "never";
    /// The delimiter of TOML's multi-line literal string (contents verbatim; see <see cref="Toml"/>).
    private const string LiteralQuotes = "'''";

    /// <summary>The launched agent's product name, for the missing-agent message.</summary>
    private static string ProductName(string agent)
    {
        return agent == "codex" ? "Codex" : "Claude Code";
    }

    public static int Run(string agent, string[] args)
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        var real = FindReal(agent, pathEnv, Environment.GetEnvironmentVariable("PATHEXT"), AppContext.BaseDirectory);
        if (real == null)
        {
            Console.Error.WriteLine($"{agent}: {ProductName(agent)} isn't installed (no {agent} found on PATH besides Braneto's).");
            return CommandNotFound;
        }
        var start = new ProcessStartInfo(real) { UseShellExecute = false };
        var settings = Environment.GetEnvironmentVariable(Protocol.SettingsVariable);
        // The marker check keeps an agent started from inside a wrapped session from getting the
        // hooks a second time, and File.Exists is false for an unset variable, so without a
        // settings file the agent launches bare.
        if (Environment.GetEnvironmentVariable(Protocol.ShimVariable) != "1" && File.Exists(settings))
        {
            var hookArgv = agent == "codex"
                ? CodexArguments(Beside(CodexMcpServer), OperatingSystem.IsWindows())
                : ClaudeArguments(settings);
            // Codex hook commands name the program only through this variable, so its path never
            // has to be quoted inside the command text.
            if (agent == "codex")
            {
                /// The hooks' command: the hook program beside this launch's build
                start.Environment[Protocol.HookProgramVariable] = Beside("braneto-hook");
            }
            foreach (var argument in hookArgv)
            {
                start.ArgumentList.Add(argument);
            }
            // Children inherit this marker, which is what the check above reads.
            start.Environment[Protocol.ShimVariable] = "1";
        }
        // The user's own arguments come after the hook arguments.
        foreach (var argument in args)
        {
            start.ArgumentList.Add(argument);
        }
        // The wrapper ignores Ctrl+C so it stays alive to wait and pass on the exit code, while
        // the agent still gets the key press.
        Console.CancelKeyPress += (_, e) => e.Cancel = true; ///  Ctrl+C goes to the agent, not the wrapper
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// The extra arguments for a Claude launch: the MCP config beside the settings file (if the app wrote
    /// one), then --settings with the settings file.
    /// </summary>
    public static List<string> ClaudeArguments(string settings)
    {
        var argv = new List<string>();
        // A root path has no directory, which leaves a bare file name looked up from the working
        // directory.
        var mcp = Path.Combine(Path.GetDirectoryName(settings) ?? "", "claude-mcp.json");
        if (File.Exists(mcp))
        {
            argv.Add("--mcp-config");
            argv.Add(mcp);
        }
        argv.Add("--settings");
        argv.Add(settings);
        return argv;
    }

    /// <summary>The real agent executable on the PATH, besides the shim's own directory.</summary>
    public static string? FindReal(string agent, string? path, string? pathExt, string? shimDirectory)
    {
        return AgentLookup.FindReal(agent, path, pathExt, shimDirectory);
    }

    private static string Beside(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
    }

    /// <summary>
    /// The `codex+` launch's command-line overrides: one `-c` hooks entry per Codex hook event, running the
    /// hook program named in BRANETO_HOOK_EXE; the MCP server (this build's program, its `mcp` argument,
    /// the pane and pipe variables passed through, the tool timeout and tools approved by default); and
    /// tui.alternate_screen=never. Values are quoted as TOML (see <see cref="Toml"/>), so paths with spaces
    /// survive intact.
    /// </summary>
    public static List<string> CodexArguments(string cliExe, bool windows)
    {
        /// PowerShell's call operator on Windows, a quoted shell variable elsewhere
        var hook = windows ? "& $env:BRANETO_HOOK_EXE" : "\"$BRANETO_HOOK_EXE\"";
        var argv = new List<string>();
        foreach (var (name, withMatcher) in HookEvents.Codex)
        {
            var command = $"{hook} hook {Protocol.Version} {name} codex";
            var matcher = withMatcher ? "matcher='*'," : "";
            argv.Add(ConfigOption);
            // Doubled braces are literal, giving e.g.
            // hooks.X=[{matcher='*',hooks=[{type='command',command='...',timeout=3}]}].
            argv.Add($"hooks.{name}=[{{{matcher}hooks=[{{type='command',command={Toml(command)}," +
                     $"timeout={CodexHookTimeoutSeconds}}}]}}]");
        }
        argv.Add(ConfigOption);
        argv.Add($"mcp_servers.{CodexMcpServer}={{command={Toml(cliExe)},args=['mcp']," +
                 $"env_vars=['{Protocol.PaneVariable}','{Protocol.PipeVariable}']," +
                 $"tool_timeout_sec={CodexToolTimeoutSeconds},default_tools_approval_mode='{CodexApproveTools}'}}");
        argv.Add(ConfigOption);
        argv.Add($"{CodexAltScreen}='{CodexAltScreenNever}'");
        return argv;
    }

    /// <summary>
    /// A TOML string for one value: a literal string in single quotes when the text has no quote or line
    /// feed (raw, backslash-safe — Windows paths); else the multi-line literal form when the text allows it
    /// (no <c>'''</c> inside, no leading line feed, no two trailing quotes); else a basic string with quotes,
    /// backslashes and control characters escaped.
    /// </summary>
    private static string Toml(string text)
    {
        // A single-quoted literal can hold neither a quote nor a line feed.
        if (!text.Contains('\'') && !text.Contains('\n'))
        {
            return $"'{text}'";
        }
        // TOML trims a line feed right after the opening delimiter, so such text must fall through
        // to the basic string.
        if (!text.Contains(LiteralQuotes) && !text.StartsWith('\n') && !text.EndsWith("''"))
        {
            return $"{LiteralQuotes}{text}{LiteralQuotes}";
        }
        var toml = new System.Text.StringBuilder("\"");
        foreach (var c in text)
        {
            toml.Append(c switch
            {
                '"' => "\\\"",
                '\\' => @"\\",
                _ when c < ' ' => $"\\u{(int)c:X4}",
                _ => c.ToString(),
            });
        }
        return toml.Append('"').ToString();
    }
}
