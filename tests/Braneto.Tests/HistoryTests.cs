using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Features;
using Braneto.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Braneto.Tests;

public class HistoryTests
{
    private const string Token = "ghp_abcdefghijklmnopqrstuvwxyz0123456789";
    private const string CodeShape = "^([A-Z2-9]{4}-){5}[A-Z2-9]{4}$";

    private static JsonElement Msg(object message) => TestPlatform.Message(message);
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static string Folder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>Sends a message and waits for the host's first answer of that type after it.</summary>
    private static JsonElement Ask(TestPlatform platform, PageHost host, object message, string answer, Func<JsonElement, bool>? where = null)
    {
        var after = platform.Posted;
        host.OnMessage(Msg(message), null);
        return platform.WaitFor(answer, where, after);
    }

    private static string[] Commands(TestPlatform platform, PageHost host) =>
        [.. Ask(platform, host, new { type = "history:commands" }, "history:commands").GetProperty("entries").EnumerateArray()
            .Select(e => e.GetProperty("command").GetString()!)];

    private static string[] Closed(TestPlatform platform, PageHost host) =>
        [.. Ask(platform, host, new { type = "history:list" }, "history").GetProperty("entries").EnumerateArray()
            .Select(e => e.GetProperty("id").GetString()!)];

    /// <summary>Makes the folder's keys unreadable here, as a vault copied from another PC is.</summary>
    private static void LockOut(string folder)
    {
        var path = Path.Combine(folder, "keys.json");
        var keys = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var unreadable = Convert.ToBase64String(new byte[48]);
        keys["dpapiKey"] = unreadable;
        keys["dpapiCode"] = unreadable;
        File.WriteAllText(path, keys.ToJsonString());
    }

    [Fact]
    public void Settings_save_shows_in_the_next_load_and_a_sound_outside_its_set_is_refused()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var original = Ask(platform, host, new { type = "settings:load" }, "settings").GetProperty("settings").GetProperty("notifications");
        JsonNode With(string sound) { var values = JsonNode.Parse(original.GetRawText())!; values["soundDone"] = sound; return values; }
        string SoundDone() => Ask(platform, host, new { type = "settings:load" }, "settings")
            .GetProperty("settings").GetProperty("notifications").GetProperty("soundDone").GetString()!;
        try
        {
            host.OnMessage(Msg(new { type = "settings:save", group = "notifications", values = With("ping-1") }), null);
            Assert.Equal("ping-1", SoundDone());
            host.OnMessage(Msg(new { type = "settings:save", group = "notifications", values = With("siren") }), null);
            Assert.Equal("none", SoundDone());
        }
        finally { host.OnMessage(Msg(new { type = "settings:save", group = "notifications", values = original }), null); }
    }

    [Fact]
    public void Closed_tabs_are_listed_deleted_one_by_one_and_cleared()
    {
        var platform = new TestPlatform { VaultFolder = Folder() };
        var host = platform.Start();
        host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-1", name = "one", closedAt = Now, lines = new[] { "a" } } }), null);
        host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-2", name = "two", closedAt = Now + 1, lines = new[] { "b" } } }), null);
        Assert.Equal(["tab-2", "tab-1"], Closed(platform, host));
        host.OnMessage(Msg(new { type = "history:delete", id = "tab-1" }), null);
        Assert.Equal(["tab-2"], Closed(platform, host));
        Assert.Empty(Ask(platform, host, new { type = "history:clear" }, "history").GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task Commands_come_back_to_the_page_and_to_braneto_history_with_a_secret_redacted_when_asked()
    {
        var platform = new TestPlatform { VaultFolder = Folder() };
        var host = platform.Start();
        var session = Ask(platform, host, new { type = "settings:load" }, "settings").GetProperty("settings").GetProperty("session");
        var redacting = JsonNode.Parse(session.GetRawText())!;
        redacting["redactSecrets"] = true;
        host.OnMessage(Msg(new { type = "settings:save", group = "session", values = redacting }), null);
        try
        {
            host.OnMessage(Msg(new { type = "history:command", entry = new { command = "git status", at = Now, exitCode = 0, cwd = "/src" } }), null);
            host.OnMessage(Msg(new { type = "history:command", entry = new { command = "export GH_TOKEN=" + Token, at = Now + 1 } }), null);
            host.OnMessage(Msg(new { type = "history:command", entry = new { command = "$c = New-Object PSCredential \"svc\", 'swordfish'", at = Now + 2 } }), null);
            host.OnMessage(Msg(new { type = "history:command", entry = new { command = "too old", at = Now - (long)TimeSpan.FromDays(31).TotalMilliseconds } }), null);
        }
        finally { host.OnMessage(Msg(new { type = "settings:save", group = "session", values = session }), null); }

        Assert.Equal(["git status", "export GH_TOKEN=[redacted]", "$c = New-Object PSCredential \"svc\", '[redacted]'"], Commands(platform, host));
        var answer = await platform.Services.GetRequiredService<PageApi>().HandleAsync(new JsonObject { ["v"] = 1, ["api"] = "history", ["query"] = "", ["limit"] = 30 });
        Assert.Equal(["$c = New-Object PSCredential \"svc\", '[redacted]'", "export GH_TOKEN=[redacted]", "git status"], answer["result"]!.AsArray().Select(e => e!["command"]!.GetValue<string>()));
    }

    [Fact]
    public void Saved_state_comes_back_in_the_boot_message_after_a_restart()
    {
        var folder = Folder();
        var first = new TestPlatform { VaultFolder = folder };
        first.Start().OnMessage(Msg(new { type = "state:save", state = new { workspaces = new[] { new { name = "kept" } } } }), null);

        var platform = new TestPlatform { VaultFolder = folder };
        var boot = Ask(platform, platform.Start(), new { type = "settings:load" }, "settings");
        Assert.Equal("kept", boot.GetProperty("workspaces").GetProperty("workspaces")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void Earlier_output_is_found_by_search_and_read_back_by_tail()
    {
        var platform = new TestPlatform { VaultFolder = Folder() };
        var host = platform.Start();
        host.OnMessage(Msg(new { type = "earlier:add", id = "pane-1", lines = new[] { "build started", "needle found", "build done" } }), null);

        var found = Ask(platform, host, new { type = "earlier:search", requestId = "s", query = "needle" }, "earlier:found");
        var hit = Assert.Single(found.GetProperty("hits").EnumerateArray());
        Assert.Equal("pane-1", hit.GetProperty("id").GetString());
        Assert.Contains("needle found", hit.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
        var tail = Ask(platform, host, new { type = "earlier:tail", requestId = "t", id = "pane-1", count = 2 }, "earlier:tail",
            m => m.TryGetProperty("lines", out _));
        Assert.Equal(["needle found", "build done"], tail.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
    }

    [Fact]
    public void History_stats_count_a_dry_run_removes_nothing_and_a_real_one_removes()
    {
        var platform = new TestPlatform { VaultFolder = Folder() };
        var host = platform.Start();
        host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-1", name = "one", closedAt = Now, lines = new[] { "a" } } }), null);
        host.OnMessage(Msg(new { type = "history:command", entry = new { command = "make", at = Now } }), null);
        int Count(string kind) => Ask(platform, host, new { type = "history:stats", requestId = "s", open = Array.Empty<string>() }, "history:stats")
            .GetProperty("stats").GetProperty("kinds").EnumerateArray().Single(k => k.GetProperty("kind").GetString() == kind).GetProperty("count").GetInt32();
        JsonElement Remove(bool dryRun) => Ask(platform, host,
            new { type = "history:remove", requestId = "r", dryRun, plan = new { kinds = new[] { "closed", "commands" } } }, "history:removed").GetProperty("result");

        Assert.Equal((1, 1), (Count("closed"), Count("commands")));
        var dry = Remove(dryRun: true);
        Assert.Equal((1, 1), (dry.GetProperty("closed").GetInt32(), dry.GetProperty("commands").GetInt32()));
        Assert.Equal((1, 1), (Count("closed"), Count("commands")));
        var real = Remove(dryRun: false);
        Assert.Equal((1, 1), (real.GetProperty("closed").GetInt32(), real.GetProperty("commands").GetInt32()));
        Assert.Equal((0, 0), (Count("closed"), Count("commands")));

        // Trimming closed logs' earlier output, narrowed to one workspace, leaves the other workspace's.
        foreach (var ws in new[] { "a", "b" })
        {
            host.OnMessage(Msg(new { type = "earlier:add", id = "pane-" + ws, lines = new[] { "out " + ws } }), null);
            host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-" + ws, wsName = ws, earlier = "pane-" + ws, closedAt = Now } }), null);
        }
        Ask(platform, host, new { type = "history:remove", requestId = "r", dryRun = false,
            plan = new { kinds = new[] { "closedEarlier" }, workspaces = new[] { "a" } } }, "history:removed");
        string[] Tail(string id) => [.. Ask(platform, host, new { type = "earlier:tail", requestId = "t", id, count = 5 }, "earlier:tail",
            m => m.TryGetProperty("lines", out _)).GetProperty("lines").EnumerateArray().Select(l => l.GetString()!)];
        Assert.Empty(Tail("pane-a"));
        Assert.Equal(["out b"], Tail("pane-b"));
    }

    [Fact]
    public void History_export_writes_a_zip_of_the_closed_tabs_and_commands()
    {
        var platform = new TestPlatform { VaultFolder = Folder(), Picked = Path.Combine(Folder(), "history.zip") };
        var host = platform.Start();
        host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-1", name = "one", closedAt = Now, lines = new[] { "closed line" } } }), null);
        host.OnMessage(Msg(new { type = "history:command", entry = new { command = "make test", at = Now } }), null);

        var exported = Ask(platform, host, new { type = "history:export", requestId = "e", open = Array.Empty<object>() }, "history:exported");
        Assert.Equal(platform.Picked, exported.GetProperty("path").GetString());
        using var zip = ZipFile.OpenRead(platform.Picked!);
        string Text(ZipArchiveEntry entry) { using var reader = new StreamReader(entry.Open()); return reader.ReadToEnd(); }
        Assert.Contains("make test", Text(zip.GetEntry("commands.txt")!));
        Assert.Contains("closed line", Text(Assert.Single(zip.Entries, e => e.FullName.StartsWith("closed/"))));
    }

    [Fact]
    public void The_recovery_code_unlocks_a_locked_vault_a_wrong_one_is_refused_and_start_fresh_starts_over()
    {
        var folder = Folder();
        var platform = new TestPlatform { VaultFolder = folder };
        var host = platform.Start();
        host.OnMessage(Msg(new { type = "history:add", entry = new { id = "tab-1", name = "one", closedAt = Now, lines = new[] { "a" } } }), null);
        host.OnMessage(Msg(new { type = "history:command", entry = new { command = "echo kept", at = Now } }), null);
        var code = Ask(platform, host, new { type = "security:code" }, "security:code").GetProperty("code").GetString()!;
        Assert.Matches(CodeShape, code);

        LockOut(folder);
        platform = new TestPlatform { VaultFolder = folder };
        host = platform.Start();
        Ask(platform, host, new { type = "settings:load" }, "security:locked");
        Assert.Empty(Commands(platform, host));
        Assert.Empty(Closed(platform, host));
        Ask(platform, host, new { type = "security:recover", code = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF" }, "security:error");
        Ask(platform, host, new { type = "security:recover", code = code.ToLowerInvariant() }, "settings");
        Assert.Equal(["echo kept"], Commands(platform, host));
        Assert.Equal(["tab-1"], Closed(platform, host));

        LockOut(folder);
        platform = new TestPlatform { VaultFolder = folder };
        host = platform.Start();
        var security = Ask(platform, host, new { type = "security:startFresh" }, "settings").GetProperty("security");
        Assert.Matches(CodeShape, security.GetProperty("newRecoveryCode").GetString());
        Assert.NotEqual(code, security.GetProperty("newRecoveryCode").GetString());
        Assert.Equal(1, security.GetProperty("archives").GetInt32());
        Assert.Empty(Commands(platform, host));
        Assert.Empty(Closed(platform, host));
    }

    [Fact]
    public void A_second_data_folder_joins_sync_with_the_code_and_sync_now_brings_the_first_ones_commands()
    {
        var shared = Folder();
        var first = new TestPlatform { VaultFolder = Folder() };
        var firstHost = first.Start();
        var code = Ask(first, firstHost, new { type = "sync:on", folder = shared }, "sync:status").GetProperty("code").GetString()!;

        var second = new TestPlatform { VaultFolder = Folder() };
        var secondHost = second.Start();
        Assert.NotEqual(JsonValueKind.Null, Ask(second, secondHost, new { type = "sync:join", folder = shared, code = (code[0] == 'A' ? "B" : "A") + code[1..] }, "sync:status")
            .GetProperty("message").ValueKind);
        Assert.Equal(JsonValueKind.Null, Ask(second, secondHost, new { type = "sync:join", folder = shared, code }, "sync:status")
            .GetProperty("message").ValueKind);

        firstHost.OnMessage(Msg(new { type = "history:command", entry = new { command = "echo from the first", at = Now } }), null);
        Ask(first, firstHost, new { type = "sync:now" }, "sync:status");
        Ask(second, secondHost, new { type = "sync:now" }, "sync:status");
        var synced = Ask(second, secondHost, new { type = "history:commands" }, "history:commands").GetProperty("entries").EnumerateArray()
            .Single(e => e.GetProperty("command").GetString() == "echo from the first");
        Assert.False(string.IsNullOrEmpty(synced.GetProperty("host").GetString()));
    }
}
