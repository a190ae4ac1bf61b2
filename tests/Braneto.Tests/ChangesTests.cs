using System.Text.Json;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

public class ChangesTests
{
    private sealed record Pane(TestPlatform Platform, PageHost Host, string Id, string Folder)
    {
        public string File(string name) => System.IO.Path.Combine(Folder, name);

        public void Send(object message) => Host.OnMessage(TestPlatform.Message(message), null);

        public JsonElement List(int files) =>
            Platform.WaitFor("changes:list", m => Text(m, "id") == Id && m.GetProperty("files").GetArrayLength() == files);

        /// <summary>An agent's hook, as the agent in this terminal runs it.</summary>
        public void Hook(string hookEvent, object payload)
        {
            var (code, _, _) = Programs.Run("braneto-hook",
                new Dictionary<string, string?> { ["BRANETO_PANE_ID"] = Id, ["BRANETO_PIPE"] = Platform.Pipe },
                JsonSerializer.Serialize(payload), "hook", "1", "claude", hookEvent);
            Assert.Equal(0, code);
        }
    }

    private static string Text(JsonElement m, string name) => m.GetProperty(name).GetString()!;

    private static JsonElement Row(JsonElement list, string display) =>
        list.GetProperty("files").EnumerateArray().Single(f => Text(f, "display") == display);

    private static void WaitUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("It never happened.");
            Thread.Sleep(20);
        }
    }

    /// <summary>A terminal in a folder of its own, with nothing changed yet.</summary>
    private static Pane Terminal()
    {
        var platform = new TestPlatform { Pipe = "braneto-test-" + Guid.NewGuid().ToString("N")[..12] };
        var host = platform.Start();
        var pane = new Pane(platform, host, "changes-" + Guid.NewGuid(), Directory.CreateTempSubdirectory().FullName);
        pane.Send(new { type = "start", id = pane.Id, cwd = pane.Folder, cols = 120, rows = 30 });
        return pane;
    }

    /// <summary>A terminal whose shell, run by an agent's Bash tool, changes a.txt and makes b.txt.</summary>
    private static Pane ShellChangedTwoFiles()
    {
        var pane = Terminal();
        File.WriteAllText(pane.File("a.txt"), "one\ntwo\nthree\n");
        var command = "printf 'one\\n2\\nthree\\nfour\\n' > a.txt; printf 'alpha\\nbeta\\n' > b.txt";
        var bash = new { session_id = Guid.NewGuid().ToString(), tool_name = "Bash", tool_input = new { command }, cwd = pane.Folder };
        pane.Hook("PreToolUse", bash);
        pane.Send(new { type = "input", id = pane.Id, data = command + "\r" });
        WaitUntil(() => File.Exists(pane.File("b.txt")) && File.ReadAllText(pane.File("b.txt")) == "alpha\nbeta\n");
        pane.Hook("PostToolUse", bash);
        return pane;
    }

    [Fact]
    public void Files_a_terminals_shell_changes_are_listed_with_their_counts()
    {
        var pane = ShellChangedTwoFiles();

        var list = pane.List(2);
        var a = Row(list, "a.txt");
        Assert.Equal(("modified", 2, 1, "Bash"), (Text(a, "kind"), a.GetProperty("added").GetInt32(), a.GetProperty("removed").GetInt32(), Text(a, "tool")));
        var b = Row(list, "b.txt");
        Assert.Equal(("created", 2, 0), (Text(b, "kind"), b.GetProperty("added").GetInt32(), b.GetProperty("removed").GetInt32()));
        Assert.Equal(pane.File("b.txt"), Text(b, "path"));
    }

    [Fact]
    public void Get_shows_a_changed_file_before_and_after_and_diff_compares_them()
    {
        var pane = ShellChangedTwoFiles();
        pane.List(2);

        pane.Send(new { type = "changes:get", id = pane.Id, requestId = "g1", path = pane.File("a.txt") });
        var content = pane.Platform.WaitFor("changes:content", m => Text(m, "requestId") == "g1");
        var view = content.GetProperty("view");
        Assert.Equal(("one\ntwo\nthree\n", "one\n2\nthree\nfour\n", "shell"), (Text(view, "before"), Text(view, "after"), Text(view, "source")));
        Assert.Equal(JsonValueKind.Null, content.GetProperty("error").ValueKind);

        pane.Send(new { type = "changes:diff", requestId = "d1", before = Text(view, "before"), after = Text(view, "after") });
        var diffed = pane.Platform.WaitFor("changes:diffed", m => Text(m, "requestId") == "d1");
        Assert.Equal((2, 1), (diffed.GetProperty("added").GetInt32(), diffed.GetProperty("removed").GetInt32()));
        Assert.Equal(view.GetProperty("ops").ToString(), diffed.GetProperty("ops").ToString());
    }

    [Fact]
    public void Get_of_a_file_the_terminal_did_not_change_shows_it_as_it_is_and_of_no_path_says_so()
    {
        var pane = ShellChangedTwoFiles();
        pane.List(2);
        File.WriteAllText(pane.File("c.txt"), "untouched\n");

        pane.Send(new { type = "changes:get", id = pane.Id, requestId = "g2", path = pane.File("c.txt") });
        var view = pane.Platform.WaitFor("changes:content", m => Text(m, "requestId") == "g2").GetProperty("view");
        Assert.Equal(("untouched\n", "untouched\n", "c.txt"), (Text(view, "before"), Text(view, "after"), Text(view, "display")));

        pane.Send(new { type = "changes:get", id = pane.Id, requestId = "g3", path = " " });
        Assert.Equal("No file to preview.", Text(pane.Platform.WaitFor("changes:content", m => Text(m, "requestId") == "g3"), "error"));
    }

    [Fact]
    public void Search_finds_a_changed_file_by_its_text()
    {
        var pane = ShellChangedTwoFiles();
        pane.List(2);

        pane.Send(new { type = "changes:search", id = pane.Id, requestId = "s1", query = "BETA" });
        var hit = Assert.Single(pane.Platform.WaitFor("changes:found", m => Text(m, "requestId") == "s1").GetProperty("hits").EnumerateArray());
        Assert.Equal((pane.File("b.txt"), "b.txt", 2, "beta"), (Text(hit, "path"), Text(hit, "display"), hit.GetProperty("line").GetInt32(), Text(hit, "text")));
    }

    [Fact]
    public void Resolve_turns_a_path_printed_in_the_terminal_into_its_file_and_line()
    {
        var pane = ShellChangedTwoFiles();
        pane.List(2);
        File.WriteAllText(pane.File("c.txt"), "");
        JsonElement Resolve(string requestId, string text)
        {
            pane.Send(new { type = "changes:resolve", id = pane.Id, requestId, text });
            return pane.Platform.WaitFor("changes:resolved", m => Text(m, "requestId") == requestId);
        }

        var changed = Resolve("r1", "(./b.txt:2:7)");
        Assert.Equal((pane.File("b.txt"), 2), (Text(changed, "path"), changed.GetProperty("line").GetInt32()));
        Assert.Equal(pane.File("c.txt"), Text(Resolve("r2", "c.txt"), "path"));
        Assert.True(Resolve("r3", pane.Folder).GetProperty("folder").GetBoolean());
        Assert.Equal("File not found: nowhere.txt", Text(Resolve("r4", "nowhere.txt"), "error"));
    }

    [Fact]
    public void Clearing_one_file_leaves_the_other_and_closing_the_terminal_forgets_the_rest()
    {
        var pane = ShellChangedTwoFiles();
        pane.List(2);

        pane.Send(new { type = "changes:clear", id = pane.Id, path = pane.File("a.txt") });
        Assert.Equal("b.txt", Text(pane.List(1).GetProperty("files")[0], "display"));
        pane.Send(new { type = "kill", id = pane.Id });
        pane.List(0);
    }

    [Fact]
    public void An_agents_edit_sent_through_the_hook_is_listed_with_its_tool()
    {
        var pane = Terminal();
        var file = pane.File("c.txt");
        File.WriteAllText(file, "hello\nthere\n");
        var input = new { file_path = file, old_string = "hello", new_string = "hello world" };
        var session = Guid.NewGuid().ToString();
        pane.Hook("PreToolUse", new { session_id = session, tool_name = "Edit", tool_input = input, cwd = pane.Folder });
        File.WriteAllText(file, "hello world\nthere\n");
        pane.Hook("PostToolUse", new
        {
            session_id = session, tool_name = "Edit", tool_input = input, cwd = pane.Folder,
            tool_response = new { filePath = file, originalFile = "hello\nthere\n" },
        });

        var row = Row(pane.List(1), "c.txt");
        Assert.Equal(("Edit", "modified", 1, 1), (Text(row, "tool"), Text(row, "kind"), row.GetProperty("added").GetInt32(), row.GetProperty("removed").GetInt32()));
    }

    [Fact]
    public void A_file_over_the_size_setting_is_listed_without_its_copy()
    {
        var pane = Terminal();
        var bash = new { session_id = Guid.NewGuid().ToString(), tool_name = "Bash", tool_input = new { command = "./make-big > big.txt" }, cwd = pane.Folder };
        pane.Hook("PreToolUse", bash);
        File.WriteAllText(pane.File("big.txt"), new string('x', 2049 * 1024));
        pane.Hook("PostToolUse", bash);

        var row = Row(pane.List(1), "big.txt");
        Assert.Equal(("created", 0), (Text(row, "kind"), row.GetProperty("added").GetInt32()));
        pane.Send(new { type = "changes:get", id = pane.Id, requestId = "big", path = pane.File("big.txt") });
        var view = pane.Platform.WaitFor("changes:content", m => Text(m, "requestId") == "big").GetProperty("view");
        Assert.Equal(JsonValueKind.Null, view.GetProperty("after").ValueKind);
        Assert.StartsWith("Too large to show", Text(view, "note"));
    }

    [Fact]
    public void Preview_watch_tells_the_page_when_its_file_is_written_and_when_it_is_deleted()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shown.txt");
        File.WriteAllText(file, "one");
        host.OnMessage(TestPlatform.Message(new { type = "preview:watch", paths = new[] { file } }), null);

        File.WriteAllText(file, "two");
        Assert.True(platform.WaitFor("preview:fileChanged", m => Text(m, "path") == file).GetProperty("exists").GetBoolean());
        File.Delete(file);
        platform.WaitFor("preview:fileChanged", m => Text(m, "path") == file && !m.GetProperty("exists").GetBoolean());
    }
}
