using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

/// <summary>The SSH host the tests run against: a user-level sshd on loopback, started by .ci/sshd.</summary>
public sealed class SshServer : IDisposable
{
    public string Alias { get; } = "braneto-test-" + Environment.ProcessId;
    public string Profile => "ssh-" + Alias;
    /// <summary>The host's home: the server gives its sessions a HOME of their own.</summary>
    public string Home { get; }
    private readonly string _script;

    public SshServer()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Braneto.slnx"))) root = Path.GetDirectoryName(root)!;
        _script = Path.Combine(root, ".ci", "sshd");
        var said = Run("start", Alias, Environment.ProcessId.ToString());
        Home = said.Split('\n').Single(l => l.StartsWith("home="))[5..];
    }

    private string Run(params string[] args)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(_script);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($".ci/sshd {args[0]} failed: {error.Result}");
        return output;
    }

    public void Dispose() => Run("stop", Alias);
}

[CollectionDefinition(nameof(FilesSshTests), DisableParallelization = true)]
public sealed class FilesSshCollection;

[Collection(nameof(FilesSshTests))]
public class FilesSshTests(SshServer server) : IClassFixture<SshServer>, IDisposable
{
    private readonly TestPlatform _platform = new();

    public void Dispose() => _platform.Dispose();

    private PageHost Start() => _platform.Start();

    private static JsonElement M(object message) => TestPlatform.Message(message);

    private JsonElement Done(string requestId, string? file = null) => _platform.WaitFor("files:done",
        m => m.GetProperty("requestId").GetString() == requestId && (file is null || m.GetProperty("file").GetString() == file));

    private static string[] Names(JsonElement entries) => [.. entries.EnumerateArray().Select(e => e.GetProperty("name").GetString()!)];

    private static string Folder(params string[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        return folder;
    }

    /// <summary>A tab on the SSH host, as the page opens one once the profile list names it.</summary>
    private PageHost SshTab(string tab)
    {
        var host = Start();
        host.OnMessage(M(new { type = "profiles:refresh" }), null);
        _platform.WaitFor("profiles", m => m.GetProperty("profiles").EnumerateArray().Any(p => p.GetProperty("id").GetString() == server.Profile));
        host.OnMessage(M(new { type = "start", id = tab, profile = server.Profile, cwd = "", cols = 120, rows = 40 }), null);
        return host;
    }

    /// <summary>Waits until the tab has printed <paramref name="text"/>, and answers all it printed.</summary>
    private string WaitForOutput(string tab, string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var printed = string.Concat(_platform.All("output").Where(m => m.GetProperty("id").GetString() == tab).Select(m => m.GetProperty("data").GetString()));
            if (printed.Contains(text)) return printed;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{tab} never printed {text}; it printed: {printed}");
            Thread.Sleep(20);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void Files_list_and_tree_show_a_local_folder()
    {
        var host = Start();
        var folder = Folder("b.txt", "a/inner.txt");

        host.OnMessage(M(new { type = "files:list", id = "local", requestId = "list", path = folder }), null);
        host.OnMessage(M(new { type = "files:tree", id = "local", requestId = "tree", paths = new[] { folder }, files = false }), null);

        var listing = _platform.WaitFor("files:listing", m => m.GetProperty("requestId").GetString() == "list");
        Assert.Equal(folder, listing.GetProperty("path").GetString());
        Assert.Equal(["a", "b.txt"], Names(listing.GetProperty("entries")));
        var branch = _platform.WaitFor("files:tree", m => m.GetProperty("requestId").GetString() == "tree").GetProperty("branches")[0];
        Assert.Equal(["a"], Names(branch.GetProperty("folders")));
        Assert.True(branch.GetProperty("folders")[0].GetProperty("hasFolders").GetBoolean() is false);
    }

    [Fact]
    public void Files_op_makes_a_folder_renames_it_and_deletes_it()
    {
        var host = Start();
        var folder = Folder();
        string made = Path.Combine(folder, "made"), renamed = Path.Combine(folder, "renamed");

        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "mkdir", op = "mkdir", path = made }), null);
        Assert.True(Done("mkdir").GetProperty("ok").GetBoolean());
        Assert.True(Directory.Exists(made));
        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "rename", op = "rename", path = made, to = renamed }), null);
        Assert.True(Done("rename").GetProperty("ok").GetBoolean());
        Assert.True(Directory.Exists(renamed) && !Directory.Exists(made));
        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "rmdir", op = "rmdir", path = renamed }), null);
        Assert.True(Done("rmdir").GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(renamed));
    }

    [Fact]
    public void Files_op_refuses_what_it_cannot_do_and_says_why()
    {
        var host = Start();
        var folder = Folder("taken.txt", "other.txt");

        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "onto", op = "rename", path = Path.Combine(folder, "other.txt"), to = Path.Combine(folder, "taken.txt") }), null);
        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "what", op = "chmod", path = folder }), null);
        host.OnMessage(M(new { type = "files:op", id = "local", requestId = "none", op = "mkdir" }), null);

        Assert.Equal("taken.txt is already there.", Done("onto").GetProperty("message").GetString());
        Assert.Equal("Unknown file operation.", Done("what").GetProperty("message").GetString());
        Assert.Equal("No file given.", Done("none").GetProperty("message").GetString());
        Assert.Equal("other.txt", File.ReadAllText(Path.Combine(folder, "other.txt")));
    }

    [Fact]
    public void Files_put_copies_two_files_into_the_folder()
    {
        var host = Start();
        var from = Folder("one.txt", "two.txt");
        var into = Folder("one.txt");

        host.OnMessage(M(new { type = "files:put", id = "local", requestId = "put", dir = into,
            paths = new[] { Path.Combine(from, "one.txt"), Path.Combine(from, "two.txt"), from } }), null);

        Assert.True(Done("put", "one.txt").GetProperty("ok").GetBoolean());
        Assert.True(Done("put", "two.txt").GetProperty("ok").GetBoolean());
        Assert.Equal("Only files can be copied, not folders.", Done("put", Path.GetFileName(from)).GetProperty("message").GetString());
        Assert.Equal(["one (1).txt", "one.txt", "two.txt"], Directory.GetFiles(into).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Files_copyTo_copies_from_one_folder_to_another_and_refuses_a_path_for_a_name()
    {
        var host = Start();
        var from = Folder("report.txt", "sub/deep.txt");
        var into = Folder();

        host.OnMessage(M(new { type = "files:copyTo", id = "local", requestId = "copy", to = "other", dir = into, items = new[]
        {
            new { path = Path.Combine(from, "report.txt"), name = "report.txt" },
            new { path = Path.Combine(from, "sub"), name = "sub" },
            new { path = Path.Combine(from, "report.txt"), name = "../escaped.txt" },
        } }), null);

        Assert.True(Done("copy", "report.txt").GetProperty("ok").GetBoolean());
        Assert.True(Done("copy", "sub").GetProperty("ok").GetBoolean());
        Assert.Equal("Not a file name.", Done("copy", "../escaped.txt").GetProperty("message").GetString());
        Assert.Equal("report.txt", File.ReadAllText(Path.Combine(into, "report.txt")));
        Assert.Equal("sub/deep.txt", File.ReadAllText(Path.Combine(into, "sub", "deep.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(into)!, "escaped.txt")));
    }

    [Fact]
    public void Files_search_finds_by_name_below_the_folder()
    {
        var host = Start();
        var folder = Folder("notes.md", "deep/er/Meeting-NOTES.txt", "other.txt");

        host.OnMessage(M(new { type = "files:search", id = "local", searchId = "s", dir = folder, text = "notes" }), null);

        _platform.WaitFor("files:found", m => m.GetProperty("searchId").GetString() == "s" && m.GetProperty("done").GetBoolean());
        var found = _platform.All("files:found").Where(m => m.GetProperty("searchId").GetString() == "s")
            .SelectMany(m => m.GetProperty("found").EnumerateArray()).Select(f => f.GetProperty("entry").GetProperty("name").GetString()).Order();
        Assert.Equal(["Meeting-NOTES.txt", "notes.md"], found);
    }

    [Fact]
    public void A_missing_folder_answers_an_error()
    {
        var host = Start();
        var missing = Path.Combine(Folder(), "gone");

        host.OnMessage(M(new { type = "files:list", id = "local", requestId = "gone", path = missing }), null);
        host.OnMessage(M(new { type = "files:search", id = "local", searchId = "gone", dir = missing, text = "x" }), null);

        var failed = _platform.WaitFor("files:listing", m => m.GetProperty("requestId").GetString() == "gone");
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Equal(missing + " isn't there.", failed.GetProperty("message").GetString());
        Assert.Equal(missing + " isn't there.", _platform.WaitFor("files:found", m => m.GetProperty("searchId").GetString() == "gone").GetProperty("error").GetString());
    }

    [Fact]
    public void Over_sftp_a_folder_lists_takes_a_put_and_gives_a_get()
    {
        var host = SshTab("ssh1");
        var remote = Folder("there.txt", "dir/x");
        var local = Folder("here.txt");
        var saved = Folder();

        host.OnMessage(M(new { type = "files:list", id = "ssh1", requestId = "list", path = remote }), null);
        var listing = _platform.WaitFor("files:listing", m => m.GetProperty("requestId").GetString() == "list");
        Assert.Equal(remote, listing.GetProperty("path").GetString());
        Assert.Equal(["dir", "there.txt"], Names(listing.GetProperty("entries")));
        Assert.StartsWith("-rw", listing.GetProperty("entries")[1].GetProperty("permissions").GetString());

        host.OnMessage(M(new { type = "files:put", id = "ssh1", requestId = "put", dir = remote, paths = new[] { Path.Combine(local, "here.txt") } }), null);
        Assert.True(Done("put", "here.txt").GetProperty("ok").GetBoolean());
        Assert.Equal("here.txt", File.ReadAllText(Path.Combine(remote, "here.txt")));

        _platform.Picked = saved;
        host.OnMessage(M(new { type = "files:getTo", id = "ssh1", requestId = "get", paths = new[] { remote + "/there.txt" } }), null);
        Assert.Equal(Path.Combine(saved, "there.txt"), Done("get", "there.txt").GetProperty("local").GetString());
        Assert.Equal("there.txt", File.ReadAllText(Path.Combine(saved, "there.txt")));
    }

    [Fact]
    public void Over_sftp_a_missing_folder_answers_the_servers_error()
    {
        var host = SshTab("ssh2");
        var missing = Path.Combine(Folder(), "gone");

        host.OnMessage(M(new { type = "files:list", id = "ssh2", requestId = "gone", path = missing }), null);

        var failed = _platform.WaitFor("files:listing", m => m.GetProperty("requestId").GetString() == "gone");
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Contains("No such file or directory", failed.GetProperty("message").GetString());
    }

    [Fact]
    public void Ssh_import_lists_both_hosts_of_a_client_config()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(config, "mRemoteNG"));
        File.WriteAllText(Path.Combine(config, "mRemoteNG", "confCons.xml"), """
            <Connections Name="Connections" FullFileEncryption="false">
              <Node Name="web" Type="Connection" Protocol="SSH2" Hostname="web.example" Username="deploy" Port="2222" />
              <Node Name="Folder" Type="Container">
                <Node Name="db" Type="Connection" Protocol="SSH2" Hostname="db.example" Port="22" />
              </Node>
              <Node Name="desk" Type="Connection" Protocol="RDP" Hostname="desk.example" />
            </Connections>
            """);
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Start().OnMessage(M(new { type = "ssh:import" }), null);
            var hosts = _platform.WaitFor("ssh:imported").GetProperty("hosts").EnumerateArray()
                .Select(h => $"{h.GetProperty("name")} {h.GetProperty("user")}@{h.GetProperty("host")}:{h.GetProperty("port")}");
            Assert.Equal(["web deploy@web.example:2222", "db @db.example:"], hosts);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }

    [Fact]
    public void Ssh_password_is_saved_reported_and_forgotten()
    {
        var host = Start();
        host.OnMessage(M(new { type = "settings:save", group = "ssh", values = new
        {
            connections = new[] { new { id = "stored", name = "stored", host = "127.0.0.1", identity = "wincred" } },
        } }), null);

        host.OnMessage(M(new { type = "ssh:password", connection = "stored", password = "secret" }), null);
        Assert.True(_platform.WaitFor("ssh:credentials").GetProperty("saved").GetProperty("stored").GetBoolean());
        Assert.Equal("secret", _platform.Read("Braneto/ssh/stored"));
        var count = _platform.Posted;
        host.OnMessage(M(new { type = "ssh:status" }), null);
        Assert.True(_platform.WaitFor("ssh:credentials", after: count).GetProperty("saved").GetProperty("stored").GetBoolean());
        count = _platform.Posted;
        host.OnMessage(M(new { type = "ssh:passwordForget", connection = "stored" }), null);
        Assert.False(_platform.WaitFor("ssh:credentials", after: count).GetProperty("saved").GetProperty("stored").GetBoolean());
        Assert.False(_platform.Exists("Braneto/ssh/stored"));
    }

    [Fact]
    public void Ssh_known_lists_the_hosts_of_the_ssh_config()
    {
        Start().OnMessage(M(new { type = "ssh:known" }), null);

        var known = _platform.WaitFor("ssh:known").GetProperty("hosts").EnumerateArray()
            .Single(h => h.GetProperty("alias").GetString() == server.Alias);
        Assert.Equal("127.0.0.1", known.GetProperty("hostName").GetString());
        Assert.Equal(Environment.UserName, known.GetProperty("user").GetString());
    }

    [Fact]
    public void A_local_forward_carries_bytes_to_an_echo_server_until_stopped()
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = Task.Run(async () =>
        {
            using var client = await echo.AcceptTcpClientAsync();
            await client.GetStream().CopyToAsync(client.GetStream());
        });
        var listen = FreePort();
        var host = Start();
        host.OnMessage(M(new { type = "settings:save", group = "ssh", values = new
        {
            forwards = new object[]
            {
                new { id = "echo", name = "echo", target = server.Profile, kind = "local", listenPort = listen, destHost = "127.0.0.1", destPort = ((IPEndPoint)echo.LocalEndpoint).Port },
                new { id = "nowhere", name = "nowhere", target = "ssh-no-such-host", kind = "local", listenPort = listen + 1, destHost = "127.0.0.1", destPort = 1 },
            },
        } }), null);

        host.OnMessage(M(new { type = "forward:start", id = "nowhere" }), null);
        Assert.Equal("failed", _platform.WaitFor("forward:status", m => m.GetProperty("id").GetString() == "nowhere").GetProperty("state").GetString());
        host.OnMessage(M(new { type = "forward:start", id = "echo" }), null);
        _platform.WaitFor("forward:status", m => m.GetProperty("id").GetString() == "echo" && m.GetProperty("state").GetString() == "running");
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, listen);
            var stream = client.GetStream();
            stream.Write("ping"u8);
            var back = new byte[4];
            stream.ReadExactly(back);
            Assert.Equal("ping", Encoding.ASCII.GetString(back));
        }
        host.OnMessage(M(new { type = "forward:stop", id = "echo" }), null);
        _platform.WaitFor("forward:status", m => m.GetProperty("id").GetString() == "echo" && m.GetProperty("state").GetString() == "stopped");
        echo.Stop();
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, listen));
    }

    [Fact]
    public void Remote_install_writes_the_hooks_on_the_host_and_its_hook_event_reaches_the_app()
    {
        var host = SshTab("ssh3");

        host.OnMessage(M(new { type = "remote:install", id = "ssh3" }), null);
        var install = _platform.WaitFor("remote:install", m => m.GetProperty("id").GetString() == "ssh3");
        host.OnMessage(M(new { type = "input", id = "ssh3", data = install.GetProperty("command").GetString() + "\r" }), null);
        WaitForOutput("ssh3", "\e]633;P;BranetoReady\a");
        host.OnMessage(M(new { type = "input", id = "ssh3", data = install.GetProperty("payload").GetString() }), null);
        WaitForOutput("ssh3", "Braneto is set up on this host.");
        Assert.True(File.Exists(Path.Combine(server.Home, ".braneto", "braneto-hook.sh")));
        Assert.Contains(".braneto/braneto.sh", File.ReadAllText(Path.Combine(server.Home, ".bashrc")));

        host.OnMessage(M(new { type = "input", id = "ssh3",
            data = "echo '{\"session_id\":\"s1\",\"tool_name\":\"Bash\"}' | \"$HOME/.braneto/braneto-hook.sh\" hook 1 claude PreToolUse\r" }), null);
        var hook = WaitForOutput("ssh3", "\e]633;P;BranetoHook=");
        var fields = hook[(hook.IndexOf("\e]633;P;BranetoHook=", StringComparison.Ordinal) + 20)..].Split('\a')[0].Split(';');
        host.OnMessage(M(new { type = "remote:hook", id = "ssh3", @event = fields[0], payload = fields[1] }), null);

        var agent = _platform.WaitFor("agent", m => m.GetProperty("id").GetString() == "ssh3");
        Assert.Equal(("working", "PreToolUse", "Bash", "s1"), (agent.GetProperty("state").GetString(), agent.GetProperty("event").GetString(),
            agent.GetProperty("tool").GetString(), agent.GetProperty("session").GetString()));
        host.OnMessage(M(new { type = "kill", id = "ssh3" }), null);
    }
}
