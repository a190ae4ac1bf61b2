using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Desktop;

/// Logging into another Braneto from this one: reaching it, pairing, and the socket under every window pointed at it.
///
/// Both halves run Braneto: the authority travels whole, every connection validates the chain against it, and the fingerprint is
///kept as a SHA-256 digest of the certificate.
static class PcConnection
{
    public const int DefaultPort = 8765;
    public const string ComputerMark = " (Braneto)";

    private const string AuthorityPath = "/braneto.cer";
    private const string PairPath = "/api/pair";
    private const string LivePath = "/api/live";
    private const string TokenCookie = "braneto";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private const int KeepAliveSeconds = 20;
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(KeepAliveSeconds);
    private const int ReceiveBuffer = 16 * 1024;

    /// A pasted address may carry a URL's clothes; only its host and port matter.
    public static string AddressOf(string text)
    {
        var typed = text.Trim();
        if (typed.Length == 0) return null;
        var url = typed.Contains("://", StringComparison.Ordinal) ? typed : "https://" + typed;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
        return $"{uri.Host}:{(uri.IsDefaultPort ? DefaultPort : uri.Port)}";
    }

    /// The whole decision, all alone so it can be looked at: why every certificate but theirs is refused.
    public static bool Trusted(X509Certificate certificate, X509Certificate2 authority, SslPolicyErrors errors)
    {
        if (certificate == null) return false;
        // Chain building checks no host names, so a name mismatch has to be refused here even when
        // the chain would build.
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return false;
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)) return false;
        using var chain = new X509Chain();
        // CustomRootTrust makes the fetched authority the only root, so a certificate issued under
        // the machine's own trusted roots still fails.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;  // It's on our own network; a CRL behind it is a hang.
        // X509Chain.Build takes an X509Certificate2; the wrapper is disposed with the chain.
        using var presented = new X509Certificate2(certificate);

        return chain.Build(presented);
    }

    public static string FingerprintOf(byte[] der) => Convert.ToHexString(SHA256.HashData(der));

    /// Reaches the host, pairs, and keeps what comes back.
    public static async Task<RemotePc> PairAsync(string address, string code, string myName, string myAuthority, CancellationToken cancel)
    {
        using var loading = new HttpClient { Timeout = Timeout };
        byte[] der;
        try
        {
            // The authority has to come first, over plain HTTP, because every HTTPS request below
            // validates the host's chain against it; a timeout surfaces as TaskCanceledException
            // and gets the same message.
            der = await loading.GetByteArrayAsync(new Uri($"http://{address}{AuthorityPath}"), cancel).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException($"Couldn’t reach Braneto at {address}. Is Remote access on there (Settings › Remote)?", error);
        }
        using var authority = X509CertificateLoader.LoadCertificate(der);
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) => Trusted(cert, authority, errors),
            UseCookies = false,  // The cookie is echoed back on the socket where the host checks it, so it can't be made automatic.
        };
        using var client = new HttpClient(handler) { Timeout = Timeout };
        var body = new JsonObject { [PairFields.Code] = code, [PairFields.Name] = myName, [PairFields.Computer] = myAuthority }.ToJsonString();
        using var response = await client.PostAsync(new Uri($"https://{address}{PairPath}"), new StringContent(body, Encoding.UTF8, "application/json"), cancel).ConfigureAwait(false);
        var answer = await AnswerOf(response, cancel).ConfigureAwait(false);
        // A 409 carrying an error text is the host's own refusal and is shown as is; without one
        // it falls through to the code check below.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var refusal = answer?[PairFields.Error].AsText();
            if (refusal != null) throw new InvalidOperationException(refusal);
        }
        // The first Set-Cookie carrying a usable token wins; no token at all counts as a refused
        // code.
        var token = response.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies.Select(TokenFrom).FirstOrDefault(t => t != null) : null;
        if (response.StatusCode == HttpStatusCode.Forbidden || token == null)
            throw new InvalidOperationException("That code didn’t work: it’s wrong or old. Show a new one there, in Settings › Remote › Pair a computer.");
        var name = answer?[PairFields.Name].AsText();

        // The id is new on every pairing; the authority is kept as base64 DER so later clients and
        // sockets rebuild the same check.
        return new RemotePc(Guid.NewGuid().ToString("N"), name is { Length: > 0 } ? name : await NameOf(address).ConfigureAwait(false), address, token, Convert.ToBase64String(der));
    }

    /// The answer a pairing post looks like, or null when it isn't JSON.
    private static async Task<JsonObject> AnswerOf(HttpResponseMessage response, CancellationToken cancel)
    {
        try { return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// A token out of `braneto=<t>; Path=/; Secure; HttpOnly`, the only cookie the host sets.
    private static string TokenFrom(string cookie)
    {
        var first = cookie.Split(';')[0].Trim();

        // "braneto=" with nothing after it gives null, so an empty token is never kept.
        return first.StartsWith($"{TokenCookie}=", StringComparison.Ordinal) && first.Length > TokenCookie.Length + 1 ? first[(TokenCookie.Length + 1)..] : null;
    }

    /// Only for a host that predates naming itself in the answer. Best effort: a bare address is a fine name, and not worth a failed pairing over.
    private static async Task<string> NameOf(string address)
    {
        // Cutting at the last colon drops the port and leaves a bracketed IPv6 host's own colons
        // alone.
        var host = address[..address.LastIndexOf(':')];
        try
        {
            var reverse = IPAddress.TryParse(host, out _) ? await Dns.GetHostEntryAsync(host).ConfigureAwait(false) : null;
            // Only the first label of the reverse name is kept: "desk.lan" becomes "desk".
            var first = reverse?.HostName.Split('.')[0];
            return string.IsNullOrEmpty(first) || first == host ? host : first;
        }
        catch (SocketException) { return host; }
    }

    /// An HTTP client for the host, under the same certificate check pairing used.
    public static HttpClient ClientFor(RemotePc pc, TimeSpan timeout)
    {
        // Not disposed here: the handler's callback checks against it for as long as the client
        // lives.
        var authority = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(pc.Authority));
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) => Trusted(cert, authority, errors),
            UseCookies = false,
        };

        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = timeout,
            BaseAddress = new Uri($"https://{pc.Address}"),
            DefaultRequestHeaders = { { "Cookie", $"{TokenCookie}={pc.Token}" } },
        };
    }

    /// One whole message in: null once the host closes, an empty object for anything that isn't one.
    public static async Task<JsonObject> ReceiveAsync(WebSocket socket, CancellationToken cancel)
    {
        var buffer = new byte[ReceiveBuffer];
        using var message = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);
        // A close gives null and anything else unparsable gives an empty object, so callers can
        // tell an ended socket from junk.
        try { return JsonNode.Parse(message.ToArray()) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    /// One message out, serialised with everything else writing the socket.
    public static async Task SendAsync(WebSocket socket, SemaphoreSlim gate, JsonObject message, CancellationToken cancel)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        // A WebSocket allows one send in flight at a time, so every writer of this socket must
        // share the same gate.
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancel).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    // The pairing post's fields, named once.
    private static class PairFields
    {
        public const string Code = "code";
        public const string Name = "name";
        public const string Computer = "computer";
        public const string Error = "error";
    }

    public static async Task<ClientWebSocket> ConnectAsync(RemotePc pc, CancellationToken cancel)
    {
        // The certificate is checked only during the handshake, so it is disposed once the connect
        // returns or fails.
        var authority = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(pc.Authority));
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Cookie", $"{TokenCookie}={pc.Token}");
        socket.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => Trusted(cert, authority, errors);
        socket.Options.KeepAliveInterval = KeepAlive;
        // The linked source bounds only the connect; the caller's token still cancels it too.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);
        try
        {
            await socket.ConnectAsync(new Uri($"wss://{pc.Address}{LivePath}"), timeout.Token).ConfigureAwait(false);

            return socket;
        }
        catch
        {
            // A failed connect must not hand back, or leak, a half-open socket.
            socket.Dispose();
            throw;
        }
        finally { authority.Dispose(); }
    }
}
