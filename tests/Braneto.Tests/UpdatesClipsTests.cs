using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Braneto.Desktop;
using Braneto.Desktop.Messaging;

namespace Braneto.Tests;

public class UpdatesClipsTests
{
    [Fact]
    public void Update_check_asks_the_address_the_run_names_and_refuses_a_manifest_whose_signature_fails()
    {
        var manifest = """{"version":"99.0.0","linux":{"deb":"https://127.0.0.1/braneto.deb","sha256":"00"}}"""u8.ToArray();
        using var server = new LocalServer(new()
        {
            ["/latest.json"] = manifest,
            ["/latest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))),
        });
        Environment.SetEnvironmentVariable("BRANETO_UPDATE_URL", server.Url("/latest.json"));
        var platform = new TestPlatform();
        var host = platform.Start();

        host.OnMessage(TestPlatform.Message(new { type = "update:check" }), null);

        var status = platform.WaitFor("update:status", m => m.TryGetProperty("checkedAt", out var at) && at.ValueKind == JsonValueKind.Number);
        Assert.True(status.GetProperty("failed").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("available").ValueKind);
        Assert.Equal(new[] { "/latest.json", "/latest.json.sig" }, server.Asked.Order().ToArray());
    }

    [Fact]
    public void The_manifest_signature_check_accepts_rfc_8032s_signatures_and_refuses_them_altered()
    {
        var key = Convert.FromHexString("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        var signature = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

        Assert.True(Ed25519.Verify(key, [0x72], signature));
        Assert.False(Ed25519.Verify(key, [0x73], signature));
        signature[5] ^= 1;
        Assert.False(Ed25519.Verify(key, [0x72], signature));
    }

    [Fact]
    public async Task A_package_downloads_over_https_with_progress_and_one_cancelled_or_with_the_wrong_hash_is_not_kept()
    {
        var package = RandomNumberGenerator.GetBytes(1024 * 1024);
        using var certificate = SelfSigned();
        using var server = new LocalServer(new() { ["/braneto_9.9.9_amd64.deb"] = package }, certificate);
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var folder = Directory.CreateTempSubdirectory().FullName;
        var download = new UpdateDownload(http, folder);
        var url = new Uri(server.Url("/braneto_9.9.9_amd64.deb"));
        var reports = new ConcurrentQueue<int>();

        var file = await download.DownloadAsync(new UpdatePackage(url, Convert.ToHexString(SHA256.HashData(package))),
            new DirectProgress(reports.Enqueue), CancellationToken.None);

        Assert.Equal(package, File.ReadAllBytes(file));
        Assert.Equal(100, reports.Last());
        Assert.Contains(reports, p => p is > 0 and < 100);

        await Assert.ThrowsAsync<UpdateDownloadException>(() =>
            download.DownloadAsync(new UpdatePackage(url, new string('0', 64)), new DirectProgress(_ => { }), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder));

        server.Stall = true;
        using var cancel = new CancellationTokenSource();
        var stalled = download.DownloadAsync(new UpdatePackage(url, Convert.ToHexString(SHA256.HashData(package))),
            new DirectProgress(p => { if (p > 0) cancel.Cancel(); }), cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stalled.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Sound_outputs_lists_what_the_platform_finds_and_play_plays_a_chime_through_the_chosen_one()
    {
        var platform = new TestPlatform();
        platform.Outputs.Add(new ToPage.AudioOutput("null-sink", "Null output"));
        var host = platform.Start();

        host.OnMessage(TestPlatform.Message(new { type = "sound:outputs" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "sound:play", name = "../../etc/passwd", volume = 50, device = "null-sink" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "sound:play", name = "ping-1", volume = 50, device = "null-sink" }), null);

        Assert.Equal("null-sink", platform.WaitFor("sound:outputs").GetProperty("outputs")[0].GetProperty("id").GetString());
        var played = Assert.Single(platform.Played);
        Assert.Equal(Path.Combine(AppPaths.WebRoot, "sounds", "ping-1.mp3"), played.File);
        Assert.Equal((0.5, "null-sink"), (played.Volume, played.Device));
    }

    [Fact]
    public void Action_defaults_are_listed_a_url_action_opens_its_selection_and_an_unknown_one_fails()
    {
        var platform = new TestPlatform();
        var host = platform.Start();

        host.OnMessage(TestPlatform.Message(new { type = "action:defaults" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "action:run", id = "search", selection = "braneto  tests" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "action:run", id = "no-such-action" }), null);

        var defaults = platform.WaitFor("action:defaults").GetProperty("actions").EnumerateArray().Select(a => a.GetProperty("id").GetString());
        Assert.Contains("search", defaults);
        Assert.Equal("no-such-action", platform.WaitFor("action:failed").GetProperty("name").GetString());
        Wait(() => !platform.Opened.IsEmpty);
        Assert.Equal("https://www.google.com/search?q=braneto%20tests", Assert.Single(platform.Opened).AbsoluteUri);
    }

    [Fact]
    public void Log_start_two_lines_and_stop_leave_a_file_with_both_lines()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var id = "log-" + Guid.NewGuid().ToString("N");

        host.OnMessage(TestPlatform.Message(new { type = "log:start", id, workspace = "Tests", name = id }), null);
        host.OnMessage(TestPlatform.Message(new { type = "log:lines", id, lines = new[] { "the first line" } }), null);
        host.OnMessage(TestPlatform.Message(new { type = "log:lines", id, lines = new[] { "the second line" } }), null);
        host.OnMessage(TestPlatform.Message(new { type = "log:stop", id }), null);

        var file = platform.WaitFor("log:status", m => m.GetProperty("id").GetString() == id && m.GetProperty("path").ValueKind == JsonValueKind.String)
            .GetProperty("path").GetString()!;
        platform.WaitFor("log:status", m => m.GetProperty("id").GetString() == id && m.GetProperty("path").ValueKind == JsonValueKind.Null);
        Assert.Matches("(?s)the first line.*the second line", File.ReadAllText(file));
    }

    [Fact]
    public void Rec_start_output_mark_and_stop_leave_a_cast_that_rec_list_and_rec_load_show()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var id = "rec-" + Guid.NewGuid().ToString("N");
        host.OnMessage(TestPlatform.Message(new { type = "start", id, cols = 80, rows = 24 }), null);
        try
        {
            host.OnMessage(TestPlatform.Message(new { type = "rec:start", id, cols = 80, rows = 24, title = id }), null);
            var path = platform.WaitFor("rec:status", m => m.GetProperty("id").GetString() == id).GetProperty("path").GetString();
            host.OnMessage(TestPlatform.Message(new { type = "input", id, data = "printf 'rec-%s\\n' 5\r" }), null);
            Wait(() => Printed(platform, id).Contains("rec-5"));
            host.OnMessage(TestPlatform.Message(new { type = "rec:mark", id, label = "the mark" }), null);
            host.OnMessage(TestPlatform.Message(new { type = "input", id, data = "printf 'after-%s\\n' 2\r" }), null);
            Wait(() => Printed(platform, id).Contains("after-2"));
            host.OnMessage(TestPlatform.Message(new { type = "rec:stop", id }), null);
            platform.WaitFor("rec:status", m => m.GetProperty("id").GetString() == id && !m.GetProperty("recording").GetBoolean());

            host.OnMessage(TestPlatform.Message(new { type = "rec:list" }), null);
            host.OnMessage(TestPlatform.Message(new { type = "rec:load", path }), null);

            Assert.Contains(path, platform.WaitFor("rec:list").GetProperty("files").EnumerateArray().Select(f => f.GetProperty("path").GetString()));
            var cast = platform.WaitFor("rec:loaded").GetProperty("cast").GetString()!.Split('\n');
            Assert.Equal(2, JsonDocument.Parse(cast[0]).RootElement.GetProperty("version").GetInt32());
            Assert.Contains(cast, line => line.Contains("\"o\"") && line.Contains("rec-5"));
            Assert.Contains(cast, line => line.Contains("\"m\", \"the mark\""));
        }
        finally { host.OnMessage(TestPlatform.Message(new { type = "kill", id }), null); }
    }

    [Fact]
    public void Two_copies_are_listed_a_pinned_one_stays_through_clear_and_take_gives_its_text()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var kept = "kept " + Guid.NewGuid();
        var cleared = "cleared " + Guid.NewGuid();

        host.OnMessage(TestPlatform.Message(new { type = "clip:copied", text = kept, source = "terminal" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "clip:copied", text = cleared, source = "terminal" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "clip:list" }), null);
        var listed = Texts(platform.WaitFor("clip:clips", m => Texts(m).ContainsKey(kept) && Texts(m).ContainsKey(cleared)));
        host.OnMessage(TestPlatform.Message(new { type = "clip:pin", id = listed[kept], pinned = true }), null);
        host.OnMessage(TestPlatform.Message(new { type = "clip:clear" }), null);
        host.OnMessage(TestPlatform.Message(new { type = "clip:take", requestId = "take", id = listed[kept] }), null);

        platform.WaitFor("clip:clips", m => Texts(m).ContainsKey(kept) && !Texts(m).ContainsKey(cleared));
        Assert.Equal(kept, platform.WaitFor("clip:taken", m => m.GetProperty("requestId").GetString() == "take").GetProperty("text").GetString());
    }

    private static Dictionary<string, string> Texts(JsonElement clips) =>
        clips.GetProperty("items").EnumerateArray().ToDictionary(c => c.GetProperty("text").GetString()!, c => c.GetProperty("id").GetString()!);

    private static string Printed(TestPlatform platform, string id) =>
        string.Concat(platform.All("output").Where(m => m.GetProperty("id").GetString() == id).Select(m => m.GetProperty("data").GetString()));

    private static void Wait(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Thread.Sleep(20);
        }
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A loopback server for the run, HTTPS when given a certificate: it answers a GET with the file at its path
    /// and keeps the paths asked for; stalled, it sends half a file and holds the rest.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Dictionary<string, byte[]> _files;
        private readonly X509Certificate2? _certificate;

        public ConcurrentQueue<string> Asked { get; } = new();
        public bool Stall { get; set; }

        public LocalServer(Dictionary<string, byte[]> files, X509Certificate2? certificate = null)
        {
            _files = files;
            _certificate = certificate;
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public string Url(string path) =>
            $"{(_certificate is null ? "http" : "https")}://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}";

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate is not null)
                    {
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(_certificate);
                        stream = tls;
                    }
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                    Asked.Enqueue(path);
                    var found = _files.TryGetValue(path, out var body);
                    body ??= [];
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(Stall ? body.AsMemory(0, body.Length / 2) : body);
                    await stream.FlushAsync();
                    if (Stall) await stream.ReadAtLeastAsync(new byte[1], 1, throwOnEndOfStream: false);
                }
                catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException) { }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
