using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

public class TerminalTests
{
    [Fact]
    public void The_default_shell_starts_in_the_folder_and_prints_what_is_typed()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var id = StartShell(host, folder);

        Send(host, new { type = "input", id, data = "echo hi $PWD\r" });

        Printed(platform, id, "hi " + folder);
    }

    [Fact]
    public void A_resize_reaches_the_shell()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var id = StartShell(host);

        Send(host, new { type = "resize", id, cols = 100, rows = 40 });
        Send(host, new { type = "input", id, data = "stty size\r" });

        Printed(platform, id, "40 100");
    }

    [Fact]
    public void The_shell_starts_with_the_agent_folder_first_on_its_path()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var id = StartShell(host);
        var pid = Pid(host, platform, id);

        var path = File.ReadAllText($"/proc/{pid}/environ").Split('\0').Single(v => v.StartsWith("PATH="));

        Assert.StartsWith("PATH=" + Desktop.AgentHooks.AgentDirectory + Path.PathSeparator, path);
    }

    [Fact]
    public void Kill_ends_the_shell()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var id = StartShell(host);
        var pid = Pid(host, platform, id);

        Send(host, new { type = "kill", id });

        Ends(pid);
    }

    [Fact]
    public void A_shell_that_exits_posts_exit_with_its_code()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var id = StartShell(host);

        Send(host, new { type = "input", id, data = "exit 3\r" });

        Assert.Equal(3, platform.WaitFor("exit", m => m.GetProperty("id").GetString() == id).GetProperty("code").GetInt32());
    }

    [Fact]
    public void A_profile_that_is_not_there_answers_error()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();

        Send(host, new { type = "start", id = "gone", profile = "no-such-profile", cwd = Path.GetTempPath(), cols = 80, rows = 24 });

        platform.WaitFor("error", m => m.GetProperty("id").GetString() == "gone");
        Assert.Empty(platform.All("output").Where(m => m.GetProperty("id").GetString() == "gone"));
    }

    [Fact]
    public void A_folder_that_is_gone_starts_in_the_fallback_and_says_so()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var fallback = Directory.CreateTempSubdirectory().FullName;
        var gone = Path.Combine(fallback, "gone");

        var id = StartShell(host, gone, fallback);

        var said = platform.WaitFor("start:folder", m => m.GetProperty("id").GetString() == id);
        Assert.Equal(gone, said.GetProperty("missing").GetString());
        Assert.Equal(fallback, said.GetProperty("folder").GetString());
        Send(host, new { type = "input", id, data = "echo in $PWD\r" });
        Printed(platform, id, "in " + fallback);
    }

    [Fact]
    public void Dropped_files_are_echoed_and_the_window_s_own_files_win()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();

        Send(host, new { type = "files:drop", id = "a", paths = new[] { "/x/one", "/x/two words" } });
        host.OnMessage(TestPlatform.Message(new { type = "files:drop", id = "b", paths = new[] { "/page" } }), ["/native"]);

        Assert.Equal(["/x/one", "/x/two words"], Paths(platform.WaitFor("files:dropped", m => m.GetProperty("id").GetString() == "a")));
        Assert.Equal(["/native"], Paths(platform.WaitFor("files:dropped", m => m.GetProperty("id").GetString() == "b")));
    }

    [Fact]
    public void Profiles_refresh_lists_the_detected_shells()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();

        Send(host, new { type = "profiles:refresh" });

        var profiles = platform.WaitFor("profiles").GetProperty("profiles").EnumerateArray().ToList();
        Assert.Contains(profiles, p => p.GetProperty("source").GetString() == "local" && File.Exists(p.GetProperty("description").GetString()));
    }

    [Fact]
    public void Memory_measure_answers_each_shell_s_memory()
    {
        using var platform = new TestPlatform();
        var host = platform.Start();
        var id = StartShell(host);
        Pid(host, platform, id);

        Send(host, new { type = "memory:measure" });

        var memory = platform.WaitFor("memory");
        Assert.True(memory.GetProperty("sessions").GetProperty(id).GetInt64() > 0);
        Assert.True(memory.GetProperty("app").GetInt64() > 0);
    }

    [Fact]
    public void A_network_console_talks_to_a_tcp_server()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[256];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
                await stream.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buffer, 0, read).ToUpperInvariant()));
        });
        using var platform = new TestPlatform { Settings = new MemorySettings() };
        var host = platform.Start();
        var id = NetworkConsole(host, platform, ((IPEndPoint)server.LocalEndpoint).Port, "raw", "CR");

        Send(host, new { type = "input", id, data = "ping\r" });

        Printed(platform, id, "PING\r");
        Send(host, new { type = "kill", id });
    }

    [Fact]
    public void A_telnet_console_answers_and_hides_the_server_s_commands_and_sends_its_line_ending()
    {
        const byte Iac = 255, Will = 251, Do = 253, Wont = 252, Echo = 1, TerminalType = 24;
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var received = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.WriteAsync(new byte[] { Iac, Do, TerminalType, (byte)'o', Iac, Will, Echo, (byte)'k', (byte)'>' });
            var got = new List<byte>();
            var buffer = new byte[256];
            while (!got.ToArray().AsSpan().EndsWith("x\r\n"u8))
            {
                var read = await stream.ReadAsync(buffer);
                if (read == 0) break;
                got.AddRange(buffer[..read]);
            }
            return got.ToArray();
        });
        using var platform = new TestPlatform { Settings = new MemorySettings() };
        var host = platform.Start();
        var id = NetworkConsole(host, platform, ((IPEndPoint)server.LocalEndpoint).Port, "telnet", "CRLF");

        Printed(platform, id, "ok>");
        Send(host, new { type = "input", id, data = "x\r" });

        Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(new byte[] { Iac, Wont, TerminalType, Iac, Do, Echo, (byte)'x', (byte)'\r', (byte)'\n' }, received.Result);
        Send(host, new { type = "kill", id });
    }

    [Fact]
    public void A_shell_the_background_host_keeps_outlives_a_restart_and_host_shutdown_ends_it()
    {
        // Each start turns background shells on itself: one started with them on would serve the fixed pipe braneto-main.
        var first = new TestPlatform { Settings = new MemorySettings() };
        var second = new TestPlatform { Settings = new MemorySettings() };
        var before = first.Start();
        PageHost? after = null;
        var id = "kept-" + Guid.NewGuid().ToString("N");
        try
        {
            Send(before, new { type = "settings:save", group = "session", values = new { backgroundShells = true } });
            StartShell(before, id: id);
            var pid = Pid(before, first, id);
            first.Dispose();

            after = second.Start();
            Send(after, new { type = "settings:save", group = "session", values = new { backgroundShells = true } });
            StartShell(after, id: id);
            second.WaitFor("attached", m => m.GetProperty("id").GetString() == id);
            Printed(second, id, $"pid={pid}");
            Send(after, new { type = "input", id, data = "echo $((6*7))\r" });
            Printed(second, id, "42\r\n");

            Send(after, new { type = "host:shutdown" });

            second.WaitFor("exit", m => m.GetProperty("id").GetString() == id);
            Ends(pid);
        }
        finally
        {
            Send(after ?? before, new { type = "host:shutdown" });
            first.Dispose();
            second.Dispose();
        }
    }

    private static void Send(PageHost host, object message) => host.OnMessage(TestPlatform.Message(message), null);

    private static string StartShell(PageHost host, string? folder = null, string? fallback = null, string? id = null)
    {
        id ??= "t-" + Guid.NewGuid().ToString("N");
        Send(host, new { type = "start", id, cwd = folder ?? Path.GetTempPath(), fallbackCwd = fallback, cols = 200, rows = 30 });
        return id;
    }

    /// <summary>Waits for the terminal to have printed text that matches the pattern; the first match.</summary>
    private static Match Printed(TestPlatform platform, string id, string text, bool pattern = false)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var printed = string.Concat(platform.All("output").Where(m => m.GetProperty("id").GetString() == id).Select(m => m.GetProperty("data").GetString()));
            var match = Regex.Match(printed, pattern ? text : Regex.Escape(text));
            if (match.Success) return match;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"The terminal never printed {text}: {printed}");
            Thread.Sleep(20);
        }
    }

    private static int Pid(PageHost host, TestPlatform platform, string id)
    {
        Send(host, new { type = "input", id, data = "echo pid=$$\r" });
        return int.Parse(Printed(platform, id, @"pid=(\d+)\r\n", pattern: true).Groups[1].Value);
    }

    private static string NetworkConsole(PageHost host, TestPlatform platform, int port, string protocol, string lineEnding)
    {
        var console = "c" + Guid.NewGuid().ToString("N");
        Send(host, new { type = "settings:save", group = "shells", values = new { networkConsoles = new[] { new { id = console, name = console, host = "127.0.0.1", port, protocol, lineEnding } } } });
        Send(host, new { type = "profiles:refresh" });
        platform.WaitFor("profiles", m => m.GetProperty("profiles").EnumerateArray().Any(p => p.GetProperty("id").GetString() == "netcon-" + console));
        var id = "n-" + console;
        Send(host, new { type = "start", id, profile = "netcon-" + console, cwd = Path.GetTempPath(), cols = 80, rows = 24 });
        Printed(platform, id, "connected to 127.0.0.1:" + port);
        return id;
    }

    private static string[] Paths(JsonElement dropped) => [.. dropped.GetProperty("paths").EnumerateArray().Select(p => p.GetString()!)];

    /// <summary>Waits for the process to end; a zombie has.</summary>
    private static void Ends(int pid)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (Running(pid))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Process {pid} is still running.");
            Thread.Sleep(50);
        }
    }

    private static bool Running(int pid)
    {
        try { return !File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].StartsWith('Z'); }
        catch (IOException) { return false; }
    }
}
