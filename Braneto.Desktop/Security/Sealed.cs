/*
 * Seals bytes or UTF-8 text with AES-GCM under a key the caller gives, and opens them again. A
 * blob is a 5-byte marker, then a random 12-byte nonce, then the 16-byte tag, then ciphertext the
 * same length as the plaintext. Open checks the length and the marker before it decrypts, and it
 * throws a CryptographicException if either is wrong or if the tag fails.
 */
using System.Security.Cryptography;
using System.Text;

namespace Braneto.Desktop.Security;

/// <summary>
/// An AES-GCM envelope under a caller-given key: a magic header, the
/// nonce, the tag, then the ciphertext.
/// </summary>
internal static class Sealed
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Magic = "TMLY1"u8.ToArray();
    /// <summary>
    /// This is 5 + 12 + 16 = 33 bytes.
    /// </summary>
    private static int HeaderSize => Magic.Length + NonceSize + TagSize;

    public static byte[] Seal(byte[] key, byte[] plaintext)
    {
        var blob = new byte[HeaderSize + plaintext.Length];
        Magic.CopyTo(blob, 0);

        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        // The nonce is filled in place inside the blob, and each call gets a new one.
        RandomNumberGenerator.Fill(nonce);

        using var gcm = new AesGcm(key, TagSize);

        gcm.Encrypt(
            nonce, plaintext,
            blob.AsSpan(HeaderSize),
            blob.AsSpan(Magic.Length + NonceSize, TagSize));

        return blob;
    }

    public static byte[] Seal(byte[] key, string text) =>
        Seal(key, Encoding.UTF8.GetBytes(text));

    public static byte[] Open(byte[] key, byte[] blob)
    {
        if (blob.Length < HeaderSize
            || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new CryptographicException(
                "Not a Braneto encrypted file.");
        }

        var plaintext = new byte[blob.Length - HeaderSize];

        using var gcm = new AesGcm(key, TagSize);

        gcm.Decrypt(
            blob.AsSpan(Magic.Length, NonceSize),
            blob.AsSpan(HeaderSize),
            blob.AsSpan(Magic.Length + NonceSize, TagSize),
            plaintext);

        return plaintext;
    }

    public static string OpenText(byte[] key, byte[] blob) =>
        Encoding.UTF8.GetString(Open(key, blob));
}
