using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

public class PhoneTests
{
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        UseCookies = false,
    });

    [Fact]
    public async Task A_pairing_offer_is_redeemed_at_api_pair_and_the_device_is_listed_and_known_but_a_wrong_token_is_not()
    {
        using var copy = new Copy();
        var name = Unique("Phone");
        copy.Send(new { type = "phone:pair" });
        var code = copy.Platform.WaitFor("phone:pairing").GetProperty("code").GetString()!;

        using var guessed = await PostAsync(copy, "/api/pair", null, new { code = code == "AAAAAAAA" ? "BBBBBBBB" : "AAAAAAAA", name });
        var token = await RedeemAsync(copy, code, name);
        copy.Send(new { type = "phone:status" });

        Assert.Equal(HttpStatusCode.Forbidden, guessed.StatusCode);

        copy.Platform.WaitFor("phone:status", m => Devices(m).ContainsKey(name));
        Assert.True((await MeAsync(copy, token)).GetProperty("paired").GetBoolean());
        Assert.False((await MeAsync(copy, "wrong")).GetProperty("paired").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(copy, "/api/files/list", "wrong", new { pane = "p", path = "/" })).StatusCode);
    }

    [Fact]
    public async Task Api_live_streams_a_terminals_output()
    {
        using var copy = new Copy();
        var token = await PairAsync(copy, Unique("Phone"));
        var pane = Unique("live");
        copy.Send(new { type = "start", id = pane, cols = 80, rows = 24 });
        try
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Cookie", "braneto=" + token);
            socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            await socket.ConnectAsync(new Uri($"wss://{copy.Address}/api/live"), CancellationToken.None);
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { op = "watch", pane, cols = 80, rows = 24 }),
                WebSocketMessageType.Text, true, CancellationToken.None);
            copy.Answer("phone:screen", new { data = "the screen" });
            await ReadUntilAsync(socket, m => m["type"]?.GetValue<string>() == "screen" && m["data"]?.GetValue<string>() == "the screen");

            copy.Send(new { type = "input", id = pane, data = "printf 'live-%s\\n' 7\r" });

            var seen = new StringBuilder();
            await ReadUntilAsync(socket, m =>
            {
                if (m["type"]?.GetValue<string>() == "output" && m["pane"]?.GetValue<string>() == pane) seen.Append(m["data"]!.GetValue<string>());
                return seen.ToString().Contains("live-7");
            });
        }
        finally { copy.Send(new { type = "kill", id = pane }); }
    }

    [Fact]
    public async Task A_push_subscription_to_anything_but_a_browser_push_service_is_refused_so_no_alert_goes_out()
    {
        using var copy = new Copy();
        var token = await PairAsync(copy, Unique("Phone"));

        var subscribed = await PostAsync(copy, "/api/push", token,
            new { endpoint = "https://127.0.0.1:9/push", keys = new { p256dh = "BKey", auth = "secret" } });
        copy.Send(new { type = "phone:test" });

        Assert.Equal(HttpStatusCode.BadRequest, subscribed.StatusCode);
        var tested = copy.Platform.WaitFor("phone:tested");
        Assert.Equal(0, tested.GetProperty("sent").GetInt32());
        Assert.StartsWith("No phone has alerts on", tested.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Api_files_lists_a_folder_and_uploads_into_it()
    {
        using var copy = new Copy();
        var token = await PairAsync(copy, Unique("Phone"));
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "seen.txt"), "here");

        var listing = await PostAsync(copy, "/api/files/list", token, new { pane = "files", path = folder });
        using var uploaded = await UploadAsync(copy, token, folder, "sent file.txt", "sent file.txt", "from the phone");

        var entries = JsonDocument.Parse(await listing.Content.ReadAsStringAsync()).RootElement.GetProperty("entries");
        Assert.Contains("seen.txt", entries.EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        Assert.Equal("from the phone", File.ReadAllText(Path.Combine(folder, "sent file.txt")));
    }

    [Fact]
    public async Task An_upload_that_names_a_place_outside_its_folder_is_refused_and_writes_nothing_there()
    {
        using var copy = new Copy();
        var token = await PairAsync(copy, Unique("Phone"));
        var folder = Directory.CreateTempSubdirectory().FullName;
        var outside = Unique("outside") + ".txt";

        using var uploaded = await UploadAsync(copy, token, folder, "item", "../../" + outside, "out of bounds");

        Assert.Equal(HttpStatusCode.Conflict, uploaded.StatusCode);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), outside)));
    }

    [Fact]
    public async Task Api_prompts_lists_the_prompts_typed_in_a_terminal()
    {
        using var copy = new Copy();
        var token = await PairAsync(copy, Unique("Phone"));
        var pane = Unique("prompts");
        copy.Send(new { type = "prompt:add", id = pane, text = "list the files" });

        var asked = PostAsync(copy, "/api/prompts", token, new { pane });
        copy.Answer("pc:sessions", new { found = true, sessions = Array.Empty<string>() });

        var prompts = JsonDocument.Parse(await (await asked).Content.ReadAsStringAsync()).RootElement.GetProperty("prompts");
        Assert.Equal("list the files", Assert.Single(prompts.EnumerateArray()).GetProperty("text").GetString());
    }

    [Fact]
    public async Task Phone_remove_forgets_the_device()
    {
        using var copy = new Copy();
        var name = Unique("Phone");
        var token = await PairAsync(copy, name);
        copy.Send(new { type = "phone:status" });
        var device = Devices(copy.Platform.WaitFor("phone:status", m => Devices(m).ContainsKey(name)))[name];
        var before = copy.Platform.All("phone:status").Count;

        copy.Send(new { type = "phone:remove", device });
        copy.Send(new { type = "phone:status" });

        copy.Platform.WaitFor("phone:status", m => !Devices(m).ContainsKey(name), before);
        Assert.False((await MeAsync(copy, token)).GetProperty("paired").GetBoolean());
    }

    [Fact]
    public void Pc_add_links_this_copy_to_another_and_pc_list_shows_it_online()
    {
        using var link = new Link();

        link.Send(new { type = "pc:list" });

        var pc = link.Platform.WaitFor("pc:list", m => Pcs(m).Any(p => p.GetProperty("id").GetString() == link.Id && p.GetProperty("online").GetBoolean()));
        Assert.Equal(link.There.Address, Pcs(pc).Single(p => p.GetProperty("id").GetString() == link.Id).GetProperty("address").GetString());
    }

    [Fact]
    public void Pc_add_to_a_name_the_certificate_there_doesnt_hold_answers_with_an_error()
    {
        using var there = new Copy();
        var platform = new TestPlatform();
        var host = platform.Start();
        there.Send(new { type = "phone:pair" });
        var code = there.Platform.WaitFor("phone:pairing").GetProperty("code").GetString();

        host.OnMessage(TestPlatform.Message(new { type = "pc:add", requestId = "add", address = $"localhost:{there.Port}", code }), null);

        Assert.Equal(JsonValueKind.String, platform.WaitFor("pc:added").GetProperty("error").ValueKind);
    }

    [Fact]
    public void Pc_watch_of_a_terminal_there_streams_its_output()
    {
        using var link = new Link();
        var pane = link.There.Terminal();

        link.Watch("tab", pane);
        link.There.Send(new { type = "input", id = pane, data = "printf 'watch-%s\\n' 8\r" });

        Wait(() => link.Printed("tab").Contains("watch-8"));
    }

    [Fact]
    public void Pc_input_types_into_a_terminal_there()
    {
        using var link = new Link();
        var pane = link.There.Terminal();
        link.Watch("tab", pane);

        link.Send(new { type = "pc:input", tab = "tab", data = "printf 'typed-%s\\n' 11\r" });

        Wait(() => link.There.Printed(pane).Contains("typed-11"));
    }

    [Fact]
    public void Pc_prompts_lists_the_prompts_of_a_terminal_there()
    {
        using var link = new Link();
        var pane = Unique("prompts");
        link.There.Send(new { type = "prompt:add", id = pane, text = "fix the build" });
        link.Watch("tab", pane);

        link.Send(new { type = "pc:prompts", requestId = "prompts", tab = "tab" });
        link.There.Answer("pc:sessions", new { found = true, sessions = Array.Empty<string>() });

        var listed = link.Platform.WaitFor("prompts:listed", m => m.GetProperty("requestId").GetString() == "prompts");
        Assert.Equal(JsonValueKind.Null, listed.GetProperty("error").ValueKind);
        Assert.Equal("fix the build", Assert.Single(listed.GetProperty("prompts").EnumerateArray()).GetProperty("text").GetString());
    }

    [Fact]
    public void Pc_remove_unlinks_it()
    {
        using var link = new Link();
        var before = link.Platform.All("pc:list").Count;

        link.Send(new { type = "pc:remove", id = link.Id });

        link.Platform.WaitFor("pc:list", m => Pcs(m).All(p => p.GetProperty("id").GetString() != link.Id), before);
    }

    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

    private static Dictionary<string, string> Devices(JsonElement status) =>
        status.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("id").GetString()!);

    private static IEnumerable<JsonElement> Pcs(JsonElement list) => list.GetProperty("items").EnumerateArray();

    private static async Task<string> PairAsync(Copy copy, string name)
    {
        copy.Send(new { type = "phone:pair" });
        return await RedeemAsync(copy, copy.Platform.WaitFor("phone:pairing").GetProperty("code").GetString()!, name);
    }

    private static async Task<string> RedeemAsync(Copy copy, string code, string name)
    {
        using var paired = await PostAsync(copy, "/api/pair", null, new { code, name });
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        return paired.Headers.GetValues("Set-Cookie").Single().Split(';')[0]["braneto=".Length..];
    }

    private static async Task<HttpResponseMessage> PostAsync(Copy copy, string path, string? token, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, copy.Url(path))
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        if (token is not null) request.Headers.Add("Cookie", "braneto=" + token);
        return await Http.SendAsync(request);
    }

    /// <summary>A copy into <paramref name="folder"/> as another computer sends one: a zip holding one entry.</summary>
    private static async Task<HttpResponseMessage> UploadAsync(Copy copy, string token, string folder, string name, string entry, string text)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
            writer.Write(text);
        using var put = new HttpRequestMessage(HttpMethod.Put, copy.Url("/api/files/put")) { Content = new ByteArrayContent(zip.ToArray()) };
        put.Headers.Add("Cookie", "braneto=" + token);
        put.Headers.Add("X-Braneto-Pane", "files");
        put.Headers.Add("X-Braneto-Dir", Uri.EscapeDataString(folder));
        put.Headers.Add("X-Braneto-Name", Uri.EscapeDataString(name));
        return await Http.SendAsync(put);
    }

    private static async Task<JsonElement> MeAsync(Copy copy, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, copy.Url("/api/me"));
        request.Headers.Add("Cookie", "braneto=" + token);
        using var me = await Http.SendAsync(request);
        return JsonDocument.Parse(await me.Content.ReadAsStringAsync()).RootElement;
    }

    private static async Task ReadUntilAsync(WebSocket socket, Func<JsonObject, bool> done)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, received.Count);
            }
            while (!received.EndOfMessage);
            if (received.MessageType == WebSocketMessageType.Close) throw new IOException("The live socket closed.");
            if (done(JsonNode.Parse(message.ToArray())!.AsObject())) return;
        }
    }

    private static void Wait(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Thread.Sleep(20);
        }
    }

    /// <summary>A copy of the program with its phone server on loopback at a port of its own, typing allowed; disposed, the
    /// server stops and the terminals it started close.</summary>
    private sealed class Copy : IDisposable
    {
        private readonly HashSet<string> _answered = [];
        private readonly List<string> _terminals = [];

        public TestPlatform Platform { get; } = new();
        public PageHost Host { get; }
        public int Port { get; private set; }
        public string Address => $"127.0.0.1:{Port}";

        public Copy()
        {
            Environment.SetEnvironmentVariable("BRANETO_PHONE_BIND", "127.0.0.1");
            Host = Platform.Start();
            // A port just found free can be taken by an outgoing connection before the server binds it: another is tried.
            for (var tries = 1; ; tries++)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var before = Platform.All("phone:status").Count;
                Send(new { type = "settings:save", group = "phone", values = new { enabled = true, port = Port, allowTyping = true } });
                var status = Platform.WaitFor("phone:status", null, before);
                if (status.GetProperty("appUrl").GetString() == Url("/")) break;
                if (tries == 5) throw new IOException(status.GetRawText());
            }
        }

        public string Url(string path) => $"https://{Address}{path}";

        public void Send(object message) => Host.OnMessage(TestPlatform.Message(message), null);

        /// <summary>Answers the page's next call of that type, as the page's runtime would.</summary>
        public void Answer(string call, object result)
        {
            var requestId = Platform.WaitFor(call, m => !_answered.Contains(m.GetProperty("requestId").GetString()!)).GetProperty("requestId").GetString()!;
            _answered.Add(requestId);
            Send(new { type = "api:result", requestId, result });
        }

        public string Terminal()
        {
            var id = Unique("terminal");
            _terminals.Add(id);
            Send(new { type = "start", id, cols = 80, rows = 24 });
            return id;
        }

        public string Printed(string id) =>
            string.Concat(Platform.All("output").Where(m => m.GetProperty("id").GetString() == id).Select(m => m.GetProperty("data").GetString()));

        public void Dispose()
        {
            foreach (var id in _terminals) Send(new { type = "kill", id });
            Send(new { type = "settings:save", group = "phone", values = new { enabled = false } });
        }
    }

    /// <summary>This copy linked by <c>pc:add</c> to a second one; disposed, it is unlinked again, since a computer
    /// attaches to another only one way.</summary>
    private sealed class Link : IDisposable
    {
        public TestPlatform Platform { get; } = new();
        public PageHost Host { get; }
        public Copy There { get; }
        public string Id { get; }

        public Link()
        {
            Host = Platform.Start();
            There = new Copy();
            There.Send(new { type = "phone:pair" });
            var code = There.Platform.WaitFor("phone:pairing").GetProperty("code").GetString();
            Send(new { type = "pc:add", requestId = "add", address = There.Address, code });
            Assert.Equal(JsonValueKind.Null, Platform.WaitFor("pc:added").GetProperty("error").ValueKind);
            Id = Pcs(Platform.WaitFor("pc:list", m => Pcs(m).Any(p => p.GetProperty("address").GetString() == There.Address)))
                .Single(p => p.GetProperty("address").GetString() == There.Address).GetProperty("id").GetString()!;
        }

        public void Send(object message) => Host.OnMessage(TestPlatform.Message(message), null);

        /// <summary>Opens a tab on a terminal there, and waits for the screen it opens with.</summary>
        public void Watch(string tab, string pane)
        {
            Send(new { type = "pc:watch", id = Id, tab, pane, cols = 80, rows = 24 });
            There.Answer("phone:screen", new { data = "the screen there" });
            Platform.WaitFor("pc:output", m => m.GetProperty("tab").GetString() == tab && m.GetProperty("screen").GetBoolean());
        }

        public string Printed(string tab) =>
            string.Concat(Platform.All("pc:output").Where(m => m.GetProperty("tab").GetString() == tab && !m.GetProperty("screen").GetBoolean())
                .Select(m => m.GetProperty("data").GetString()));

        public void Dispose()
        {
            Send(new { type = "pc:remove", id = Id });
            There.Dispose();
        }
    }
}
