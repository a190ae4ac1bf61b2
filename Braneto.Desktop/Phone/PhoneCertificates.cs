using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Braneto.Desktop.Phone;

/// <summary>
/// Makes and checks certificates for <see cref="PhoneServer"/>: a private authority, and a server
/// certificate it signs for the host and addresses the phone connects to.
/// </summary>
static class PhoneCertificates
{
    const int AuthorityYears = 10;
    const int ServerDays = 397;                                 // the limit Safari and the rest enforce today
    const int BackdateDays = 1;                                 // so the device's first connection isn't early
    const int SerialBytes = 16;
    const byte PositiveSerial = 0x7F;                           // a sign bit would make the serial negative

    const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
    const int RenewDays = 30;                                   // reissue when this little of it is left

    /// <summary>A private root certificate, kept only to sign the server one.</summary>
    /// <remarks>Loaded from PKCS#12, like the server certificate, so the key it returns is exportable
    /// again – without that it cannot sign anything.</remarks>
    public static X509Certificate2 CreateAuthority(string machine)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            $"CN=Braneto on {machine}, O=Braneto", key, HashAlgorithmName.SHA256);
        // A CA with path length 0, so it can sign end-entity certificates but no intermediate
        // authorities.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The authority key identifier added to server certificates in IssueServer points back to
        // this identifier.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var now = DateTimeOffset.UtcNow;
        // The self-signed certificate already carries the key, so unlike IssueServer no
        // CopyWithPrivateKey is needed.
        using var made = request.CreateSelfSigned(now.AddDays(-BackdateDays), now.AddYears(AuthorityYears));
        return Reload(made);
    }

    /// <summary>A server certificate signed by <paramref name="authority"/>, naming the host and the
    /// addresses it is reached at.</summary>
    public static X509Certificate2 IssueServer(X509Certificate2 authority, IEnumerable<IPAddress> addresses, string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new System.Security.Cryptography.Oid(ServerAuthentication)], false));

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        // Each address becomes an IP entry next to the DNS name, and Fits checks every one, so a
        // changed address list forces a reissue.
        foreach (var address in addresses) names.AddIpAddress(address);
        request.CertificateExtensions.Add(names.Build(false));
        // Ties the certificate to the authority's subject key identifier, which chain building
        // uses to find the issuer.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));

        var now = DateTimeOffset.UtcNow;
        var serial = RandomNumberGenerator.GetBytes(SerialBytes);
        serial[0] &= PositiveSerial;           // cleared sign bit: DER INTEGER is signed, so set means negative
        using var made = request.Create(authority, now.AddDays(-BackdateDays), now.AddDays(ServerDays), serial);
        // Create returns a certificate without the private key. Reload has to run before key is
        // disposed at method exit.
        using var combined = made.CopyWithPrivateKey(key);
        return Reload(combined);
    }

    /// <summary>True when the certificate already on disk can still be served: same host, same
    /// addresses, signed by the current authority, and with time left to run.</summary>
    public static bool Fits(X509Certificate2 server, X509Certificate2 authority, IEnumerable<IPAddress> addresses, string host)
    {
        // NotAfter is local time, hence DateTime.Now. A 397-day certificate is reused for about
        // 367 days, then reissued.
        if (server.NotAfter < DateTime.Now.AddDays(RenewDays) || !server.HasPrivateKey) return false;
        if (!server.MatchesHostname(host, allowWildcards: true, allowCommonName: true)) return false;
        // Only addresses missing from the certificate fail; extra names it carries don't, and an
        // empty list passes.
        if (addresses.Any(a => !server.MatchesHostname(a.ToString(), allowWildcards: true, allowCommonName: true))) return false;

        using var chain = new X509Chain();
        // Only the given authority is trusted, not the system store, so a certificate from any
        // other authority fails.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        // The private authority has no revocation list to check.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(server);
    }

    /// <summary>The authority’s certificate alone, without its key.</summary>
    public static byte[] AuthorityFile(X509Certificate2 authority) => authority.Export(X509ContentType.Cert);

    /// <summary>The certificate and its key as one PKCS#12 blob, with no password.</summary>
    public static byte[] ToPkcs12(X509Certificate2 certificate) => certificate.Export(X509ContentType.Pfx);

    /// <summary>
    /// The null password matches the password-less export in ToPkcs12.
    /// </summary>
    public static X509Certificate2 FromPkcs12(byte[] data) =>
        X509CertificateLoader.LoadPkcs12(data, (string?)null, X509KeyStorageFlags.Exportable);

    static X509Certificate2 Reload(X509Certificate2 certificate) => FromPkcs12(ToPkcs12(certificate));
}
