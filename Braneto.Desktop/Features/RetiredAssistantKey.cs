using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>
/// Removes the Anthropic API key left behind by older releases whose settings named the
/// Anthropic assistant. The direct assistant was removed, so the stale secret should not
/// remain in the credential store.
/// </summary>
internal sealed class RetiredAssistantKey(Credentials credentials) : IStartable
{
    private const string Target = "Braneto/ai/anthropic";

    /// <summary>
    /// Read once, when the object is built, before Start runs.
    /// </summary>
    private readonly bool _wasUsed = SettingsFile.NamesAnthropicAssistant(null);

    public void Start()
    {
        if (_wasUsed)
        {
            // The delete runs off the calling thread so Start returns at once. The empty handler
            // leaves any outcome unreported.
            _ = Task.Run(() => credentials.Change(() => credentials.Store.Delete(Target), _ => { }));
        }
    }
}
