using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Braneto.Desktop;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

[CollectionDefinition(nameof(WorkspaceScheduleTests), DisableParallelization = true)]
public sealed class WorkspaceScheduleCollection;

// Not beside other tests: the test driver's two variables are read by every host that starts while they are set.
[Collection(nameof(WorkspaceScheduleTests))]
public class WorkspaceScheduleTests : IDisposable
{
    private readonly TestPlatform _platform = new();

    public void Dispose() => _platform.Dispose();

    private static JsonElement M(object message) => TestPlatform.Message(message);

    private static string Id() => Guid.NewGuid().ToString("N");

    private JsonElement Ended(string runId) => _platform.WaitFor("schedule:ended", m => m.GetProperty("runId").GetString() == runId);

    private JsonElement Report(PageHost host, string runId)
    {
        var request = Id();
        host.OnMessage(M(new { type = "schedule:report-read", requestId = request, runId }), null);
        return _platform.WaitFor("schedule:report", m => m.GetProperty("requestId").GetString() == request).GetProperty("output");
    }

    /// <summary>A host started with the test driver's two variables set, and a client for its endpoint.</summary>
    private (PageHost, HttpClient) StartWithDriver()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("BRANETO_TEST_DRIVER", port.ToString());
        Environment.SetEnvironmentVariable("BRANETO_TEST_TOKEN", "t0ken");
        try { return (_platform.Start(), new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") }); }
        finally
        {
            Environment.SetEnvironmentVariable("BRANETO_TEST_DRIVER", null);
            Environment.SetEnvironmentVariable("BRANETO_TEST_TOKEN", null);
        }
    }

    [Fact]
    public void Notepad_save_to_a_path_reads_back_through_open()
    {
        var host = _platform.Start();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.txt");

        host.OnMessage(M(new { type = "notepad:save", requestId = "save", path = file, text = "first line\nsecond é" }), null);
        _platform.WaitFor("notepad:saved", m => m.GetProperty("requestId").GetString() == "save");
        _platform.Picked = file;
        host.OnMessage(M(new { type = "notepad:open", requestId = "open" }), null);

        var opened = _platform.WaitFor("notepad:opened", m => m.GetProperty("requestId").GetString() == "open");
        Assert.Equal((file, "first line\nsecond é"), (opened.GetProperty("path").GetString(), opened.GetProperty("text").GetString()));
    }

    [Fact]
    public void Layout_export_of_two_panes_imports_back_the_same_and_probe_finds_it()
    {
        var host = _platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var layout = new
        {
            version = 1, name = "two", cwd = folder,
            layout = new
            {
                split = "column", ratio = 0.3, panes = new object[]
                {
                    new { terminal = new { name = "build", profile = "bash", cwd = folder, command = "make", tags = new[] { "ci" } } },
                    new { terminal = new { name = "0.5", cwd = folder, env = new { MODE = "dev" } } },
                },
            },
        };
        var file = Path.Combine(folder, ".braneto.yml");

        _platform.Picked = file;
        host.OnMessage(M(new { type = "layout:export", name = "two", layout }), null);
        Assert.Equal(file, _platform.WaitFor("layout:exported").GetProperty("path").GetString());
        host.OnMessage(M(new { type = "layout:import" }), null);
        var imported = _platform.WaitFor("layout");
        host.OnMessage(M(new { type = "layout:probe", requestId = "probe", dir = folder }), null);
        var found = _platform.WaitFor("layout:found", m => m.GetProperty("requestId").GetString() == "probe");

        Assert.True(JsonElement.DeepEquals(M(layout), imported.GetProperty("layout")), imported.GetProperty("layout").ToString());
        Assert.Empty(imported.GetProperty("warnings").EnumerateArray());
        Assert.True(JsonElement.DeepEquals(M(layout), found.GetProperty("layout")));
        Assert.Equal(file, found.GetProperty("path").GetString());
    }

    [Fact]
    public void A_malformed_layout_answers_an_error_and_a_folder_without_one_answers_none()
    {
        var host = _platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, ".braneto.yml"), "layout: [unclosed\n  terminal: {");

        host.OnMessage(M(new { type = "layout:probe", requestId = "bad", dir = folder }), null);
        host.OnMessage(M(new { type = "layout:probe", requestId = "none", dir = Directory.CreateTempSubdirectory().FullName }), null);
        host.OnMessage(M(new { type = "layout:export", name = "empty", layout = new { layout = new { split = "row", panes = new object[] { } } } }), null);

        var bad = _platform.WaitFor("layout:found", m => m.GetProperty("requestId").GetString() == "bad");
        Assert.Equal(JsonValueKind.Null, bad.GetProperty("layout").ValueKind);
        Assert.StartsWith("Not valid YAML", bad.GetProperty("warnings")[0].GetString());
        Assert.Equal(JsonValueKind.Null, _platform.WaitFor("layout:found", m => m.GetProperty("requestId").GetString() == "none").GetProperty("layout").ValueKind);
        Assert.Equal("This workspace has no terminals to write down.", _platform.WaitFor("layout:error").GetProperty("message").GetString());
        Assert.Equal(0, _platform.DialogsAsked);
    }

    [Fact]
    public void A_layout_written_for_a_later_version_is_read_with_a_warning()
    {
        var host = _platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, ".braneto.yml"), "version: 2\nterminals:\n  - name: one\n");

        host.OnMessage(M(new { type = "layout:probe", requestId = "later", dir = folder }), null);

        var found = _platform.WaitFor("layout:found", m => m.GetProperty("requestId").GetString() == "later");
        Assert.Equal("one", found.GetProperty("layout").GetProperty("layout").GetProperty("terminal").GetProperty("name").GetString());
        Assert.StartsWith("Written for layout version 2", found.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public void Schedule_run_prints_its_report_and_ends_with_its_exit_code()
    {
        var host = _platform.Start();
        var runId = Id();

        host.OnMessage(M(new { type = "schedule:run", runId, profile = "bash", cwd = Path.GetTempPath(), command = "echo scheduled-$((6*7))", limitSeconds = 30 }), null);

        var ended = Ended(runId);
        Assert.Equal(0, ended.GetProperty("exitCode").GetInt32());
        Assert.False(ended.GetProperty("stopped").GetBoolean());
        Assert.Contains("scheduled-42", ended.GetProperty("output").GetString());
        Assert.Contains("scheduled-42", Report(host, runId).GetString());
    }

    [Fact]
    public void A_failing_scheduled_command_ends_with_its_code()
    {
        var host = _platform.Start();
        var runId = Id();

        host.OnMessage(M(new { type = "schedule:run", runId, profile = "bash", cwd = Path.GetTempPath(), command = "echo failing; exit 7", limitSeconds = 30 }), null);

        Assert.Equal(7, Ended(runId).GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public void Schedule_stop_stops_a_long_run()
    {
        var host = _platform.Start();
        var runId = Id();

        host.OnMessage(M(new { type = "schedule:run", runId, profile = "bash", cwd = Path.GetTempPath(), command = "sleep 60", limitSeconds = 120 }), null);
        Thread.Sleep(300);
        host.OnMessage(M(new { type = "schedule:stop", runId }), null);

        var ended = Ended(runId);
        Assert.True(ended.GetProperty("stopped").GetBoolean());
        Assert.Equal(JsonValueKind.Null, ended.GetProperty("exitCode").ValueKind);
    }

    [Fact]
    public void A_run_that_cannot_start_ends_with_why()
    {
        var host = _platform.Start();
        string gone = Id(), missing = Id();

        host.OnMessage(M(new { type = "schedule:run", runId = gone, profile = "no-such-shell", command = "true", limitSeconds = 30 }), null);
        host.OnMessage(M(new { type = "schedule:run", runId = missing, profile = "bash", cwd = "/no/such/folder", command = "true", limitSeconds = 30 }), null);

        Assert.Equal("Its shell or server isn't on this PC any more.", Ended(gone).GetProperty("error").GetString());
        Assert.Equal("The folder /no/such/folder is gone.", Ended(missing).GetProperty("error").GetString());
    }

    [Fact]
    public void A_run_that_asks_gets_its_own_mcp_config_for_as_long_as_it_runs()
    {
        var host = _platform.Start();
        var runId = Id();

        host.OnMessage(M(new { type = "schedule:run", runId, profile = "bash", cwd = Path.GetTempPath(), ask = true, limitSeconds = 30,
            command = "f() { echo \"$@\"; cat \"$2\"; }; f" }), null);

        var output = Ended(runId).GetProperty("output").GetString()!;
        var config = Path.Combine(AppPaths.DataDirectory, "agent", "runs", runId + ".json");
        Assert.Contains($"--mcp-config {config} --permission-prompt-tool mcp__", output);
        Assert.Contains($"\"{runId}\"", output);
        for (var tries = 0; File.Exists(config) && tries < 100; tries++) Thread.Sleep(20);
        Assert.False(File.Exists(config));
    }

    [Fact]
    public void Schedule_save_file_writes_the_report_after_what_the_file_holds()
    {
        var host = _platform.Start();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "results", "daily.md");

        host.OnMessage(M(new { type = "schedule:save-file", runId = Id(), path = file, text = "first run" }), null);
        host.OnMessage(M(new { type = "schedule:save-file", runId = Id(), path = file, text = "second run" }), null);

        Assert.Equal("first run" + Environment.NewLine + "second run", File.ReadAllText(file));
    }

    [Fact]
    public void Schedule_report_read_reads_a_kept_report_and_forget_drops_it()
    {
        var host = _platform.Start();
        var runId = Id();

        host.OnMessage(M(new { type = "schedule:keep", runId, output = "kept output" }), null);
        Assert.Equal("kept output", Report(host, runId).GetString());
        host.OnMessage(M(new { type = "schedule:forget", runIds = new[] { runId, "../not-an-id" } }), null);

        Assert.Equal(JsonValueKind.Null, Report(host, runId).ValueKind);
    }

    [Fact]
    public async Task The_test_driver_answers_ready_and_eval_through_the_page_and_refuses_a_wrong_token()
    {
        var (host, http) = StartWithDriver();
        HttpRequestMessage Request(HttpMethod method, string path, string token = "t0ken", string? body = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Braneto-Test-Token", token);
            return request;
        }

        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.SendAsync(Request(HttpMethod.Get, "/ready"))).StatusCode);
        host.OnMessage(M(new { type = "test:ready" }), null);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Request(HttpMethod.Get, "/ready"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(Request(HttpMethod.Get, "/ready", "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/ready"))).StatusCode);

        var evaluated = http.SendAsync(Request(HttpMethod.Post, "/eval", body: "{\"code\":\"1 + 1\"}"));
        var eval = _platform.WaitFor("test:eval");
        Assert.Equal("1 + 1", eval.GetProperty("code").GetString());
        host.OnMessage(M(new { type = "test:result", id = eval.GetProperty("id").GetString(), result = 2 }), null);
        var answer = await evaluated;
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Equal(2, JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("result").GetInt32());
    }

    [Fact]
    public async Task The_test_driver_answers_a_bad_request_and_an_eval_the_page_never_answers()
    {
        var (_, http) = StartWithDriver();
        http.DefaultRequestHeaders.Add("X-Braneto-Test-Token", "t0ken");

        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/eval", new StringContent("{not json"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/eval", new StringContent("{\"code\":\"x\",\"timeoutMs\":0}"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/eval")).StatusCode);

        var answer = await http.PostAsync("/eval", new StringContent("{\"code\":\"never\",\"timeoutMs\":200}"));
        Assert.Equal("The test evaluation timed out.", JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }
}
