using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Braneto.Desktop.Phone;

/// <summary>
/// Delivering notifications to Android devices while Braneto is closed.
///
/// One RFC 8188 aes128gcm record, encrypted per RFC 8291, and an RFC 8292
/// token signed with the sender's P-256 key.
///
/// The caller decides what a delivery status means; this only reports it.
/// </summary>
internal static class WebPush {
    static readonly TimeSpan TokenLife = TimeSpan.FromHours(12);
    // A thought that still has not arrived in an hour will not mend by arriving
    // tomorrow.
    const int KeepSeconds = 3600;
    const int RecordSize = 4096;
    const int SaltBytes = 16, KeyBytes = 16, NonceBytes = 12, TagBytes = 16, SecretBytes = 32;
    const int PointBytes = 65, CoordinateBytes = 32;
    const byte Uncompressed = 0x04, Base64Block = 4;
    const byte LastRecord = 2;
    // The token's contact claim.
    const string Subject = "https://push-sender.example";
    static readonly byte[] KeyInfo = "WebPush: info\0"u8.ToArray();
    static readonly byte[] KeyLabel = "Content-Encoding: aes128gcm\0"u8.ToArray();
    static readonly byte[] NonceLabel = "Content-Encoding: nonce\0"u8.ToArray();

    /// <summary>The public half of the VAPID key, which is what the app holds.</summary>
    public static string PublicKey(ECDsa vapid) {
        return Base64Url(Point(vapid.ExportParameters(false)));
    }

    /// <summary>
    /// RFC 8291.
    ///
    /// The sender's key and the salt are the injectable parts, so the
    /// standard's example can be reproduced exactly; every other caller
    /// leaves them at random.
    /// </summary>
    public static byte[] Encrypt(byte[] plaintext, byte[] phoneKey, byte[] authSecret,
                                 ECDiffieHellman? sender = null, byte[]? salt = null) {
        using var disposableSender = sender is null
            ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
        // Only a sender created here is disposed; a sender the caller passes in stays the caller's
        // to dispose.
        var source = sender ?? disposableSender!;
        salt ??= RandomNumberGenerator.GetBytes(SaltBytes);
        var senderKey = Point(source.ExportParameters(false));
        using var other = ECDiffieHellman.Create(new ECParameters {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = phoneKey[1..33], Y = phoneKey[33..PointBytes] },
        });
        var shared = source.DeriveRawSecretAgreement(other.PublicKey);
        // This "info" ties the encryption to both public keys.
        var info = Concat(KeyInfo, phoneKey, senderKey);
        // The first stage uses the phone's auth secret as salt. The second stage uses the message
        // salt.
        var prk = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, SecretBytes, authSecret, info);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, prk, KeyBytes, salt, KeyLabel);
        var nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, prk, NonceBytes, salt, NonceLabel);
        // The delimiter 2 marks this as the last and only record, with no padding after it.
        var record = Concat(plaintext, new byte[] { LastRecord });
        var sealed_ = new byte[record.Length + TagBytes];
        using (var gcm = new AesGcm(key, TagBytes))
            gcm.Encrypt(nonce, record, sealed_.AsSpan(0, record.Length), sealed_.AsSpan(record.Length));
        // RFC 8188 header: salt, record size, key id length, key id.
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(size, RecordSize);
        // The header is 16 + 4 + 1 + 65 = 86 bytes. A 100-byte plaintext therefore yields 86 + 101
        // + 16 = 203 bytes.
        return Concat(salt, size, new[] { (byte)senderKey.Length }, senderKey, sealed_);
    }

    /// <summary>RFC 8292.</summary>
    public static string Token(ECDsa vapid, string audience, DateTimeOffset expires) {
        var header = Base64Url("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"u8.ToArray());
        var body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> {
            ["aud"] = audience,
            ["exp"] = expires.ToUnixTimeSeconds(),
            ["sub"] = Subject,
        }));
        // IEEE P1363 is the concatenation JWS calls ES256, not DER.
        var signature = vapid.SignData(Encoding.ASCII.GetBytes(header + "." + body),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{header}.{body}.{Base64Url(signature)}";
    }

    /// <summary>
    /// Returns the service's status instead of throwing on a refusal.
    /// </summary>
    public static async Task<HttpStatusCode> SendAsync(HttpClient http, ECDsa vapid, PushTarget target,
                                                       string json, CancellationToken cancel) {
        var endpoint = new Uri(target.Endpoint);
        var body = Encrypt(Encoding.UTF8.GetBytes(json),
            FromBase64Url(target.P256dh), FromBase64Url(target.Auth));
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content.Headers.ContentEncoding.Add("aes128gcm");
        request.Headers.Add("TTL", KeepSeconds.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("Urgency", "high"); // A notification is work for now.
        var token = Token(vapid, endpoint.GetLeftPart(UriPartial.Authority), DateTimeOffset.UtcNow.Add(TokenLife));
        // Added without validation, so the "vapid t=..., k=..." value goes out exactly as built.
        request.Headers.TryAddWithoutValidation("Authorization", "vapid t=" + token + ", k=" + PublicKey(vapid));
        // Refusals come back as a status code because nothing here calls EnsureSuccessStatusCode.
        using var reply = await http.SendAsync(request, cancel).ConfigureAwait(false);
        return reply.StatusCode;
    }

    static byte[] Point(ECParameters key) {
        var point = new byte[PointBytes];
        point[0] = Uncompressed;
        // Exported coordinates can be shorter than 32 bytes. Right-aligning them keeps the point
        // 65 bytes. Example: a 31-byte X starts at offset 2, so byte 1 stays zero.
        key.Q.X!.CopyTo(point, 1 + CoordinateBytes - key.Q.X.Length);
        key.Q.Y!.CopyTo(point, PointBytes - key.Q.Y.Length);
        return point;
    }

    static byte[] Concat(params byte[][] parts) {
        var output = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var part in parts) { part.CopyTo(output, at); at += part.Length; }
        return output;
    }

    /// <summary>Keys, salts and signatures alike.</summary>
    public static string Base64Url(byte[] data) {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] FromBase64Url(string text) {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // This restores the padding that Base64Url trimmed. Example: "abc" gets one "=", while a
        // length of 4 gets none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (Base64Block - padded.Length % Base64Block) % Base64Block, '='));
    }
}
