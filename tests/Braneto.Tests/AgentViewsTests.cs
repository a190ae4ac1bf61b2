using System.Text.Json;

namespace Braneto.Tests;

public class AgentViewsTests
{
    private static string Text(JsonElement m, string name) => m.GetProperty(name).GetString()!;

    private static string[] Texts(JsonElement list, string name) => [.. list.EnumerateArray().Select(e => Text(e, name))];

    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Limits_refresh_answers_claudes_plan_and_last_limits_and_the_limits_of_the_newest_codex_session()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var claude = Write(Path.Combine(bin, "claude"),
            "#!/bin/sh\n[ \"$1 $2\" = \"auth status\" ] && echo '{\"loggedIn\":true,\"authMethod\":\"claude.ai\",\"subscriptionType\":\"max\"}'\n");
        File.SetUnixFileMode(claude, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Write(Path.Combine(TestPlatform.CodexFolder, "sessions", "2026", "01", "02", $"rollout-2026-01-02T03-04-05-{Guid.NewGuid()}.jsonl"),
            """
            {"timestamp":"2026-01-02T03:04:05Z","type":"session_meta","payload":{"id":"s"}}
            {"timestamp":"2026-01-02T03:04:06Z","type":"event_msg","payload":{"type":"token_count","rate_limits":{"primary":{"used_percent":10,"window_minutes":300,"resets_at":1767323046},"secondary":{"used_percent":20,"window_minutes":10080,"resets_at":1767900000}}}}
            {"timestamp":"2026-01-02T03:05:06Z","type":"event_msg","payload":{"type":"token_count","rate_limits":{"primary":{"used_percent":12.5,"window_minutes":300,"resets_at":1767323046},"secondary":{"used_percent":140,"window_minutes":10080,"resets_at":1767900000}}}}

            """);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var platform = new TestPlatform { Pipe = "braneto-test-" + Guid.NewGuid().ToString("N")[..12] };
            var host = platform.Start();
            var pane = "limits-" + Guid.NewGuid();
            host.OnMessage(TestPlatform.Message(new { type = "start", id = pane, cwd = bin, cols = 80, rows = 24 }), null);
            var status = """{"session_id":"s","rate_limits":{"five_hour":{"used_percentage":30,"resets_at":1767323046},"seven_day":{"used_percentage":55}}}""";
            Programs.Run("braneto-hook", new Dictionary<string, string?> { ["BRANETO_PANE_ID"] = pane, ["BRANETO_PIPE"] = platform.Pipe },
                status, "statusline", "1", "claude");
            platform.WaitFor("claude:limits");
            var asked = platform.Posted;
            host.OnMessage(TestPlatform.Message(new { type = "limits:refresh", agent = "claude" }), null);
            host.OnMessage(TestPlatform.Message(new { type = "limits:refresh", agent = "codex" }), null);

            var plan = platform.WaitFor("claude:plan");
            Assert.Equal(("max", "claude.ai"), (Text(plan, "subscription"), Text(plan, "authMethod")));
            var claudeLimits = platform.WaitFor("claude:limits", after: asked);
            Assert.Equal((30, 55), (claudeLimits.GetProperty("fiveHour").GetProperty("used").GetDouble(), claudeLimits.GetProperty("sevenDay").GetProperty("used").GetDouble()));
            var codexLimits = platform.WaitFor("codex:limits");
            Assert.Equal(12.5, codexLimits.GetProperty("fiveHour").GetProperty("used").GetDouble());
            Assert.Equal(1767323046, codexLimits.GetProperty("fiveHour").GetProperty("resetsAt").GetInt64());
            Assert.Equal(100, codexLimits.GetProperty("sevenDay").GetProperty("used").GetDouble());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Codex_models_lists_the_listed_models_of_codexs_cache_in_their_order_and_the_configured_default()
    {
        Write(Path.Combine(TestPlatform.CodexFolder, "models_cache.json"), """
            {"fetched_at":"2026-01-02T00:00:00Z","models":[
              {"slug":"gpt-5-codex","display_name":"GPT-5 Codex","description":"For coding","visibility":"list","priority":2},
              {"slug":"gpt-5","display_name":"GPT-5","visibility":"list","priority":1},
              {"slug":"internal","display_name":"Hidden","visibility":"hide","priority":0}]}
            """);
        Write(Path.Combine(TestPlatform.CodexFolder, "config.toml"), "model = \"gpt-5-codex\"\n\n[profiles.other]\nmodel = \"gpt-5\"\n");
        var platform = new TestPlatform();
        platform.Start().OnMessage(TestPlatform.Message(new { type = "codex:models" }), null);

        var list = platform.WaitFor("codex:models");
        Assert.Equal(["gpt-5", "gpt-5-codex"], Texts(list.GetProperty("models"), "id"));
        Assert.Equal("For coding", Text(list.GetProperty("models")[1], "description"));
        Assert.Equal("gpt-5-codex", Text(list, "default"));
    }

    [Fact]
    public void Agent_rules_lists_a_projects_claude_rules_copies_two_as_codex_rules_and_a_folder_without_rules_lists_none()
    {
        var project = Directory.CreateTempSubdirectory().FullName;
        var bare = Directory.CreateTempSubdirectory().FullName;
        Write(Path.Combine(project, ".claude", "settings.json"),
            """{"permissions":{"allow":["Bash(npm run test:*)","Bash(git status)","Read(./src/**)"],"deny":["Bash(rm -rf:*)"]}}""");
        var platform = new TestPlatform();
        var host = platform.Start();

        host.OnMessage(TestPlatform.Message(new { type = "agentRules:read", folder = project }), null);
        var list = platform.WaitFor("agentRules:list", m => Text(m, "folder") == project);
        var rules = list.GetProperty("rules");
        Assert.Equal(["Bash(npm run test:*)", "Bash(git status)", "Read(./src/**)", "Bash(rm -rf:*)"], Texts(rules, "text"));
        Assert.Equal(["npm run test", null, null, "rm -rf"], rules.EnumerateArray().Select(r => r.GetProperty("command").GetString()));
        Assert.Equal(Path.Combine(project, ".codex", "rules", "default.rules"), Text(list, "file"));

        host.OnMessage(TestPlatform.Message(new
        {
            type = "agentRules:copy", folder = project,
            rules = new[] { new { text = "Bash(npm run test:*)", decision = "allow" }, new { text = "Bash(rm -rf:*)", decision = "forbidden" } },
        }), null);
        var copied = platform.WaitFor("agentRules:copied");
        Assert.Equal(2, copied.GetProperty("count").GetInt32());
        Assert.Equal(
            ["prefix_rule(pattern = [\"npm\", \"run\", \"test\"], decision = \"allow\")", "prefix_rule(pattern = [\"rm\", \"-rf\"], decision = \"forbidden\")"],
            File.ReadAllLines(Text(copied, "file")));

        host.OnMessage(TestPlatform.Message(new { type = "agentRules:read", folder = bare }), null);
        Assert.Empty(platform.WaitFor("agentRules:list", m => Text(m, "folder") == bare).GetProperty("rules").EnumerateArray());
    }

    [Fact]
    public void Compact_watch_streams_a_claude_sessions_lines_and_follows_an_appended_one()
    {
        var session = Guid.NewGuid().ToString();
        var transcript = Write(Path.Combine(TestPlatform.ClaudeFolder, "projects", "-work-app", session + ".jsonl"), $$$"""
            {"type":"user","uuid":"u1","sessionId":"{{{session}}}","cwd":"/work/app","message":{"role":"user","content":"Fix the build"}}
            {"type":"assistant","uuid":"a1","sessionId":"{{{session}}}","message":{"role":"assistant","content":[{"type":"text","text":"Looking at it."},{"type":"tool_use","id":"toolu_1","name":"Bash","input":{"command":"make all"}}]}}

            """);
        var platform = new TestPlatform();
        platform.Start().OnMessage(TestPlatform.Message(new { type = "compact:watch", id = "pane-compact", session, agent = "claude" }), null);

        var all = platform.WaitFor("compact:lines", m => m.GetProperty("all").GetBoolean()).GetProperty("lines");
        Assert.Equal(["prompt", "reply", "tool"], Texts(all, "kind"));
        Assert.Equal(["Fix the build", "Looking at it.", "make all"], Texts(all, "text"));
        Assert.False(all[2].GetProperty("done").GetBoolean());

        File.AppendAllText(transcript, $$$"""{"type":"user","uuid":"u2","sessionId":"{{{session}}}","message":{"role":"user","content":[{"type":"tool_result","tool_use_id":"toolu_1","content":"no rule to make target","is_error":true}]}}""" + "\n");
        var added = platform.WaitFor("compact:lines", m => !m.GetProperty("all").GetBoolean());
        Assert.Equal("pane-compact", Text(added, "id"));
        var result = Assert.Single(added.GetProperty("lines").EnumerateArray());
        Assert.Equal(("toolu_1", true, true), (Text(result, "key"), result.GetProperty("done").GetBoolean(), result.GetProperty("failed").GetBoolean()));
    }

    [Fact]
    public void Compact_files_suggests_the_files_of_a_folder_that_match_names_first_and_skips_dependencies()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "src/app/readme.md", "readme.txt", "node_modules/x/readme.js", "docs/other.md" })
            Write(Path.Combine(folder, file), "");
        var platform = new TestPlatform();
        platform.Start().OnMessage(TestPlatform.Message(new { type = "compact:files", requestId = "f1", dir = folder, text = "read" }), null);

        var found = platform.WaitFor("compact:filesFound", m => Text(m, "requestId") == "f1");
        Assert.Equal(["readme.txt", "src/app/readme.md"], found.GetProperty("paths").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public void Two_prompts_added_to_a_terminal_are_listed_oldest_first_with_the_steps_of_their_session()
    {
        var pane = "pane-" + Guid.NewGuid();
        var session = Guid.NewGuid().ToString();
        Write(Path.Combine(TestPlatform.ClaudeFolder, "projects", "-work-app", session + ".jsonl"), """
            {"type":"assistant","uuid":"a1","timestamp":"2026-01-02T03:04:05.000Z","message":{"content":[{"type":"tool_use","id":"toolu_1","name":"Bash","input":{"command":"make\nall"}}]}}
            {"type":"user","uuid":"u1","timestamp":"2026-01-02T03:04:06.000Z","message":{"content":[{"type":"tool_result","tool_use_id":"toolu_1","is_error":true}]}}
            {"type":"assistant","uuid":"a2","timestamp":"2026-01-02T03:04:07.000Z","message":{"content":[{"type":"text","text":" Done. "}]}}

            """);
        var platform = new TestPlatform();
        var host = platform.Start();
        host.OnMessage(TestPlatform.Message(new { type = "prompt:add", id = pane, session, text = "  first prompt  " }), null);
        host.OnMessage(TestPlatform.Message(new { type = "prompt:add", id = pane, session, text = "second prompt" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "prompts:list", requestId = "p1", id = pane, sessions = new[] { session } }), null);

        var listed = platform.WaitFor("prompts:listed", m => Text(m, "requestId") == "p1");
        Assert.Equal(["first prompt", "second prompt"], Texts(listed.GetProperty("prompts"), "text"));
        Assert.Equal(JsonValueKind.Null, listed.GetProperty("error").ValueKind);
        var steps = listed.GetProperty("steps");
        Assert.Equal(["make all", "Done."], Texts(steps, "text"));
        Assert.Equal(("Bash", true, false), (Text(steps[0], "tool"), steps[0].GetProperty("failed").GetBoolean(), steps[1].GetProperty("failed").GetBoolean()));
    }
}
