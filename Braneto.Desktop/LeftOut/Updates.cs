using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>The release manifest published next to the downloads.</summary>
internal sealed record UpdateManifest(
    string? Version, string? Date, string? Notes,
    string? WindowsOnline, string? WindowsFull, string? LinuxDeb)
{
    /// <summary>
    /// The digests are set by name, outside the positional constructor. Each is null when the
    /// manifest has none, and Package refuses a package without one.
    /// </summary>
    public string? WindowsOnlineSha256 { get; init; }
    public string? WindowsFullSha256 { get; init; }
    public string? LinuxDebSha256 { get; init; }
}

/// <summary>
/// One downloadable build — where it lives and the digest the manifest
/// promised it has.
/// </summary>
internal sealed record UpdatePackage(Uri Url, string? Sha256)
{
    /// <summary>The file name the URL points at.</summary>
    public string FileName => Path.GetFileName(Url.AbsolutePath);
}

/// <summary>
/// Checks the release manifest, decides whether it advertises something
/// newer, and reads which package applies here. Kept on its own so the
/// settings window only renders.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>The public half of the key the manifest is signed with.</summary>
    public const string PublicKey = "NYuUvEzE+7Du7FfAg79t1plCM5UEvECXehb+7+j01C0=";

    private static string ManifestKey => PublicKey;

    /// <summary>
    /// Where clients look, unless BRANETO_UPDATE_URL names another place.
    /// A missing or malformed manifest reads as "up to date", never as an
    /// error.
    /// </summary>
    public static Uri ManifestUri => new(
        Environment.GetEnvironmentVariable("BRANETO_UPDATE_URL") is { Length: > 0 } url
            ? url
            : "https://updates.example/downloads/latest.json");

    /// <summary>
    /// One shared client serves every check. The 20-second timeout applies to each request on its
    /// own, so a check that fetches both files can take up to 40 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Reads a manifest body, refusing one whose signature doesn't match.
    /// Kept off the network path so it can be tested with a canned body
    /// and an in-memory key.
    /// </summary>
    public static UpdateManifest? Read(byte[] json, string signature,
        string publicKey = PublicKey)
    {
        byte[] raw;
        byte[] key;
        try
        {
            // Bad base64 in either the signature or the key reads as no manifest instead of
            // throwing. Trim allows surrounding whitespace, such as a trailing newline, in the
            // signature file.
            raw = Convert.FromBase64String(signature.Trim());
            key = Convert.FromBase64String(publicKey);
        }
        catch (FormatException)
        {
            return null;
        }

        // The signature is checked over the exact bytes received, before any parsing, so nothing
        // in an unsigned body is read. A mismatch returns null, the same as no manifest.
        if (!Ed25519.Verify(key, json, raw))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var version = Text(root, Fields.Version);
            // A manifest without a parseable version is refused as a whole, since IsNewer couldn't
            // compare it.
            if (version is null || !Version.TryParse(version, out _))
            {
                return null;
            }

            // A missing section becomes a default element whose kind is Undefined, so Text gives
            // null for each of its fields instead of throwing.
            var windows = root.TryGetProperty(Fields.Windows, out var w)
                ? w : default;
            var linux = root.TryGetProperty(Fields.Linux, out var l)
                ? l : default;
            return new UpdateManifest(
                version, Text(root, Fields.Date), Text(root, Fields.Notes),
                Text(windows, Fields.Online),
                Text(windows, Fields.Full),
                Text(linux, Fields.Deb))
            {
                WindowsOnlineSha256 = Text(windows, Fields.Sha256),
                WindowsFullSha256 = Text(windows, Fields.FullSha256),
                LinuxDebSha256 = Text(linux, Fields.Sha256),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The package this build takes: the online-first installer for
    /// Windows when present, the full payload otherwise; the .deb for
    /// Linux. Null when the manifest doesn't name a usable one.
    /// </summary>
    public static UpdatePackage? Package(UpdateManifest manifest, bool linux)
    {
        string? url;
        string? sha256;
        if (!linux)
        {
            if (manifest.WindowsOnline is not null)
            {
                url = manifest.WindowsOnline;
                sha256 = manifest.WindowsOnlineSha256;
            }
            else
            {
                url = manifest.WindowsFull;
                sha256 = manifest.WindowsFullSha256;
            }
        }
        else
        {
            url = manifest.LinuxDeb;
            sha256 = manifest.LinuxDebSha256;
        }

        // A package needs an absolute HTTPS URL and a 64-character hex digest; any gap yields
        // null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !IsAllowed(uri) || sha256 is null || !IsSha256(sha256))
        {
            return null;  // no safe package — nothing to offer
        }

        // Lowercased so callers get one canonical form, since IsSha256 accepts either case.
        return new UpdatePackage(uri, sha256.ToLowerInvariant());
    }

    /// <summary>
    /// Only HTTPS URLs are downloaded from.
    /// </summary>
    public static bool IsAllowed(Uri url) =>
        url.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// 64 hex characters are the 32 bytes of a SHA-256 digest; Uri.IsHexDigit accepts upper and
    /// lower case.
    /// </summary>
    public static bool IsSha256(string text) =>
        text.Length == Sha256HexLength && text.All(Uri.IsHexDigit);

    private const int Sha256HexLength = 64;

    /// <summary>
    /// The manifest's wire shape, named once for the parser that reads
    /// it.
    /// </summary>
    private static class Fields
    {
        public const string Version = "version";
        public const string Date = "date";
        public const string Notes = "notes";
        public const string Windows = "windows";
        public const string Linux = "linux";
        public const string Online = "online";
        public const string Full = "full";
        public const string Deb = "deb";
        public const string Sha256 = "sha256";
        public const string FullSha256 = "fullSha256";
    }

    /// <summary>
    /// Strictly newer on major.minor.build. A string that doesn't parse is
    /// never newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var v)
        && Version.TryParse(current, out var c)
        && Normal(v) > Normal(c);

    /// <summary>
    /// The published manifest, or null on any failure — the caller has to
    /// treat a service that is down or answering 404 for a file that
    /// doesn't exist the same as no manifest yet.
    /// </summary>
    public static async Task<UpdateManifest?> FetchAsync(
        CancellationToken cancel = default)
    {
        try
        {
            var uri = ManifestUri;
            var json = await Http.GetByteArrayAsync(uri, cancel)
                .ConfigureAwait(false);
            // The signature lives beside the manifest at the same URI plus ".sig", e.g.
            // latest.json.sig.
            var signature = await Http.GetStringAsync(new Uri(uri.ToString() + ".sig"), cancel)
                .ConfigureAwait(false);
            return Read(json, signature, ManifestKey);
        }
        catch (Exception error) when (error is HttpRequestException
            or TaskCanceledException or UriFormatException)
        {
            // TaskCanceledException covers both the caller's cancellation and the client's
            // timeout.
            return null;  // nothing to say
        }
    }

    private static Version Normal(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    /// <summary>
    /// A string field of the element, or null when the element isn't an
    /// object or has no such string: windows and linux are both optional
    /// in the manifest.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

/// <summary>A package that didn't arrive intact.</summary>
internal sealed class UpdateDownloadException(string message, Exception? inner = null)
    : IOException(message, inner);
