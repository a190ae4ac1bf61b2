using Braneto.Desktop.Messaging;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Passwords the user asked to keep with Windows.
/// </summary>
/// <remarks>
/// The passwords live in the credential store, not in settings.json - the settings file is
/// plain text.
/// </remarks>
internal sealed partial class Credentials
{
    private readonly ICredentialStore _store;

    public Credentials(ICredentialStore store)
    {
        _store = store;
    }

    public ICredentialStore Store => _store;

    /// <summary>
    /// When the store is unavailable this answers false without asking it.
    /// </summary>
    public bool Has(string target) =>
        _store.IsAvailable && Read(() => _store.Exists(target));
}

/// <summary>
/// Deletes the credential the assistant settings used to keep, at startup, when the settings
/// file says it was used.
/// </summary>
/// <remarks>
/// The assistant reads the same credential the SSH settings save - there is no second password
/// any more, and the old one would otherwise stay behind doing nothing.
/// </remarks>
internal sealed class RetiredAssistantKey : IStartable
{
    /// <summary>
    /// Must match the target the old assistant settings saved under, or the leftover is never
    /// found.
    /// </summary>
    private const string Target = "Braneto/ai/anthropic";

    private readonly Credentials _credentials;
    private readonly bool _wasUsed;

    public RetiredAssistantKey(Credentials credentials)
    {
        _credentials = credentials;
        // Checked once at construction; Start does nothing unless the settings file named the old
        // assistant credential.
        _wasUsed = SettingsFile.NamesAnthropicAssistant(null);
    }

    public void Start()
    {
        if (_wasUsed)
        {
            // Off the UI thread; a refusal here is not reported anywhere.
            _ = Task.Run(() => _credentials.Change(() => _credentials.Store.Delete(Target), _ => { }));
        }
    }
}
