namespace Braneto.Desktop.Features;

/// <summary>What the settings pages read and write their saved secrets through.</summary>
internal sealed partial class Credentials(ICredentialStore store)
{
    /// <summary>The store the secrets are kept in, so a handler reports which one it uses.</summary>
    public ICredentialStore Store { get; } = store;

    /// <summary>Whether a secret is saved under the target.</summary>
    public bool Has(string target)
    {
        // An unavailable store answers false without being asked whether the target exists.
        return Store.IsAvailable && Read(() => Store.Exists(target));
    }
}
