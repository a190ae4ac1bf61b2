using System.Runtime.Versioning;
using Braneto.Desktop;
using Braneto.Shared;

namespace Braneto.Linux.Internal;

/// <summary>
///   Passwords in the desktop keyring (the Secret Service, through libsecret), under Braneto's own schema and the
///   name each is saved under: where braneto-askpass looks them up.
/// </summary>
[SupportedOSPlatform("linux")]
sealed class LinuxKeyringStore : ICredentialStore
{
    public string Name => "Keyring";

    /// <summary>Only where libsecret is installed; the keyring it speaks to may still refuse, which each call reports.</summary>
    public bool IsAvailable => LibSecret.IsInstalled;

    /// <summary>
    ///   Saves the secret, shown in the keyring under its name. The keyring keeps the secret and its name only, so the
    ///   user and the comment are not kept.
    /// </summary>
    public void Save(string target, string user, string secret, string comment) => LibSecret.Store(target, target, secret);

    public bool Exists(string target) => LibSecret.Lookup(target) is not null;

    public void Delete(string target) => LibSecret.Clear(target);

    public string Read(string target) =>
        LibSecret.Lookup(target) ?? throw new InvalidOperationException("The keyring has nothing saved under that name.");
}
