/*
 * Serves a phone web app from this PC on one TCP port that speaks both plain HTTP and TLS, telling
 * them apart by peeking at the first byte of each connection. Plain connections get only the setup
 * files and the authority certificate download. TLS connections get the app's static files, the
 * API routes, streamed file uploads and a WebSocket live session. Start picks the listen address,
 * the constructor issues the server certificate and starts the listener and accept loop, and each
 * accepted connection answers one request and then closes. PhoneManage maps action names to the
 * phone setting that must allow them, and gives issue actions a longer wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Phone
{
    internal static class PhoneManage
    {
        private const string ClearNoteAction = "clearNote";
        private const string ScheduleReportAction = "scheduleReport";
        private const string OpenAction = "open";
        private const string NewWorkspaceAction = "newWorkspace";
        private const string CloseAction = "close";
        private const string CloseWorkspaceAction = "closeWorkspace";
        /// <summary>
        /// Refused returns null when the action is allowed, otherwise the label of the missing
        /// setting. taskImplement needs both AllowOpening and AllowTyping: with AllowOpening true
        /// its guarded arm fails to match, so it falls through to the typing check. The `== true`
        /// tests count a null setting as not allowed.
        /// </summary>
        private const string ImplementAction = "taskImplement";

        // why here: the one place that says which phone setting each action needs; an
        // action none of them names needs typing.
        internal static string Refused(string action, PhoneSettings phone) => action switch
        {
            ClearNoteAction or ScheduleReportAction => null,
            OpenAction or NewWorkspaceAction => phone.AllowOpening == true ? null : "Allow creating",
            CloseWorkspaceAction or CloseAction => phone.AllowClosing == true ? null : "Allow closing",
            ImplementAction when phone.AllowOpening != true => "Allow creating",
            _ => phone.AllowTyping ? null : "Allow typing",
        };

        // why here: issue actions are given their own, longer wait.
        private static readonly string[] IssueActions = ["issueInfo", "issueCreate"];
        /// <summary>
        /// Wait gives 40 seconds only for issueInfo and issueCreate; every other action gets null,
        /// which leaves the wait to the caller.
        /// </summary>
        private static readonly TimeSpan IssueWait = TimeSpan.FromSeconds(40);

        internal static TimeSpan? Wait(string action) =>
            Array.Exists(IssueActions, wait => wait == action) ? IssueWait : null;
    }

    internal sealed class PhoneServer : IDisposable
    {
        /// <summary>
        /// Caps the body of any request except an upload at 16 KiB (16384 bytes); ReadRequest
        /// throws past it.
        /// </summary>
        private const int MaxBody = 16 * 1024;
        /// <summary>
        /// The 15-second deadline covers the TLS handshake, reading the request head and writing
        /// plain replies. Uploads and live sessions run on _stop instead.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new();
        private readonly string _webRoot;
        private readonly PhoneAppApi _api;
        private readonly PhoneLive _live;
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;
        private readonly byte[] _authorityFile;
        /// <summary>
        /// Shared by all connections; when TryStart refuses, AcceptLoop disposes the client without
        /// reading from it.
        /// </summary>
        private readonly ConnectionLimit _connections = new(MaxConnections);
        private readonly PcFilesApi _files;
        private readonly PcPromptsApi _prompts;
        /// <summary>
        /// Checked before each chunk is appended, so the head buffer can reach MaxHead + ReadChunk
        /// = 24576 bytes before the request is rejected.
        /// </summary>
        private const int MaxHead = 16 * 1024;
        private const int ReadChunk = 8 * 1024;
        private const int RequestLineParts = 3;
        /// <summary>
        /// 22 is the TLS record type for a handshake, the first byte of a ClientHello; an HTTP
        /// request starts with an ASCII method letter instead.
        /// </summary>
        private const byte TlsHandshake = 22;
        private const string LivePath = "/api/live";
        /// <summary>
        /// The WebSocket protocol's fixed value, appended to the client's key before hashing to
        /// form Sec-WebSocket-Accept.
        /// </summary>
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const string IndexPage = "index.html";
        private const string SetupPage = "setup.html";
        private const string CertificatePath = "/braneto.cer";
        private const string CertificateType = "application/x-x509-ca-cert";
        /// <summary>
        /// Sent as a reply's Extra header on static files only; it ends in CRLF because
        /// WriteResponse splices Extra straight into the head.
        /// </summary>
        private const string PageSecurity =
            "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; " +
            "connect-src 'self'; img-src 'self' data:; manifest-src 'self'; worker-src 'self'; frame-ancestors 'none'; " +
            "base-uri 'none'; form-action 'none'\r\n";
        internal const int MaxConnections = 64;

        private PhoneServer(IPAddress address, int port, string webRoot, PhoneStore store, PhoneLive live,
            System.Security.Cryptography.X509Certificates.X509Certificate2 authority, string pushKey,
            Func<string, Task> testAlert, PcFilesApi files, Func<string, string> attachedTo, PcPromptsApi prompts)
        {
            // A full path, so StaticFile's prefix check compares like with like.
            _webRoot = Path.GetFullPath(webRoot);
            _api = new PhoneAppApi(store, pushKey, testAlert, BuildOf(webRoot), attachedTo);
            _live = live;
            _files = files;
            _prompts = prompts;
            // The certificate names both the listen address and the .local host name.
            _certificate = store.ServerCertificate(authority, [address], HostName);
            _authorityFile = PhoneCertificates.AuthorityFile(authority);
            _listener = new TcpListener(address, port);
            // The listener starts before the port is read back, so a port of 0 yields the port the
            // system actually chose.
            _listener.Start();
            var chosen = ((IPEndPoint)_listener.LocalEndpoint).Port;
            SetupUrl = $"http://{address}:{chosen}/";
            AppUrl = $"https://{address}:{chosen}/";
            // The accept loop starts last, after the URLs are set.
            _ = Task.Run(AcceptLoop);
        }

        /// <summary>
        /// The lower-cased machine name with ".local" appended.
        /// </summary>
        private static string HostName => Dns.GetHostName().ToLowerInvariant() + ".local";

        /// <summary>
        /// Returns the newest write time of any file under the web root as hex ticks. A missing
        /// folder gives "", and an empty one gives "0" because DefaultIfEmpty supplies a zero
        /// DateTime.
        /// </summary>
        private static string BuildOf(string webRoot) => !Directory.Exists(webRoot) ? "" :
            Directory.EnumerateFiles(webRoot, "*", SearchOption.AllDirectories)
                .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max()
                .Ticks.ToString("x", System.Globalization.CultureInfo.InvariantCulture);

        // why here: `BRANETO_PHONE_BIND` names the address to listen on instead of the one
        // picked from this PC's network.
        public static PhoneServer Start(int port, string webRoot, PhoneStore store, PhoneLive live,
            System.Security.Cryptography.X509Certificates.X509Certificate2 authority, string pushKey,
            Func<string, Task> testAlert, PcFilesApi files = null, Func<string, string> attachedTo = null,
            PcPromptsApi prompts = null)
        {
            var forced = Environment.GetEnvironmentVariable("BRANETO_PHONE_BIND");
            // A malformed variable value makes IPAddress.Parse throw a FormatException; only
            // socket errors are rewrapped below.
            var address = forced is { Length: > 0 }
                ? IPAddress.Parse(forced)
                : LocalNetworkAddress() ?? throw new IOException("This PC has no network address to listen on.");
            try
            {
                return new PhoneServer(address, port, webRoot, store, live, authority, pushKey, testAlert, files,
                    attachedTo, prompts);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A SocketException from starting the listener, for example a port already in use,
                // becomes an IOException with a readable message.
                throw new IOException($"Port {port} can't be used: {ex.Message}");
            }
        }

        // why here: the phone reaches this PC over its network — the one with a way out, not
        // a Hyper-V or VPN adapter that happens to be up first.
        public static IPAddress LocalNetworkAddress() => Pick(
            from network in NetworkInterface.GetAllNetworkInterfaces()
            where network.OperationalStatus == OperationalStatus.Up &&
                  network.NetworkInterfaceType != NetworkInterfaceType.Loopback
            orderby network.GetIPProperties().GatewayAddresses.Count == 0
            from address in network.GetIPProperties().UnicastAddresses
            select address.Address);

        // why here: a private LAN address is the one a phone next to this PC can reach, so
        // it goes first.
        internal static IPAddress Pick(IEnumerable<IPAddress> addresses)
        {
            var candidates = addresses.Where(IsUsable).ToList();
            return candidates.Find(IsPrivate) ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Usable means IPv4, not loopback, and not a self-assigned 169.254.x.x address.
        /// </summary>
        private static bool IsUsable(IPAddress address) =>
            address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
            !IPAddress.IsLoopback(address) &&
            !(address.GetAddressBytes() is [PrivateRanges.LinkLocal, PrivateRanges.LinkLocalSecond, ..]); // link-local, self-assigned

        public static bool IsPrivate(IPAddress address)
        {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;
            var bytes = address.GetAddressBytes();
            return bytes[0] == PrivateRanges.TenNet ||
                   (bytes[0] == PrivateRanges.ClassB && bytes[1] is >= PrivateRanges.ClassBFrom and <= PrivateRanges.ClassBTo) ||
                   (bytes[0] == PrivateRanges.ClassC && bytes[1] == PrivateRanges.ClassCSecond) ||
                   (bytes[0] == PrivateRanges.Shared && bytes[1] is >= PrivateRanges.SharedFrom and <= PrivateRanges.SharedTo);
        }

        /// <summary>
        /// Plain-HTTP address for first setup; AppUrl is the same host and port over HTTPS.
        /// </summary>
        public string SetupUrl { get; }
        public string AppUrl { get; }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                // Cancellation ends the loop, while a failed accept is skipped and the loop waits
                // for the next client.
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch (Exception) when (_stop.IsCancellationRequested) { break; }
                catch (System.Net.Sockets.SocketException) { continue; }
                if (!_connections.TryStart(() => Serve(client)))
                    client.Dispose();
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                timeout.CancelAfter(RequestTimeout);
                try
                {
                    var first = new byte[1];
                    // Peek reads the first byte without consuming it, so the TLS handshake or the
                    // HTTP reader still sees it. A result of 0 means the peer already closed.
                    if (await client.Client.ReceiveAsync(first, System.Net.Sockets.SocketFlags.Peek, timeout.Token) == 0)
                        return;
                    Stream stream = client.GetStream();
                    var secure = first[0] == TlsHandshake;
                    if (secure)
                    {
                        var tls = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen: false);
                        await tls.AuthenticateAsServerAsync(new System.Net.Security.SslServerAuthenticationOptions
                        {
                            ServerCertificate = _certificate,
                            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                                  System.Security.Authentication.SslProtocols.Tls13,
                        }, timeout.Token);
                        stream = tls;
                    }
                    // Disposing the SslStream also closes the inner network stream, because
                    // leaveInnerStreamOpen is false.
                    await using (stream)
                    {
                        var request = await ReadRequest(stream, timeout.Token);
                        // A WebSocket is accepted only over TLS, on /api/live, and only with a key
                        // header. The remote address is mapped to IPv4 so IPv4-mapped IPv6 peers
                        // print as dotted quads.
                        if (secure && request.Path == LivePath &&
                            request.Headers.TryGetValue("Sec-WebSocket-Key", out var wsKey))
                        {
                            await ServeLive(stream, request, wsKey,
                                (client.Client.RemoteEndPoint as IPEndPoint)?.Address.MapToIPv4().ToString() ?? "",
                                timeout.Token);
                            return;
                        }
                        // The upload path is checked before the secure split; ServeUpload itself
                        // refuses plain connections.
                        if (request.Path == "/api/files/put")
                        {
                            await ServeUpload(request, stream, secure);
                            return;
                        }
                        // Every other request gets exactly one reply, and the head sent with it
                        // closes the connection.
                        var reply = secure ? await RespondSecure(request) : await RespondPlain(request);
                        await WriteResponse(stream, reply, timeout.Token);
                    }
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException
                                               or System.Net.Sockets.SocketException
                                               or FormatException
                                               or System.Security.Authentication.AuthenticationException) { }
                catch (Exception ex) when (ex is not OutOfMemoryException) { CrashLog.Caught(ex); }
            }
        }

        // why here: a phone sends its file in one request, HTTPS or not, and a rejection draws
        // its answer before the bytes are read — nothing is buffered; it streams to its name.
        private async Task ServeUpload(PhoneRequest request, Stream stream, bool secure)
        {
            // An upload must be a PUT over TLS from a known device. A refusal is written without
            // reading the body, and the connection then closes. It runs on _stop, so a large file
            // is not cut off by the 15-second deadline.
            var reply = secure && _files != null && request.Method == HttpMethod.Put.Method &&
                        _api.DeviceOf(request) != null
                ? await _files.UploadAsync(request, stream, _stop.Token)
                : Forbidden;
            await WriteResponse(stream, reply, _stop.Token);
        }

        // why here: the live session runs on the server's stop token, not the request
        // deadline, so it keeps the socket from its upgrade to its close.
        private async Task ServeLive(Stream stream, PhoneRequest request, string key, string address, CancellationToken cancel)
        {
            // The device check comes before the upgrade, so an unknown phone gets a plain 403.
            var device = _api.DeviceOf(request);
            if (device == null)
            {
                await WriteResponse(stream, Forbidden, cancel);
                return;
            }
            var accept = Convert.ToBase64String(
                System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.ASCII.GetBytes(key + WebSocketGuid)));
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " +
                accept + "\r\n\r\n"), cancel);
            await stream.FlushAsync(cancel);
            // Wraps the already-upgraded stream as the server side, with a ping every 20 seconds
            // to keep idle sessions open.
            var ws = System.Net.WebSockets.WebSocket.CreateFromStream(stream,
                new System.Net.WebSockets.WebSocketCreationOptions { IsServer = true, KeepAliveInterval = KeepAlive });
            // Returns when the live session ends; Serve's using blocks then close the socket.
            await _live.RunAsync(ws, device, address, _stop.Token);
        }

        private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);

        private static async Task<PhoneRequest> ReadRequest(Stream stream, CancellationToken cancel)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[ReadChunk];
            int headEnd;
            // Rescans the whole buffer for the blank line after each read until the head is
            // complete.
            while ((headEnd = buffer.GetBuffer().AsSpan(0, (int)buffer.Length).IndexOf(HeadEnd)) < 0)
            {
                var read = await stream.ReadAsync(chunk, cancel);
                if (read == 0 || buffer.Length > MaxHead)
                    throw new FormatException("bad request");
                buffer.Write(chunk, 0, read);
            }
            var head = System.Text.Encoding.ASCII.GetString(buffer.GetBuffer(), 0, headEnd).Split("\r\n");
            // The request line must split into at least method, target and version; a shorter one
            // throws, and Serve drops it silently.
            var start = head[0].Split(' ');
            if (start.Length < RequestLineParts)
                throw new FormatException("bad request line");
            var headers = HeadersOf(head.Skip(1));
            // The query string is dropped, so routing sees only the path.
            var path = start[1].Split('?')[0];
            if (path == "/api/files/put")
            {
                // why here: the bytes that arrived with the head are the first of the file —
                // nothing buffers the rest, so a 2 GB file doesn't become 2 GB of RAM.
                var streamed = buffer.GetBuffer().AsSpan(headEnd + HeadEnd.Length,
                    (int)buffer.Length - headEnd - HeadEnd.Length).ToArray();
                // For uploads, the body holds only the bytes that followed the head;
                // Content-Length is not checked here.
                return new PhoneRequest(start[0], path, headers, streamed);
            }
            // A missing or unparsable Content-Length means an empty body.
            var length = headers.TryGetValue("Content-Length", out var lengthText) &&
                         int.TryParse(lengthText, out var parsed) ? parsed : 0;
            if (length < 0 || length > MaxBody)
                throw new FormatException("too large");
            var body = new byte[length];
            // Takes the leftover bytes up to Content-Length; any extra bytes after the body are
            // ignored.
            var have = Math.Min((int)buffer.Length - headEnd - HeadEnd.Length, length);
            Array.Copy(buffer.GetBuffer(), headEnd + HeadEnd.Length, body, 0, have);
            while (have < length)
            {
                var more = await stream.ReadAsync(body.AsMemory(have, length - have), cancel);
                // The stream ending before Content-Length bytes arrive is a malformed request.
                if (more == 0) throw new FormatException("short body");
                have += more;
            }
            return new PhoneRequest(start[0], path, headers, body);
        }

        private static Dictionary<string, string> HeadersOf(IEnumerable<string> lines)
        {
            // Names match case-insensitively, and a repeated header keeps its last value. Lines
            // with no colon, or a colon in first place, are skipped.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            return headers;
        }

        private static readonly byte[] HeadEnd = "\r\n\r\n"u8.ToArray();

        /// <summary>
        /// Every reply sends Connection: close, so each connection carries one request.
        /// Content-Length is the byte length of Content, and a status missing from Reasons is
        /// labelled "Error".
        /// </summary>
        private static async Task WriteResponse(Stream stream, PhoneReply reply, CancellationToken cancel)
        {
            var reason = Reasons.GetValueOrDefault(reply.Status, "Error");
            var head = $"HTTP/1.1 {(int)reply.Status} {reason}\r\nContent-Type: {reply.Type}\r\n" +
                       $"Content-Length: {reply.Content.Length}\r\n" +
                       "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n" +
                       reply.Extra + "Connection: close\r\n\r\n";
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(head), cancel);
            await stream.WriteAsync(reply.Content, cancel);
            await stream.FlushAsync(cancel);
        }

        /// <summary>
        /// StaticFile falls back to application/octet-stream for any extension not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = MediaTypes.Utf8("text/html"), [".js"] = MediaTypes.Utf8("text/javascript"),
            [".css"] = MediaTypes.Utf8("text/css"),
            [".svg"] = "image/svg+xml", [".png"] = "image/png", [".webmanifest"] = "application/manifest+json",
        };
        private static readonly Dictionary<System.Net.HttpStatusCode, string> Reasons = new()
        {
            [System.Net.HttpStatusCode.OK] = "OK", [System.Net.HttpStatusCode.Forbidden] = "Forbidden",
            [System.Net.HttpStatusCode.NotFound] = "Not Found",
            [System.Net.HttpStatusCode.MethodNotAllowed] = "Method Not Allowed",
            [System.Net.HttpStatusCode.BadRequest] = "Bad Request",
        };
        /// <summary>
        /// Shared replies with empty bodies.
        /// </summary>
        private static readonly PhoneReply NotFound = new(System.Net.HttpStatusCode.NotFound, "text/plain", [], "");
        private static readonly PhoneReply Forbidden = new(System.Net.HttpStatusCode.Forbidden, "text/plain", [], "");
        /// <summary>
        /// The only files plain HTTP will serve; names must match exactly.
        /// </summary>
        private static readonly string[] SetupFiles = ["setup.html", "setup.js", "phone.css"];
        /// <summary>
        /// Served from the parent folder of the web root, not from inside it.
        /// </summary>
        private static readonly string[] SharedFiles = ["lib/xterm.js", "lib/xterm.css"];

        private static class PrivateRanges
        {
            public const byte TenNet = 10;
            public const byte ClassB = 172;
            public const byte ClassBFrom = 16;
            public const byte ClassBTo = 31;
            public const byte ClassC = 192;
            public const byte ClassCSecond = 168;
            public const byte Shared = 100;
            public const byte SharedFrom = 64;
            public const byte SharedTo = 127;
            public const byte LinkLocal = 169;
            public const byte LinkLocalSecond = 254;
        }

        private async Task<PhoneReply> RespondPlain(PhoneRequest request)
        {
            // Only GET is allowed. "/" maps to setup.html, and paths are not percent-decoded here,
            // unlike the secure side.
            if (request.Method != HttpMethod.Get.Method)
                return new PhoneReply(System.Net.HttpStatusCode.MethodNotAllowed, "text/plain", [], "");
            if (request.Path == CertificatePath)
                return new PhoneReply(System.Net.HttpStatusCode.OK, CertificateType, _authorityFile,
                    "Content-Disposition: attachment; filename=\"Braneto.cer\"\r\n");
            var relative = request.Path == "/" ? SetupPage : request.Path.TrimStart('/');
            return Array.Exists(SetupFiles, file => file == relative) ? await StaticFile(relative) : NotFound;
        }

        private async Task<PhoneReply> RespondSecure(PhoneRequest request)
        {
            // Route order matters: files, then prompts, then any other /api/ path, where a null
            // answer from _api becomes 403. File answers run on the thread pool.
            if (PcFilesApi.Handles(request.Path))
                return _files != null && request.Method == HttpMethod.Post.Method && _api.DeviceOf(request) != null
                    ? await Task.Run(() => _files.Answer(request))
                    : Forbidden;
            if (request.Path == "/api/prompts")
                return _prompts != null && request.Method == HttpMethod.Post.Method && _api.DeviceOf(request) != null
                    ? await _prompts.AnswerAsync(request)
                    : Forbidden;
            if (request.Path.StartsWith("/api/", StringComparison.Ordinal))
                return _api.Answer(request) ?? Forbidden;
            if (request.Method != HttpMethod.Get.Method)
                return new PhoneReply(System.Net.HttpStatusCode.MethodNotAllowed, "text/plain", [], "");
            // Static paths are percent-decoded before StaticFile confines them to the web root.
            return await StaticFile(request.Path == "/"
                ? IndexPage
                : Uri.UnescapeDataString(request.Path.TrimStart('/')));
        }

        private async Task<PhoneReply> StaticFile(string relative)
        {
            // why here: the xterm files beside the app are the PC's own copy — a second copy
            // here would drift, and the phone draws only if the page can fetch them from this
            // outer origin.
            if (Array.Exists(SharedFiles, file => file == relative))
            {
                var shared = Path.Combine(Path.GetDirectoryName(_webRoot)!, relative);
                if (!File.Exists(shared))
                    return NotFound;
                var sharedType = Types.GetValueOrDefault(Path.GetExtension(shared), "application/octet-stream");
                return new PhoneReply(System.Net.HttpStatusCode.OK, sharedType,
                    await File.ReadAllBytesAsync(shared), PageSecurity);
            }
            // The resolved full path must lie inside the web root. A path like "../x" that
            // resolves outside fails, and the trailing separator stops a sibling folder such as
            // "web2" passing a prefix of "web". The comparison ignores case.
            var path = Path.GetFullPath(Path.Combine(_webRoot, relative));
            if (!path.StartsWith(_webRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                return NotFound;
            var type = Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
            return new PhoneReply(System.Net.HttpStatusCode.OK, type, await File.ReadAllBytesAsync(path), PageSecurity);
        }

        public void Dispose()
        {
            // Cancelling _stop ends the accept loop and cancels any upload or live session running
            // on it. Stopping the listener follows, and then the certificate is released.
            _stop.Cancel();
            _listener.Stop();
            _certificate.Dispose();
        }
    }
}
