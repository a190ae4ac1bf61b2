using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Braneto.Desktop.Security;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Phone;

/// <summary>
/// The phone feature's persistent state, sealed by the Vault. Generated lazily at first use, so a
/// machine that never pairs a phone never grows a file.
/// </summary>
internal sealed class PhoneStore
{
    public PhoneStore(Vault vault)
    {
        _vault = vault;
        _gate = new System.Threading.Lock();
    }

    private Vault _vault;
    private readonly System.Threading.Lock _gate;
    private Data? _data;

    /// <summary>A pairing offer still waiting for its code: what it is worth, when it stops being,
    /// and how many wrong guesses it has already survived.</summary>
    private (string Code, DateTime ExpiresUtc, int Failures)? _offer;

    /// <summary>Raised when the device list changes, so the UI can refresh.</summary>
    public event Action? Changed;

    public bool IsLocked { get { return _vault.IsLocked; } }

    private string FilePath { get { return _vault.PathOf(FileName); } }

    /// <summary>
    /// The CA, generated the first time the phone feature is used and kept from then on.
    /// </summary>
    public X509Certificate2 Authority(string machine)
    {
        using (_gate.EnterScope())
        {
            Data d = Load();
            if (d.Authority != null) { return PhoneCertificates.FromPkcs12(Convert.FromBase64String(d.Authority)); }

            X509Certificate2 ca = PhoneCertificates.CreateAuthority(machine);
            Save(d with { Authority = Convert.ToBase64String(PhoneCertificates.ToPkcs12(ca)) });
            return ca;
        }
    }

    /// <summary>The server's TLS identity, reusing the stored one while its addresses are unchanged.</summary>
    public X509Certificate2 ServerCertificate(X509Certificate2 authority, IReadOnlyList<System.Net.IPAddress> addresses, string? host)
    {
        using (_gate.EnterScope())
        {
            Data d = Load();
            if (d.Server != null)
            {
                X509Certificate2 existing = PhoneCertificates.FromPkcs12(Convert.FromBase64String(d.Server));
                if (PhoneCertificates.Fits(existing, authority, addresses, host)) { return existing; }
                existing.Dispose();
            }

            X509Certificate2 fresh = PhoneCertificates.IssueServer(authority, addresses, host);
            Save(d with { Server = Convert.ToBase64String(PhoneCertificates.ToPkcs12(fresh)) });
            return fresh;
        }
    }

    /// <summary>
    /// The VAPID key that signs every push registered against this machine. Returns the same key
    /// forever, because a browser remembers it and refuses a changed one.
    /// </summary>
    public ECDsa Vapid()
    {
        using (_gate.EnterScope())
        {
            Data d = Load();
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

            if (d.Vapid != null) { key.ImportPkcs8PrivateKey(Convert.FromBase64String(d.Vapid), out _); }
            else { Save(d with { Vapid = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) }); }

            return key;
        }
    }

    public string OfferCode()
    {
        char[] chars = new char[CodeLength];
        for (int i = 0; i < chars.Length; i++) { chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]; }
        string code = new string(chars);

        using (_gate.EnterScope()) { _offer = (code, DateTime.UtcNow + CodeLifetime, 0); }
        return code;
    }

    /// <summary>A nil return means "no code offered, wrong code, or expired": the browser must not
    /// be able to tell which, so that guessing teaches nothing.</summary>
    public string? Pair(string code, string? userAgent, string? name = null)
    {
        string token;

        using (_gate.EnterScope())
        {
            // With no offer pending, or one that has lapsed, refuse before reading the attempt at all.
            if (_offer is not { } offered || offered.ExpiresUtc < DateTime.UtcNow || _vault.IsLocked) { return null; }

            string attempt = (code ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(attempt),
                    System.Text.Encoding.ASCII.GetBytes(offered.Code)))
            {
                _offer = offered.Failures + 1 < CodeTries ? offered with { Failures = offered.Failures + 1 } : null;
                return null;
            }
            _offer = null;

            token = WebPush.Base64Url(RandomNumberGenerator.GetBytes(TokenBytes));
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Data d = Load();

            // A name the browser chose sticks; otherwise guess from the user agent.
            // Re-pairing under a name already taken replaces that entry rather than adding a twin.
            string? given = Clean(name);
            if (given != null) { d.Devices.RemoveAll(delegate(Device e) { return string.Equals(e.Name, given, StringComparison.OrdinalIgnoreCase); }); }
            d.Devices.Add(new Device(
                Id: Convert.ToHexString(RandomNumberGenerator.GetBytes(IdBytes)).ToLowerInvariant(),
                Name: given ?? NameFrom(userAgent),
                TokenHash: Hash(token),
                Paired: now,
                LastSeen: now,
                Push: null));
            Save(d);
        }

        Changed?.Invoke();
        return token;
    }

    public string? DeviceFor(string? token)
    {
        if (string.IsNullOrEmpty(token)) { return null; }
        string hash = Hash(token);

        using (_gate.EnterScope())
        {
            if (_vault.IsLocked) { return null; }
            Data d = Load();

            int i = d.Devices.FindIndex(delegate(Device e)
            {
                return CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(e.TokenHash), System.Text.Encoding.ASCII.GetBytes(hash));
            });
            if (i < 0) { return null; }

            // Seen rarely, not per request: a busy screen would otherwise rewrite the file constantly.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - d.Devices[i].LastSeen >= SeenEvery.TotalMilliseconds)
            {
                d.Devices[i] = d.Devices[i] with { LastSeen = now };
                Save(d);
            }
            return d.Devices[i].Id;
        }
    }

    public void SetPush(string id, PushTarget? target)
    {
        using (_gate.EnterScope())
        {
            Data d = Load();
            int i = d.Devices.FindIndex(delegate(Device e) { return e.Id == id; });
            if (i < 0) { return; }
            d.Devices[i] = d.Devices[i] with { Push = target };
            Save(d);
        }
        Changed?.Invoke();
    }

    /// <summary>Every device that can still be woken, for the hub fanning out one event to them all.</summary>
    public IReadOnlyList<(string Id, PushTarget Push)> PushTargets(string? only = null)
    {
        using (_gate.EnterScope())
        {
            if (_vault.IsLocked) { return new List<(string, PushTarget)>(); }
            return Load().Devices
                .Where(delegate(Device d) { return d.Push is not null && (only is null || d.Id == only); })
                .Select(delegate(Device d) { return (d.Id, d.Push!); })
                .ToList();
        }
    }

    public IReadOnlyList<PhoneDevice> List()
    {
        using (_gate.EnterScope())
        {
            if (_vault.IsLocked) { return new List<PhoneDevice>(); }
            return Load().Devices
                .Select(delegate(Device d) { return new PhoneDevice(d.Id, d.Name, d.Paired, d.LastSeen, d.Push is not null); })
                .ToList();
        }
    }

    /// <summary>
    /// Its own action, not a mode of <see cref="Reset"/>: forgetting one phone revokes a token and
    /// touches nothing else, so naming them differently keeps a call site from meaning the wrong thing.
    /// </summary>
    public void Remove(string id)
    {
        using (_gate.EnterScope())
        {
            Data d = Load();
            d.Devices.RemoveAll(delegate(Device e) { return e.Id == id; });
            Save(d);
        }
        Changed?.Invoke();
    }

    /// <summary>Drops the cached state and any offered code, so the next read comes from the vault again.</summary>
    public void Reset()
    {
        using (_gate.EnterScope())
        {
            _data = null;
            _offer = null;
        }
    }

    /// <summary>Longest device name kept; control characters are dropped before trimming.</summary>
    private const int MaxName = 40;

    private static string? Clean(string? name)
    {
        string kept = new string((name ?? "").Where(delegate(char c) { return !char.IsControl(c); }).ToArray()).Trim();
        return kept.Length == 0 ? null : kept.Substring(0, Math.Min(kept.Length, MaxName)).TrimEnd();
    }

    /// <summary>
    /// Guesses a name from the user agent when the browser gave none.
    /// </summary>
    public static string NameFrom(string? userAgent)
    {
        if (userAgent is null) { return "Phone"; }
        if (userAgent.Contains(IPhone)) { return IPhone; }
        if (userAgent.Contains(IPad)) { return IPad; }
        if (userAgent.Contains("Android")) { return "Android phone"; }
        return "Browser";
    }

    private static string Hash(string token)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
    }

    private Data Load()
    {
        if (_data is not null) { return _data; }

        using (JsonDocument? doc = _vault.ReadJson(FilePath))
        {
            try { _data = (doc is null ? null : JsonSerializer.Deserialize<Data>(doc)) ?? new Data(null, null, new List<Device>(), null); }
            catch (JsonException) { _data = new Data(null, null, new List<Device>(), null); }

            // A file written before this key existed has no list: every caller appends to it, so the
            // first pairing attempt would otherwise be handed null. Repair at the boundary, once.
            if (_data.Devices is null) { _data = _data with { Devices = new List<Device>() }; }
            return _data;
        }
    }

    private void Save(Data data)
    {
        _data = data;
        _vault.WriteSealed(FilePath, JsonSerializer.Serialize(data));
    }

    private const string FileName = "phone.json";

    /// <summary>How long an offered code stays redeemable. Short: it is meant to be read across a room, once.</summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Tried before the code is discarded, so a person typing carefully is not thrown away by one typo
    /// while a random search still gets only a handful of guesses.
    /// </summary>
    private const int CodeTries = 10;

    /// <summary>
    /// Zero, O, one, I and L left out: an 8-character code read aloud or copied by hand must not turn a
    /// dictation slip into a confusable that still looks right.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int CodeLength = 8;

    /// <summary>The cookie's worth: 256 bits of randomness, shown to the browser exactly once.</summary>
    private const int TokenBytes = 32;
    private const int IdBytes = 8;
    private const string IPhone = "iPhone";
    private const string IPad = "iPad";

    /// <summary>Recorded at most this often, so a burst of screens does not become a burst of disk writes.</summary>
    private static readonly TimeSpan SeenEvery = TimeSpan.FromMinutes(1);

    private sealed record Data(string? Authority, string? Vapid, List<Device> Devices, string? Server = null);

    private sealed record Device(string Id, string Name, string TokenHash, long Paired, long LastSeen, PushTarget? Push);
}

/// <summary>Where to send a wake-up, and the two keys that let the browser decrypt it.</summary>
internal sealed record PushTarget(string Endpoint, string P256dh, string Auth);
