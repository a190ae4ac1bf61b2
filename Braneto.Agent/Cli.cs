/*
 * Turns the braneto command line into calls on the app's local API and prints what comes back. Run
 * picks the subcommand from the first argument and passes the rest to helpers. Some helpers build
 * the JSON arguments for Api.Call (ReadArguments, WaitArguments, OpenArguments, Vars); others
 * print the reply as padded columns, pretty JSON or command output (List, TaskList, History,
 * Output). Option and Pane read every flag the same way: a flag's value is simply the argument
 * after it. The exit code is 0 on success, 1 for an unknown command or an ApiException, and 2 when
 * a wait or read times out.
 */
using System.Text;
using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Agent;

/// <summary>
/// braneto: drive Braneto from a script or an agent. "list", "send"
/// and "status" talk to the app's local API, found through the
/// environment Braneto gave the shell ("mcp" is an MCP server).
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Words compared with positional arguments: Run uses Help, Mcp, List and Run, and Tasks uses
    /// Show, Tick and Done.
    /// </summary>
    private static class Commands
    {
        public const string Help = "help";
        public const string Mcp = "mcp";
        public const string List = "list";
        public const string Run = "run";
        public const string Show = "show";
        public const string Tick = "tick";
        public const string Done = "done";
    }

    /// <summary>
    /// Matched by Array.IndexOf, so a flag must be a whole argument of its own; a joined form such
    /// as "--pane=ID" is not recognised.
    /// </summary>
    private static class Options
    {
        public const string Help = "--help";
        public const string HelpShort = "-h";
        public const string Json = "--json";
        public const string Pane = "--pane";
        public const string Enter = "--enter";
        public const string Lines = "--lines";
        public const string Match = "--match";
        public const string Agent = "--agent";
        public const string Timeout = "--timeout";
        public const string Var = "--var";
        public const string Failed = "--failed";
        public const string In = "--in";
        public const string Limit = "--limit";
        public const string Profile = "--profile";
        public const string Cwd = "--cwd";
        public const string Name = "--name";
        public const string Workspace = "--workspace";
        public const string Summary = "--summary";
        public const string Step = "--step";
        public const string EndOfOptions = "--";
    }

    /// <summary>
    /// Exit codes returned by Fail and by Output on a timeout.
    /// </summary>
    const int Failed = 1;
    const int TimedOut = 2;
    /// <summary>
    /// Negative alignments left-align and pad on the right, so "{x,-14}" fills 14 characters;
    /// longer values are printed whole, not cut.
    /// </summary>
    const int IdWidth = -14;
    const int TitleWidth = -24;
    const int WorkspaceWidth = -16;
    const int StateWidth = -14;
    const int SnippetNameWidth = -28;

    // An MCP server on stdio. Console.Out is its channel, so UTF-8 without
    // a BOM, and the stream flushes every line it writes.
    static int RunMcp()
    {
        UTF8Encoding utf8 = new(false);
        using StreamReader input = new(Console.OpenStandardInput(), utf8);
        using StreamWriter output = new(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        return Mcp.Run(input, output);
    }

    public const string Help =
        "braneto: drive Braneto from a script or an agent.\n" +
        "\n" +
        "  braneto list [--json]                       terminals, their workspace, state and folder\n" +
        "  braneto state [--pane ID]                   one terminal's details (default: this one)\n" +
        "  braneto status <text> [--pane ID]           show a status next to a terminal's title (\"\" clears)\n" +
        "  braneto open [--profile P] [--cwd DIR] [--name N] [--workspace W] [-- command...]\n" +
        "                                               a new terminal, optionally running a command\n" +
        "  braneto send <text> [--pane ID] [--enter]   type into a terminal (allow it in Settings first)\n" +
        "  braneto tasks [--json]                      To do tasks of this terminal and its workspace\n" +
        "  braneto tasks show <id>                     one task in full\n" +
        "  braneto tasks tick <id> <numbers>           tick its steps (1,3)\n" +
        "  braneto tasks done <id> --summary TEXT [--step N]\n" +
        "                                               say you finished it (the user reviews it)\n" +
        "  braneto snippet list [--json]               saved commands (Braneto's snippets) and their variables\n" +
        "  braneto snippet run <name> [--pane ID] [--var NAME=VALUE]...\n" +
        "                                               run a snippet in a terminal (allow typing in Settings first)\n" +
        "  braneto read [--pane ID] [--lines N]        another terminal's last command and its output (or its last N lines)\n" +
        "  braneto wait [--pane ID] [--match REGEX | --agent] [--timeout S]\n" +
        "                                               until its command finishes (or a line matches, or its agent's\n" +
        "                                               turn ends: then its reply), then its output\n" +
        "  braneto history [words] [--failed] [--in FOLDER] [--limit N]\n" +
        "                                               commands run, newest first (secrets redacted)\n" +
        "  braneto mcp                                 run as an MCP server (stdio) for coding agents";

    public static int Run(string[] args)
    {
        try
        {
            // A null or empty args array switches on "", which falls to default and prints the
            // help as an error.
            switch (args is { Length: > 0 } ? args[0] : "")
            {
                case Commands.Help or Options.Help or Options.HelpShort:
                    return Print(Help);

                case Commands.Mcp:
                    return RunMcp();

                case Commands.List:
                    return List(args[1..]);

                case "state":
                    // With no --pane, args[1..] is empty and Pane falls back to BRANETO_PANE_ID,
                    // so this describes the calling terminal.
                    return Print(Api.Pretty(Api.Call("state", new JsonObject { ["pane"] = Pane(args[1..]) })));

                // The text is args[1] and flags are searched only after it; a bare "status" with
                // no text goes to default.
                case "status" when args.Length > 1:
                    return Done(Api.Call("status", new JsonObject { ["pane"] = Pane(args[2..]), ["text"] = args[1] }));

                case "open":
                    // Prints the new terminal's id, or an empty line when the reply has none.
                    return Print(Api.Call("open", OpenArguments(args[1..]))?["id"]?.ToString() ?? "");

                // --enter counts wherever it appears after the text.
                case "send" when args.Length > 1:
                    return Done(Api.Call("send", new JsonObject
                    {
                        ["pane"] = Pane(args[2..]), ["text"] = args[1], ["enter"] = args[2..].Contains(Options.Enter)
                    }));

                case "history":
                    return History(args[1..]);

                case "read":
                    return Output(Api.Call("read", ReadArguments(args[1..])));

                case "wait":
                    return Output(Api.Call("wait", WaitArguments(args[1..])));

                case "tasks":
                    return Tasks(args[1..]);

                case "snippet" when args.Length > 1 && args[1] == "list":
                    return Snippets(args[2..]);

                // Needs a name at args[2]; what is printed is the command the app reports for the
                // snippet.
                case "snippet" when args.Length > 2 && args[1] == Commands.Run:
                    return Print(Api.Call("snippet", new JsonObject
                    {
                        ["name"] = args[2], ["pane"] = Pane(args[3..]),
                        ["vars"] = Vars(args[3..])
                    })?["command"]?.ToString() ?? "");

                default:
                    return Fail("Unknown command. " + Help);
            }
        }
        catch (ApiException exception)
        {
            // Only an ApiException becomes a "braneto: …" message and exit code 1; other
            // exceptions are not caught here.
            return Fail(exception.Message);
        }
    }

    /// <summary>braneto snippet list [--json]: the saved commands.</summary>
    static int Snippets(string[] args)
    {
        // A null reply becomes an empty array, so nothing is printed and the exit code is still 0.
        JsonArray snippets = Api.Call("snippets")?.AsArray() ?? [];
        if (args.Contains(Options.Json)) return Print(Api.Pretty(snippets));
        foreach (JsonNode? snippet in snippets)
            Console.WriteLine($"{snippet?["name"],SnippetNameWidth} {snippet?["command"]}");
        return 0;
    }

    /// <summary>
    /// braneto read [--pane ID] [--lines N]: the last command and its
    /// output; or, with --lines, the terminal's last N lines.
    /// </summary>
    static JsonObject ReadArguments(string[] args)
    {
        JsonObject arguments = new()
        {
            ["pane"] = Pane(args), ["what"] = Option(args, Options.Lines) == null ? "last_command" : "lines"
        };
        if (int.TryParse(Option(args, Options.Lines), out int count)) arguments["count"] = count;
        return arguments;
    }

    /// <summary>
    /// braneto wait [--pane ID] [--match REGEX | --agent] [--timeout S]:
    /// until the command finishes, or a line matches; or, with --agent,
    /// until the terminal's agent ends its turn.
    /// </summary>
    static JsonObject WaitArguments(string[] args)
    {
        // --agent wins over --match; with both given, until is agent_done but pattern is still
        // sent.
        string until = args.Contains(Options.Agent) ? "agent_done"
            : Option(args, Options.Match) == null ? "command_finished" : "output_matches";
        JsonObject arguments = new()
        {
            ["pane"] = Pane(args), ["until"] = until,
            ["pattern"] = Option(args, Options.Match)
        };
        // A timeout that is not an integer is left out, so the API's own default applies.
        if (int.TryParse(Option(args, Options.Timeout), out int timeout)) arguments["timeout_s"] = timeout;
        return arguments;
    }

    /// <summary>Its tasks: braneto tasks [--json] | show ID | tick ID NUMBERS | done ID …</summary>
    static int Tasks(string[] args)
    {
        switch (args)
        {
            // List patterns need the task id (and for tick, the numbers). Anything that does not
            // fit, such as "show" with no id, falls through to TaskList.
            case [Commands.Show, string show, ..]: return Print(Api.Pretty(Api.Call("task", new JsonObject { ["task"] = show })));
            case [Commands.Tick, string tick, string numbers, ..]: return Done(Api.Call("task_tick", new JsonObject { ["task"] = tick, ["tick"] = numbers }));
            case [Commands.Done, string done, ..]: return Done(Api.Call("task_done", new JsonObject
            {
                ["task"] = done, ["summary"] = Option(args[2..], Options.Summary) ?? "", ["step"] = Option(args[2..], Options.Step)
            }));
            default: return TaskList(args);
        }
    }

    static int TaskList(string[] args)
    {
        // The tasks sit under a "tasks" property of the reply; a missing one prints nothing.
        JsonArray tasks = Api.Call("tasks", new JsonObject())?["tasks"]?.AsArray() ?? [];
        if (args.Contains(Options.Json)) return Print(Api.Pretty(tasks));
        foreach (JsonNode? task in tasks) Console.WriteLine($"{task?["id"],IdWidth} {task?["status"],StateWidth} {task?["title"]}");
        return 0;
    }

    /// <summary>Prints braneto wait/read's result: the command and its lines.</summary>
    static int Output(JsonNode? result)
    {
        // The timeout is checked before anything else is printed, so a timed-out wait writes only
        // to stderr and exits with 2.
        if (JsonRead.AsBool(result?["timedOut"]) == true)
        {
            Console.Error.WriteLine("Timed out.");
            return TimedOut;
        }
        string? header = result?["command"]?.ToString();
        if (!string.IsNullOrEmpty(header))
            Console.WriteLine($"$ {header}{(result!["exitCode"] is { } exit ? $"  [exit {exit}]" : "")}");
        string? matched = result?["matched"]?.ToString();
        if (!string.IsNullOrEmpty(matched)) Console.WriteLine(matched);
        string? reply = result?["reply"]?.ToString();
        // An agent's reply ends the output early, so the terminal lines are not printed after it.
        if (!string.IsNullOrEmpty(reply)) { Console.WriteLine(reply); return 0; }
        string? agent = result?["agent"]?.ToString();
        // The agent's name goes to stderr so that stdout holds only the terminal's output.
        if (!string.IsNullOrEmpty(agent)) Console.Error.WriteLine($"The agent's turn ended: {agent}.");
        foreach (JsonNode? line in result?["lines"]?.AsArray() ?? [])
            Console.WriteLine(line?.ToString());
        return 0;
    }

    /// <summary>Gathers --var NAME=VALUE pairs into an object for the snippet action.</summary>
    static JsonObject Vars(string[] args)
    {
        JsonObject vars = [];
        // Stops one short of the end so args[at + 1] exists; a trailing "--var" with no value is
        // ignored.
        for (int at = 0; at < args.Length - 1; at++)
        {
            if (args[at] != Options.Var) continue;
            int assignment = args[at + 1].IndexOf('=');
            // The split is at the first '=', so "A=b=c" gives A → "b=c". "=x" and words without
            // '=' are skipped, and a repeated name keeps its last value.
            if (assignment > 0) vars[args[at + 1][..assignment]] = args[at + 1][(assignment + 1)..];
        }
        return vars;
    }

    static int List(string[] args)
    {
        JsonArray panes = Api.Call("list")?.AsArray() ?? [];
        if (args.Contains(Options.Json)) return Print(Api.Pretty(panes));
        foreach (JsonNode? pane in panes)
        {
            // An agent's name takes precedence; otherwise a non-empty busy value shows as "running
            // <busy>", else the column is blank.
            string state = pane?["agent"]?.ToString() ?? (
                pane?["busy"]?.ToString() is { Length: > 0 } busy ? "running " + busy : "");
            Console.WriteLine($"{pane?["id"],IdWidth} {pane?["title"],TitleWidth} {pane?["workspace"],WorkspaceWidth} {state,StateWidth} {pane?["cwd"]}");
        }
        return 0;
    }

    /// <summary>braneto history [words] [--failed] [--in FOLDER] [--limit N].</summary>
    static int History(string[] args)
    {
        // Only the leading words before the first "--" argument form the query: "history git push
        // --failed" searches "git push".
        List<string> words = [.. args.TakeWhile(arg => !arg.StartsWith("--"))];
        JsonObject query = new()
        {
            ["query"] = string.Join(' ', words),
            ["failed"] = args.Contains(Options.Failed) ? true : null,
            ["in"] = Option(args, Options.In),
            ["limit"] = int.TryParse(Option(args, Options.Limit), out int limit) ? limit : ApiDefaults.HistoryLimit
        };
        JsonArray entries = Api.Call("history", query)?.AsArray() ?? [];
        foreach (JsonNode? entry in entries)
        {
            // A missing exit code shows as "?", and any entry whose code is not "0" is marked with
            // "x ".
            string exit = entry?["exitCode"]?.ToString() ?? "?";
            Console.WriteLine($"{(exit == "0" ? "  " : "x ")}{entry?["command"]}    [{exit}] {entry?["cwd"]}");
        }
        return 0;
    }

    /// <summary>
    /// braneto open: arguments for the "open" action. Everything after
    /// "--" is a command for the new terminal, sent both as one string
    /// and as its words.
    /// </summary>
    public static JsonObject OpenArguments(string[] args)
    {
        // Only the first "--" splits the arguments, and flags are read only before it, so a
        // "--cwd" inside the command stays part of the command.
        int separator = Array.IndexOf(args, Options.EndOfOptions);
        string[] options = separator < 0 ? args : args[..separator];
        string? cwd = Option(options, Options.Cwd);
        string[]? command = separator < 0 ? null : args[(separator + 1)..];
        return new JsonObject
        {
            ["profile"] = Option(options, Options.Profile),
            ["cwd"] = cwd is null ? null : Path.GetFullPath(cwd),
            ["name"] = Option(options, Options.Name),
            ["workspace"] = Option(options, Options.Workspace),
            ["command"] = command is null ? null : string.Join(' ', command),
            ["argv"] = command is null ? null : new JsonArray([.. command.Select(word => (JsonNode?)word)])
        };
    }

    /// <summary>The pane ID: --pane, else BRANETO_PANE_ID.</summary>
    public static string? Pane(string[] args) => Option(args, Options.Pane) ?? Environment.GetEnvironmentVariable("BRANETO_PANE_ID");

    public static string? Option(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        // The first occurrence wins, and whatever follows it is taken as the value, even another
        // flag: "--pane --enter" yields "--enter". A flag in last place yields null.
        return at < 0 || at + 1 >= args.Length ? null : args[at + 1];
    }

    static int Print(string text) { Console.WriteLine(text); return 0; }
    /// <summary>
    /// Discards the reply: the call has already run, and a failure would have surfaced as an
    /// ApiException.
    /// </summary>
    static int Done(JsonNode? _) => 0;

    static int Fail(string message)
    {
        Console.Error.WriteLine("braneto: " + message);
        return Failed;
    }
}
