using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>
/// The key that seals the user's local data — workspaces and command history.
///
/// It is kept in <c>keys.json</c>, wrapped with DPAPI on Windows and with the
/// local key elsewhere, and also sealed under a recovery code the user can
/// write down and use to restore the key on another machine.
/// </summary>
internal sealed class Vault
{
    private const string WorkspacesFile = "workspaces.tmw";
    private const string HistoryFolder = "history";
    private const string Extension = ".tmh";
    private const string KeysFileName = "keys.json";

    // Domain-separates Braneto's key from anything else the same DPAPI
    // scope encrypts — this entropy is not a secret.
    private static readonly byte[] Entropy = "Braneto data key v1"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// <see cref="DpapiKey"/> lets the app open the vault unprompted, and
    /// <see cref="DpapiCode"/> keeps the recovery code so it can be shown again.
    /// <see cref="RecoveryKey"/> is the key sealed under a key derived from the
    /// code with PBKDF2 over <see cref="Salt"/> and <see cref="Iterations"/>;
    /// opening it verifies the seal, so a wrong code cannot yield a wrong key.
    /// </summary>
    private sealed record KeysFile(
        int Version, string DpapiKey, string DpapiCode, string Salt, int Iterations, string RecoveryKey);

    // Codes are drawn from this: letters and digits without O/0 and I/1,
    // which are easily misread.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int CodeLength = 24;
    private const int CodeGroup = 4;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 210_000;

    private readonly string _dir;

    private Vault(string dir) => _dir = dir;

    /// <summary>The key, or <c>null</c> while the vault is locked — see <see cref="IsLocked"/>.</summary>
    public byte[]? Key { get; private set; }

    /// <summary>True when the key could not be unwrapped.</summary>
    public bool IsLocked => Key is null;

    /// <summary>True when <see cref="Open"/> just made this installation's vault, so its code is a new one.</summary>
    public bool IsNew { get; private set; }

    /// <summary>Records that the new code has been shown to the user.</summary>
    public void ConfirmCodeSaved() => IsNew = false;

    public string WorkspacesPath => Path.Combine(_dir, WorkspacesFile);

    public string HistoryDirectory => Path.Combine(_dir, HistoryFolder);

    private string KeysPath => Path.Combine(_dir, KeysFileName);

    /// <summary>A well-known file by name, however the vault finally stores it.</summary>
    public string PathOf(string fileName) => Path.Combine(_dir, fileName);

    /// <summary>
    /// Reads and unseals a JSON file, or returns <c>null</c> when it is missing,
    /// unreadable or the vault is locked.
    /// </summary>
    public JsonDocument? ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path) || Key is not { } key)
                return null;
            return JsonDocument.Parse(Sealed.OpenText(key, File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (
            ex is IOException or JsonException or UnauthorizedAccessException or CryptographicException)
        {
            return null; // fall back to the caller's default rather than crash
        }
    }

    public void WriteSealed(string path, string text)
    {
        if (Key is { } key)
        {
            AppPaths.WriteAtomically(path, Sealed.Seal(key, text));
        }
    }

    /// <summary>
    /// The vaults this one set aside, in name order, for the settings screen to list.
    ///
    /// From disk rather than memory, so a locked archive is countable though not readable.
    /// </summary>
    public IReadOnlyList<string> Archives => Directory.Exists(_dir)
        ? [.. Directory.GetDirectories(_dir, "locked-*").Order()]
        : [];

    /// <summary>Opens the vault, creating one on first run.</summary>
    public static Vault Open(string dir)
    {
        var vault = new Vault(dir);
        if (File.Exists(vault.KeysPath))
        {
            var keys = vault.ReadKeys();
            vault.Key = keys is null ? null : Unprotect(keys.DpapiKey);
        }
        else
        {
            vault.Create();
        }

        if (!vault.IsLocked)
            vault.EncryptPlainFiles();

        return vault;
    }

    /// <summary>The recovery code, formatted in groups, or <c>null</c> when it cannot be unwrapped.</summary>
    public string? RecoveryCode()
    {
        if (ReadKeys() is not { } keys || Unprotect(keys.DpapiCode) is not byte[] answer)
            return null;
        return Format(Encoding.UTF8.GetString(answer));
    }

    /// <summary>Puts <paramref name="code"/>'s key in place of the app's own.</summary>
    public bool TryRecover(string code)
    {
        if (ReadKeys() is not { } keys || KeyFromCode(keys, code) is not byte[] key)
            return false;

        Key = key;
        WriteKeys(keys with { DpapiKey = Protect(key), DpapiCode = Protect(Encoding.UTF8.GetBytes(Normalize(code))) });
        EncryptPlainFiles();
        return true;
    }

    /// <summary>Replaces the user's code, invalidating whatever they had written down.</summary>
    public string RegenerateRecoveryCode()
    {
        var key = Key ?? throw new InvalidOperationException("The vault is locked.");
        var code = NewCode();
        WriteKeys(KeysFor(key, code));
        return Format(code);
    }

    /// <summary>
    /// Sets the current keys, workspaces and history aside in a <c>locked-*</c>
    /// directory, where <see cref="Archives"/> sees them, and creates a fresh
    /// vault in their place.
    /// </summary>
    public void StartFresh()
    {
        var archive = Path.Combine(_dir, $"locked-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(Path.Combine(archive, HistoryFolder));

        File.Move(KeysPath, Path.Combine(archive, KeysFileName));
        if (File.Exists(WorkspacesPath))
            File.Move(WorkspacesPath, Path.Combine(archive, WorkspacesFile));
        if (Directory.Exists(HistoryDirectory))
            foreach (var file in Directory.EnumerateFiles(HistoryDirectory, $"*{Extension}"))
                File.Move(file, Path.Combine(archive, HistoryFolder, Path.GetFileName(file)));

        Create();
    }

    /// <summary>
    /// Reopens history archives set aside by <see cref="StartFresh"/>, decrypting
    /// each with its own vault's key and re-sealing under the current one.
    ///
    /// The archive's key comes from its own recovery code. Files already present
    /// are kept. Returns the number of files restored, or -1 when no archive
    /// matched the code.
    /// </summary>
    public int RestoreArchives(string code)
    {
        var key = Key ?? throw new InvalidOperationException("The vault is locked.");

        var restored = -1;
        foreach (var archive in Archives)
        {
            if (ReadKeys(Path.Combine(archive, KeysFileName)) is not { } keys ||
                KeyFromCode(keys, code) is not { } archiveKey)
            {
                continue; // an archive whose code is a different one
            }

            restored = Math.Max(restored, 0);
            Directory.CreateDirectory(HistoryDirectory);

            var sealedHistory = Path.Combine(archive, HistoryFolder);
            if (Directory.Exists(sealedHistory))
            {
                foreach (var file in Directory.EnumerateFiles(sealedHistory, $"*{Extension}"))
                {
                    var destination = Path.Combine(HistoryDirectory, Path.GetFileName(file));
                    if (File.Exists(destination))
                        continue; // the current one wins a collision
                    AppPaths.WriteAtomically(
                        destination, Sealed.Seal(key, Sealed.Open(archiveKey, File.ReadAllBytes(file))));
                    restored++;
                }
            }

            Directory.Delete(archive, recursive: true);
        }

        return restored;
    }

    private void Create()
    {
        var key = RandomNumberGenerator.GetBytes(KeySize);
        WriteKeys(KeysFor(key, NewCode()));
        Key = key;
        IsNew = true;
    }

    /// <summary>
    /// Seals anything left in the clear by a previous build: a plaintext
    /// <c>.json</c> in the vault would otherwise sit there forever.
    /// </summary>
    private void EncryptPlainFiles()
    {
        const string plainExtension = ".json";
        var plainWorkspaces = Path.Combine(_dir, "workspaces.json");
        if (File.Exists(plainWorkspaces))
        {
            AppPaths.WriteAtomically(WorkspacesPath, Sealed.Seal(Key!, File.ReadAllBytes(plainWorkspaces)));
            File.Delete(plainWorkspaces);
        }

        if (!Directory.Exists(HistoryDirectory))
            return;
        foreach (var plain in Directory.EnumerateFiles(HistoryDirectory, $"*{plainExtension}"))
        {
            var sealedPath = Path.ChangeExtension(plain, Extension);
            AppPaths.WriteAtomically(sealedPath, Sealed.Seal(Key!, File.ReadAllBytes(plain)));
            File.Delete(plain);
        }
    }

    /// <summary>A <c>keys.json</c> body holding <paramref name="key"/> and its recovery code.</summary>
    private static KeysFile KeysFor(byte[] key, string code)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new KeysFile(
            1,
            DpapiKey: Protect(key),
            DpapiCode: Protect(Encoding.UTF8.GetBytes(code)),
            Salt: Convert.ToBase64String(salt),
            Iterations: Iterations,
            RecoveryKey: Convert.ToBase64String(Sealed.Seal(CodeKey(code, salt, Iterations), key)));
    }

    private static byte[]? KeyFromCode(KeysFile keys, string code)
    {
        try
        {
            var kek = CodeKey(Normalize(code), Convert.FromBase64String(keys.Salt), keys.Iterations);
            return Sealed.Open(kek, Convert.FromBase64String(keys.RecoveryKey));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null; // a mistyped code is the expected failure, not a crash
        }
    }

    private static byte[] CodeKey(string code, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), salt, iterations, HashAlgorithmName.SHA256, KeySize);

    private static string NewCode() =>
        new(Enumerable.Range(0, CodeLength).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());

    /// <summary>Uppercased with spacing and stray characters removed, so hand-typing a code back survives retyping.</summary>
    private static string Normalize(string code) => new([.. code.ToUpperInvariant().Where(char.IsLetterOrDigit)]);

    private static string Format(string code) => string.Join('-', code.Chunk(CodeGroup).Select(c => new string(c)));

    private static string Protect(byte[] data) =>
        Convert.ToBase64String(OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
            : LocalKey.Protect(data, Entropy));

    private static byte[]? Unprotect(string data)
    {
        try
        {
            var wrapped = Convert.FromBase64String(data);
            return OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.CurrentUser)
                : LocalKey.Unprotect(wrapped, Entropy);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private KeysFile? ReadKeys() => ReadKeys(KeysPath);

    private static KeysFile? ReadKeys(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<KeysFile>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteKeys(KeysFile keys) =>
        AppPaths.WriteAtomically(KeysPath, JsonSerializer.Serialize(keys, Json));
}
