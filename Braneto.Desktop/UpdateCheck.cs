using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>What the signed update manifest offers.</summary>
internal sealed record UpdateManifest(
        string Version, string? Date, string? Notes, string? WindowsOnline, string? WindowsFull, string? LinuxDeb) {
    public string? WindowsOnlineSha256 { get; init; }

    public string? WindowsFullSha256 { get; init; }

    public string? LinuxDebSha256 { get; init; }
}

/// <summary>One package to download, with the hash it must have.</summary>
internal sealed record UpdatePackage(Uri Url, string Sha256) {
    public string FileName => Path.GetFileName(Url.AbsolutePath);
}

/// <summary>
/// Fetches the signed update manifest, checks its signature and picks the package this machine's OS installs.
/// </summary>
internal static class UpdateCheck {
    /// <summary>
    /// Base64 of the key that manifest signatures are verified against.
    /// </summary>
    public const string PublicKey = "NYuUvEzE+7Du7FfAg79t1plCM5UEvECXehb+7+j01C0=";

    private const int Sha256HexLength = 64;

    private static string ManifestKey => PublicKey;

    /// <summary>Overridable, so a check can be pointed at a build that hasn't been uploaded yet.</summary>
    public static Uri ManifestUri {
        get {
            string? url = Environment.GetEnvironmentVariable("BRANETO_UPDATE_URL");
            // An empty variable counts as unset.
            return new Uri(url is { Length: > 0 } ? url : "https://updates.example/downloads/latest.json");
        }
    }

    /// <summary>The manifest, if its signature checks out against the key; null otherwise.</summary>
    public static UpdateManifest? Read(byte[] json, string signature, string publicKey = PublicKey) {
        byte[] sig, key;
        try {
            // A malformed signature or key gives no manifest rather than an exception.
            sig = Convert.FromBase64String(signature.Trim());
            key = Convert.FromBase64String(publicKey);
        } catch (FormatException) {
            return null;
        }

        // The signature covers the exact bytes fetched, so it is checked before any parsing.
        if (!Ed25519.Verify(key, json, sig)) return null;
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            string? version = Text(root, Fields.Version);
            // A version that System.Version can't parse rejects the whole manifest.
            if (version is null || !Version.TryParse(version, out _)) return null;
            // A missing section becomes an undefined element, which Text reads as null for every
            // field in it.
            JsonElement windows = root.TryGetProperty(Fields.Windows, out JsonElement w) ? w : default;
            JsonElement linux = root.TryGetProperty(Fields.Linux, out JsonElement l) ? l : default;
            return new UpdateManifest(version, Text(root, Fields.Date), Text(root, Fields.Notes),
                    Text(windows, Fields.Online), Text(windows, Fields.Full), Text(linux, Fields.Deb)) {
                WindowsOnlineSha256 = Text(windows, Fields.Sha256),
                WindowsFullSha256 = Text(windows, Fields.FullSha256),
                LinuxDebSha256 = Text(linux, Fields.Sha256),
            };
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>Which package this machine's OS runs; absent when the manifest doesn't name one.</summary>
    public static UpdatePackage? Package(UpdateManifest manifest, bool linux) {
        string? url, sha;
        if (!linux) {
            url = manifest.WindowsOnline ?? manifest.WindowsFull;
            // The hash goes with the URL that was picked: the online package when present,
            // otherwise the full one.
            sha = manifest.WindowsOnline is null ? manifest.WindowsFullSha256 : manifest.WindowsOnlineSha256;
        } else {
            url = manifest.LinuxDeb;
            sha = manifest.LinuxDebSha256;
        }

        // Every test must pass, otherwise there is no package. The hash is lowercased.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && IsAllowed(uri) && sha is not null && IsSha256(sha)
                ? new UpdatePackage(uri, sha.ToLowerInvariant())
                : null;
    }

    /// <summary>The only full download link we ever act on must stay on HTTPS.</summary>
    public static bool IsAllowed(Uri url) => url.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// 64 hex characters are the 32 bytes of a SHA-256 digest, in either case.
    /// </summary>
    public static bool IsSha256(string text) => text.Length == Sha256HexLength && text.All(Uri.IsHexDigit);

    public static bool IsNewer(string candidate, string current) =>
            Version.TryParse(candidate, out Version? offered)
            && Version.TryParse(current, out Version? running)
            && Normal(offered) > Normal(running);

    /// <summary>
    /// A cancelled or failed fetch falls into the catch below, and nothing happens.
    /// </summary>
    public static async Task<UpdateManifest?> FetchAsync(CancellationToken cancel = default) {
        try {
            Uri uri = ManifestUri;
            byte[] json = await Http.GetByteArrayAsync(uri, cancel).ConfigureAwait(false);
            // The signature is fetched from the manifest's full URI with .sig appended.
            string signature = await Http.GetStringAsync(new Uri(uri + ".sig"), cancel).ConfigureAwait(false);
            return Read(json, signature, ManifestKey);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException) {
            return null; // offline, or no manifest published yet — not worth a dialog
        }
    }

    /// <summary>A user's build may carry a four-part version; the manifest's is three parts.</summary>
    private static Version Normal(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    private static string? Text(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;

    private static class Fields {
        public const string Version = "version", Date = "date", Notes = "notes", Windows = "windows";
        public const string Linux = "linux", Online = "online", Full = "full", Deb = "deb", Sha256 = "sha256";
        public const string FullSha256 = "fullSha256";
    }

    /// <summary>
    /// One client shared by every check. A timeout surfaces as TaskCanceledException, which
    /// FetchAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
