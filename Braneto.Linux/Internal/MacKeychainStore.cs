using System.Runtime.Versioning;
using Braneto.Desktop;

namespace Braneto.Linux.Internal;

/// <summary>Passwords in the login keychain, as generic passwords named by the name each is saved under: where
/// braneto-askpass looks them up.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacKeychainStore : ICredentialStore
{
    public string Name => "Keychain";

    public bool IsAvailable => true;

    /// <summary>Saves the secret under its name, with the user as the keychain item's account. The keychain item has
    /// no place for the comment.</summary>
    public void Save(string target, string user, string secret, string comment) => MacKeychain.Store(target, user, secret);

    public bool Exists(string target) => MacKeychain.Lookup(target) is not null;

    public void Delete(string target) => MacKeychain.Clear(target);

    public string Read(string target) =>
        MacKeychain.Lookup(target) ?? throw new InvalidOperationException("The keychain has nothing saved under that name.");
}
