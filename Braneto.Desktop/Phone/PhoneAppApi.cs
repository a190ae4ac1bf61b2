using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Phone;

/// <summary>The phone’s own endpoints, apart from the pages — split from <see cref="PhoneServer"/> so
/// each stays small. Status, pairing, forgetting, and push sign-up all decide here.</summary>
internal sealed class PhoneAppApi(PhoneStore store, string pushKey, Func<string, Task> testAlert, string build = "", Func<string, string?>? attachedTo = null)
{
    /// <summary>The endpoints’ paths.</summary>
    private static class Api
    {
        public const string Me = "/api/me";
        public const string Pair = "/api/pair";
        public const string Forget = "/api/forget";
        public const string Push = "/api/push";
        public const string PushOff = "/api/push/off";
        public const string PushTest = "/api/push/test";
    }

    /// <summary>JSON field names — the phone page reads these too.</summary>
    private static class Fields
    {
        public const string Paired = "paired";
        public const string Build = "build";
        public const string Locked = "locked";
        public const string PushKey = "pushKey";
        public const string Alerts = "alerts";
        public const string InSeconds = "inSeconds";
        public const string Code = "code";
        public const string Name = "name";
        public const string Computer = "computer";
        public const string Error = "error";
        public const string Endpoint = "endpoint";
        public const string Keys = "keys";
        public const string P256dh = "p256dh";
        public const string Auth = "auth";
    }

    private const string TokenCookie = "braneto";
    const int TokenDays = 400;                                  // Chrome caps cookies at 400 days
    const int SecondsPerDay = 86400;
    public const string CookieHeader = "Cookie";
    static readonly TimeSpan TestDelay = TimeSpan.FromSeconds(8);

    /// <summary>Where phones deliver their pushes — the browser push services Braneto supports.
    /// Checked when a phone sends its subscription: the app only ever talks to these hosts.</summary>
    static readonly string[] PushHosts =
        [".push.apple.com", "fcm.googleapis.com", ".notify.windows.com", ".push.services.mozilla.com"];

    /// <summary>True when <paramref name="endpoint"/> is one of the real push services — anything else
    /// is refused at sign-up, so a stored subscription can never turn into a request to anywhere else.</summary>
    public static bool IsPushService(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        PushHosts.Any(h => h.StartsWith('.') ? uri.Host.EndsWith(h, StringComparison.OrdinalIgnoreCase)
                                             : uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>The phone’s stable id from its token cookie, or null when it has none.</summary>
    public string? DeviceOf(PhoneRequest request) =>
        store.DeviceFor(TokenFrom(request.Headers.GetValueOrDefault(CookieHeader)));

    /// <summary>The answer to <paramref name="request"/>’s endpoint, or null when it takes the
    /// pages instead. Public endpoints need no token; the rest need a paired phone’s.</summary>
    public PhoneReply? Answer(PhoneRequest request)
    {
        if (request.Method != HttpMethod.Post.Method && request.Path != Api.Me) return null;
        var device = DeviceOf(request);

        if (request.Path == Api.Me)
        {
            var body = device is null
                ? new JsonObject { [Fields.Paired] = false, [Fields.Locked] = store.IsLocked, [Fields.Build] = build }   // pairing is off during lockdown
                : new JsonObject { [Fields.Paired] = true, [Fields.PushKey] = pushKey, [Fields.Alerts] = store.PushTargets(device).Count > 0, [Fields.Build] = build };
            return Json(body);
        }

        if (request.Path == Api.Pair) return PairReply(request);
        if (device is null) return null;

        switch (request.Path)
        {
            case Api.Push:
                if (PushFrom(request.Body) is not { } sub) return new PhoneReply(HttpStatusCode.BadRequest, "text/plain", Array.Empty<byte>());
                store.SetPush(device, sub);
                return Json(new JsonObject { [Fields.Alerts] = true });
            case Api.PushOff:
                store.SetPush(device, null);
                return Json(new JsonObject { [Fields.Alerts] = false });
            case Api.Forget:
                store.Remove(device);
                return Json(new JsonObject { [Fields.Paired] = false }, $"Set-Cookie: {TokenCookie}=; Max-Age=0; Path=/; Secure; HttpOnly; SameSite=Strict\r\n");
            case Api.PushTest:
                // Leave the app first so the phone has something else on screen to alert about.
                _ = Task.Delay(TestDelay).ContinueWith(_ => testAlert(device), TaskScheduler.Default);
                return Json(new JsonObject { [Fields.InSeconds] = (int)TestDelay.TotalSeconds });
        }
        return new PhoneReply(HttpStatusCode.NotFound, "text/plain", Array.Empty<byte>());
    }

    PhoneReply? PairReply(PhoneRequest request)
    {
        var code = Field(request.Body, Fields.Code);
        var name = Field(request.Body, Fields.Name);
        var userAgent = request.Headers.GetValueOrDefault("User-Agent");

        // A Braneto computer can show this one’s workspaces, but it can never attach to one itself.
        if (Field(request.Body, Fields.Computer) is { } computer && attachedTo?.Invoke(computer) is { } holder)
        {
            return new PhoneReply(HttpStatusCode.Conflict, MediaTypes.Utf8("application/json"), Encoding.UTF8.GetBytes(
                (new JsonObject { [Fields.Error] = $"{holder} already shows this computer’s workspaces, and computers attach one way only. " +
                                                   $"To attach the other way, forget this computer on {holder} first (Remote › Braneto computers)." }).ToJsonString()));
        }

        var token = store.Pair(code, userAgent, name);
        return token is null ? null : Json(new JsonObject { [Fields.Paired] = true, [Fields.Name] = Environment.MachineName },
            $"Set-Cookie: {TokenCookie}={token}; Max-Age={TokenDays * SecondsPerDay}; Path=/; Secure; HttpOnly; SameSite=Strict\r\n");
    }

    static PhoneReply Json(JsonObject body, string extra = "") => new(HttpStatusCode.OK, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()), extra);

    static string? TokenFrom(string? cookies) =>
        cookies?.Split(';').Select(c => c.Trim()).FirstOrDefault(c => c.StartsWith(TokenCookie + "=", StringComparison.Ordinal))?[(TokenCookie.Length + 1)..];

    static string? Field(byte[] body, string name)
    {
        try { return JsonNode.Parse(body) is JsonObject o ? JsonRead.AsText(o[name]) : null; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>The subscription a phone sends: its endpoint and p256dh/auth keys as one JSON object.</summary>
    static PushTarget? PushFrom(byte[] body)
    {
        try
        {
            var root = JsonNode.Parse(body) as JsonObject;
            var endpoint = JsonRead.AsText(root?["endpoint"]);
            if (root?["keys"] is not JsonObject keys) return null;
            var p256dh = JsonRead.AsText(keys["p256dh"]);
            var auth = JsonRead.AsText(keys["auth"]);
            return IsPushService(endpoint) && !string.IsNullOrEmpty(p256dh) && !string.IsNullOrEmpty(auth)
                ? new PushTarget(endpoint!, p256dh!, auth!)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
