using System.Diagnostics;
using Braneto.Shared;

namespace Braneto.Agent;

/// <summary>
/// One executable under five names; its own file name says which job it does.
/// </summary>
internal static class Program
{
    /// <summary>The time an agent gives its hooks.</summary>
    private static readonly TimeSpan HookTime = TimeSpan.FromSeconds(3);

    public static int Main(string[] args) =>
        Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "") switch
        {
            AgentExecutables.Hook when args is [HookCommands.StatusLine, ..] => Status(args),
            AgentExecutables.Hook => Hook(args),
            AgentExecutables.Askpass => Askpass.Run(args),
            AgentExecutables.Claude + "+" => Shim.Run(AgentExecutables.Claude, args),
            AgentExecutables.Codex + "+" => Shim.Run(AgentExecutables.Codex, args),
            _ => Cli.Run(args),
        };

    /// <summary>
    /// <c>hook 1 claude Event</c> as Claude's settings write it, <c>hook 1 Event codex</c> as Codex's: the
    /// event on standard input goes to the pane's window. Always 0 and silent, so the agent goes on.
    /// </summary>
    private static int Hook(string[] args)
    {
        var pane = Environment.GetEnvironmentVariable(TerminalEnvironment.PaneId);
        var pipe = Environment.GetEnvironmentVariable(TerminalEnvironment.Pipe);
        if (string.IsNullOrEmpty(pane) || string.IsNullOrEmpty(pipe)
            || args is not [HookCommands.Hook, var version, var first, var second] || version != Protocol.Version.ToString())
            return 0;
        var (agent, hookEvent) = first is AgentKinds.Claude or AgentKinds.Codex ? (first, second) : (second, first);
        try
        {
            var clock = Stopwatch.StartNew();
            using var input = new StreamReader(Console.OpenStandardInput(), Utf8Output.Encoding);
            var payload = input.ReadToEnd();
            var reply = Protocol.Send(pipe, Protocol.Message(pane, hookEvent, payload, agent), HookTime);
            if (reply?.Contains(HookReplies.SendEditMark, StringComparison.Ordinal) == true && clock.Elapsed < HookTime)
                Protocol.Send(pipe, Protocol.EditMessage(pane, payload), HookTime - clock.Elapsed);
        }
        catch (Exception)
        {
            // The agent is never held up by its hook.
        }
        return 0;
    }

    /// <summary>
    /// <c>statusline 1 claude</c> as Claude's settings write it: Claude's status-line JSON on standard input
    /// goes to the pane's window, and the line Claude shows is printed. Always 0, so Claude keeps the line.
    /// </summary>
    private static int Status(string[] args)
    {
        try
        {
            using var input = new StreamReader(Console.OpenStandardInput(), Utf8Output.Encoding);
            var payload = input.ReadToEnd();
            using (var output = new StreamWriter(Console.OpenStandardOutput(), Utf8Output.Encoding))
                output.WriteLine(StatusLine.Line(payload));
            var pane = Environment.GetEnvironmentVariable(TerminalEnvironment.PaneId);
            var pipe = Environment.GetEnvironmentVariable(TerminalEnvironment.Pipe);
            if (!string.IsNullOrEmpty(pane) && !string.IsNullOrEmpty(pipe)
                && args is [_, var version, AgentKinds.Claude] && version == Protocol.Version.ToString())
                Protocol.Send(pipe, StatusLine.Message(pane, payload), HookTime);
        }
        catch (Exception)
        {
            // The agent is never held up by its status line.
        }
        return 0;
    }
}
