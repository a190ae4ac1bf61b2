/*
 * Encrypts and decrypts byte arrays with AES-GCM under a 32-byte key kept in a file in the app
 * data directory, and makes that file with a random key when it is first needed. Protect and
 * Unprotect share the key through a lazy loader. The caller's entropy is bound in as associated
 * data, so Unprotect needs the same entropy that Protect used.
 */
using System.Security.Cryptography;

namespace Braneto.Desktop.Security;

/// <summary>
/// A per-user key kept in a file, used to lock local data; not used on
/// Windows.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
internal static class LocalKey
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The nonce and tag come before the ciphertext: 12 + 16 = 28 bytes, so 10 bytes of data make a
    /// 38-byte blob.
    /// </summary>
    private const int HeaderSize = NonceSize + TagSize;

    private static string KeyPath =>
        Path.Combine(AppPaths.DataDirectory, "local.key");

    public static byte[] Protect(byte[] data, byte[] entropy)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[data.Length];
        var tag = new byte[TagSize];

        using (var gcm = new AesGcm(Key.Value, TagSize))
        {
            gcm.Encrypt(nonce, data, ciphertext, tag, entropy);
        }

        return [.. nonce, .. tag, .. ciphertext];
    }

    public static byte[] Unprotect(byte[] blob, byte[] entropy)
    {
        // A blob of exactly 28 bytes decrypts to an empty array.
        if (blob.Length < HeaderSize)
        {
            throw new CryptographicException(
                "Too short to be locked data.");
        }

        var plaintext = new byte[blob.Length - HeaderSize];

        using var gcm = new AesGcm(Key.Value, TagSize);

        // A wrong key, altered bytes or different entropy fails the tag check and throws a
        // CryptographicException.
        gcm.Decrypt(
            blob.AsSpan(0, NonceSize),
            blob.AsSpan(HeaderSize),
            blob.AsSpan(NonceSize, TagSize),
            plaintext, entropy);

        return plaintext;
    }

    private static readonly Lazy<byte[]> Key = new(LoadOrCreate);

    private static byte[] LoadOrCreate()
    {
        if (File.Exists(KeyPath))
        {
            var existing = File.ReadAllBytes(KeyPath);
            // A key file of any other length is replaced with a new key, which leaves earlier
            // blobs unreadable.
            if (existing.Length == KeySize)
            {
                return existing;
            }
        }

        Directory.CreateDirectory(AppPaths.DataDirectory);
        var fresh = RandomNumberGenerator.GetBytes(KeySize);

        // FileMode.Create truncates an existing file, and UnixCreateMode gives a newly made file
        // owner-only read and write.
        using var stream = new FileStream(KeyPath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });

        stream.Write(fresh);

        return fresh;
    }
}
