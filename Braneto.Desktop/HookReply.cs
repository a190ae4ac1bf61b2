namespace Braneto.Desktop;

// What Braneto.ps1 should do after a /say call (docs/plugin.md §2). The names are what arrive in
// the reply's X-Braneto-Result header.
internal enum HookReply
{
    /// <summary>
    /// Listed first, so a default HookReply is Unknown rather than Ok.
    /// </summary>
    Unknown,
    Ok,

    // The user chose “Write features” — the hook rewrites the request before the agent acts.
    SendEdit,
}
