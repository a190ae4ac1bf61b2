using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Agent;
using Braneto.Desktop;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

public class PipeTests : IDisposable
{
    private readonly TestPlatform _platform = new() { Pipe = "braneto-test-" + Guid.NewGuid().ToString("N")[..12] };
    private readonly PageHost _host;
    private readonly HashSet<string> _answered = [];

    public PipeTests() => _host = _platform.Start();

    public void Dispose() => _platform.Dispose();

    private Dictionary<string, string?> Env => new()
    {
        ["BRANETO_PIPE"] = _platform.Pipe, ["BRANETO_PANE_ID"] = null, ["BRANETO_AGENT_SHIM"] = null,
    };

    private void Send(object message) => _host.OnMessage(TestPlatform.Message(message), null);

    private (JsonElement Args, int Code, string Output, string Error) Braneto(string method, object? answer, params string[] args) =>
        Answered("", method, answer, args);

    /// <summary>Runs <c>braneto</c> and answers its page call as the page would: the call's arguments and what it wrote.</summary>
    private (JsonElement Args, int Code, string Output, string Error) Answered(string input, string method, object? answer, params string[] args)
    {
        var run = Task.Run(() => Programs.Run("braneto", Env, input, args));
        var call = _platform.WaitFor("api", m => m.GetProperty("method").GetString() == method
            && !_answered.Contains(m.GetProperty("requestId").GetString()!));
        var id = call.GetProperty("requestId").GetString()!;
        _answered.Add(id);
        Send(new { type = "api:result", requestId = id, result = answer });
        var (code, output, error) = run.Result;
        return (call.GetProperty("args"), code, output, error);
    }

    private Dictionary<string, string?> StartedPane()
    {
        var pane = "hook-" + Guid.NewGuid().ToString("N")[..8];
        Send(new { type = "start", id = pane, cols = 80, rows = 24 });
        return new Dictionary<string, string?>(Env) { ["BRANETO_PANE_ID"] = pane };
    }

    private void AllowTyping(bool allowed) =>
        Send(new { type = "settings:save", group = "agents", values = new { apiAllowInput = allowed } });

    [Fact]
    public void List_state_and_status_reach_the_page_and_print_its_answer()
    {
        var list = Braneto("list", new[] { new { id = "p1", title = "build", workspace = "main", busy = "make", cwd = "/src" } }, "list");
        Assert.Equal(0, list.Code);
        Assert.Matches(@"^p1\s+build\s+main\s+running make\s+/src", list.Output);

        var state = Braneto("state", new { id = "p2", exitCode = 3 }, "state", "--pane", "p2");
        Assert.Equal("p2", state.Args.GetProperty("pane").GetString());
        Assert.Equal(3, JsonNode.Parse(state.Output)!["exitCode"]!.GetValue<int>());

        var status = Braneto("status", null, "status", "testing", "--pane", "p2");
        Assert.Equal((0, "testing", "p2"), (status.Code, status.Args.GetProperty("text").GetString(), status.Args.GetProperty("pane").GetString()));
    }

    [Fact]
    public void Open_sends_its_options_and_prints_the_new_terminal()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var open = Braneto("open", new { id = "p9" }, "open", "--cwd", folder, "--name", "logs", "--workspace", "ops");
        Assert.Equal((0, "p9"), (open.Code, open.Output.Trim()));
        Assert.Equal(folder, open.Args.GetProperty("cwd").GetString());
        Assert.Equal("logs", open.Args.GetProperty("name").GetString());
        Assert.Equal("ops", open.Args.GetProperty("workspace").GetString());
    }

    [Fact]
    public void Send_is_refused_until_typing_is_allowed_then_typed()
    {
        AllowTyping(false);
        var refused = Programs.Run("braneto", Env, args: ["send", "ls", "--pane", "p1"]);
        Assert.Equal(1, refused.Code);
        Assert.Contains("Let scripts and agents type", refused.Error);
        var opened = Programs.Run("braneto", Env, args: ["open", "--", "make"]);
        Assert.Contains("Let scripts and agents type", opened.Error);

        AllowTyping(true);
        var send = Braneto("send", new { sent = true }, "send", "ls", "--pane", "p1", "--enter");
        AllowTyping(false);
        Assert.Equal(0, send.Code);
        Assert.Equal(("ls", true, "p1"), (send.Args.GetProperty("text").GetString(), send.Args.GetProperty("enter").GetBoolean(), send.Args.GetProperty("pane").GetString()));
    }

    [Fact]
    public void Tasks_and_its_verbs_reach_the_page()
    {
        var tasks = Braneto("tasks", new { tasks = new[] { new { id = "t1", status = "todo", title = "Write tests" } } }, "tasks");
        Assert.Matches(@"^t1\s+todo\s+Write tests", tasks.Output);

        var show = Braneto("task", new { id = "t1", steps = new[] { "one" } }, "tasks", "show", "t1");
        Assert.Equal("t1", show.Args.GetProperty("task").GetString());
        Assert.Equal("one", JsonNode.Parse(show.Output)!["steps"]![0]!.GetValue<string>());

        var tick = Braneto("task_tick", null, "tasks", "tick", "t1", "1,3");
        Assert.Equal((0, "1,3"), (tick.Code, tick.Args.GetProperty("tick").GetString()));

        var done = Braneto("task_done", null, "tasks", "done", "t1", "--summary", "wrote them", "--step", "2");
        Assert.Equal((0, "wrote them", "2"), (done.Code, done.Args.GetProperty("summary").GetString(), done.Args.GetProperty("step").GetString()));
    }

    [Fact]
    public void Snippet_list_and_run_reach_the_page()
    {
        var list = Braneto("snippets", new[] { new { name = "deploy", command = "make deploy ENV={{env}}" } }, "snippet", "list");
        Assert.Matches(@"^deploy\s+make deploy ENV=\{\{env\}\}", list.Output);

        AllowTyping(true);
        var run = Braneto("snippet", new { command = "make deploy ENV=prod" }, "snippet", "run", "deploy", "--pane", "p1", "--var", "env=prod");
        AllowTyping(false);
        Assert.Equal((0, "make deploy ENV=prod"), (run.Code, run.Output.Trim()));
        Assert.Equal("prod", run.Args.GetProperty("vars").GetProperty("env").GetString());
    }

    [Fact]
    public void Read_and_wait_print_the_output_with_its_secrets_redacted()
    {
        var token = "ghp_" + new string('a', 36);
        var read = Braneto("read", new { command = "make", exitCode = 2, lines = new[] { "error: no rule", "token " + token } }, "read", "--pane", "p1", "--lines", "5");
        Assert.Equal(("lines", 5), (read.Args.GetProperty("what").GetString(), read.Args.GetProperty("count").GetInt32()));
        Assert.StartsWith("$ make  [exit 2]\nerror: no rule\ntoken [redacted]", read.Output);

        var wait = Braneto("wait", new { matched = "ready on 3000", lines = Array.Empty<string>() }, "wait", "--pane", "p1", "--match", "ready", "--timeout", "3");
        Assert.Equal(("output_matches", "ready", 3), (wait.Args.GetProperty("until").GetString(), wait.Args.GetProperty("pattern").GetString(), wait.Args.GetProperty("timeout_s").GetInt32()));
        Assert.Equal((0, "ready on 3000"), (wait.Code, wait.Output.Trim()));

        var late = Braneto("wait", new { timedOut = true }, "wait", "--pane", "p1", "--agent");
        Assert.Equal((2, "Timed out."), (late.Code, late.Error.Trim()));
    }

    [Fact]
    public void History_is_answered_by_the_host_filtered_as_asked()
    {
        var word = "pipe" + Guid.NewGuid().ToString("N")[..8];
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Send(new { type = "history:command", entry = new { command = $"echo {word} one", at = now - 1000, exitCode = 0, cwd = "/srv/alpha" } });
        Send(new { type = "history:command", entry = new { command = $"echo {word} two", at = now, exitCode = 1, cwd = "/srv/beta" } });

        string[] History(params string[] args) =>
            Programs.Run("braneto", Env, args: ["history", word, .. args]).Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal([$"x echo {word} two    [1] /srv/beta", $"  echo {word} one    [0] /srv/alpha"], History());
        Assert.Equal([$"x echo {word} two    [1] /srv/beta"], History("--failed"));
        Assert.Equal([$"  echo {word} one    [0] /srv/alpha"], History("--in", "alpha"));
        Assert.Single(History("--limit", "1"));
    }

    [Fact]
    public void Mcp_lists_its_tools_over_stdio_and_calls_one()
    {
        var input = string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_terminals","arguments":{}}}""") + "\n";
        var run = Answered(input, "list", new[] { new { id = "p1", title = "build" } }, "mcp");
        var replies = run.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!).ToList();

        Assert.Equal("braneto", replies[0]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        Assert.Contains(replies[1]["result"]!["tools"]!.AsArray(), tool => tool!["name"]!.GetValue<string>() == "list_terminals");
        var called = replies[2]["result"]!;
        Assert.False(called["isError"]!.GetValue<bool>());
        Assert.Equal("p1", JsonNode.Parse(called["content"]![0]!["text"]!.GetValue<string>())![0]!["id"]!.GetValue<string>());
    }

    [Fact]
    public void A_hook_event_of_a_known_pane_posts_its_state_and_an_unknown_pane_is_answered_as_unknown()
    {
        var hook = StartedPane();
        Assert.Equal(0, Programs.Run("braneto-hook", hook, """{"session_id":"s1"}""", [.. AgentHooks.EventArgument.Split(' '), AgentHooks.Claude, "Stop"]).Code);

        var posted = _platform.WaitFor("agent", m => m.GetProperty("id").GetString() == hook["BRANETO_PANE_ID"]);
        Assert.Equal(("done", "Stop", "s1"), (posted.GetProperty("state").GetString(), posted.GetProperty("event").GetString(), posted.GetProperty("session").GetString()));
        Assert.Equal("{\"ok\":false}", Protocol.Send(_platform.Pipe!, Protocol.Message("nobody", "Stop", "{}"), TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void The_status_line_form_prints_claudes_line_and_reports_the_limits_context_and_cost()
    {
        var hook = StartedPane();
        var payload = """
            {"session_id":"s1","model":{"display_name":"Opus"},"rate_limits":{"five_hour":{"used_percentage":10}},
             "context_window":{"used_percentage":42,"context_window_size":200000},"cost":{"total_cost_usd":1.5,"total_duration_ms":900}}
            """;
        var (code, output, _) = Programs.Run("braneto-hook", hook, payload, [.. AgentHooks.StatusEventArgument.Split(' '), AgentHooks.Claude]);
        Assert.Equal((0, "Opus · 42% context · $1.50"), (code, output.Trim()));

        bool Ours(JsonElement m) => m.GetProperty("id").GetString() == hook["BRANETO_PANE_ID"];
        Assert.Equal(10, _platform.WaitFor("claude:limits").GetProperty("fiveHour").GetProperty("used").GetDouble());
        Assert.Equal(200000, _platform.WaitFor("claude:context", Ours).GetProperty("size").GetInt64());
        Assert.Equal(1.5, _platform.WaitFor("claude:cost", Ours).GetProperty("usd").GetDouble());
    }

    [Fact]
    public void Claude_plus_runs_the_real_agent_with_the_settings_file_added()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var claude = Path.Combine(folder, "claude");
        File.WriteAllText(claude, "#!/bin/sh\necho \"$@\"\n");
        File.SetUnixFileMode(claude, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var shim = new Dictionary<string, string?>(Env)
        {
            ["PATH"] = folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            ["BRANETO_AGENT_SETTINGS"] = AgentHooks.ClaudeSettingsPath,
        };

        var (code, output, _) = Programs.Run("claude+", shim, args: ["--resume", "x"]);

        Assert.Equal(0, code);
        Assert.Equal($"--mcp-config {AgentHooks.ClaudeMcpPath} --settings {AgentHooks.ClaudeSettingsPath} --resume x", output.Trim());
    }
}
