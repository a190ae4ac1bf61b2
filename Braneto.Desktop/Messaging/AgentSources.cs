namespace Braneto.Desktop.Messaging;

// The `source` wire values an agent:update names, kept next to the type that carries them so the
// desktop's parse and every producer agree on the spellings.
internal static class AgentSources
{
    // From hooks, where `event` names the hook that produced the state.
    public const string Hooks = "hooks";

    // From the desktop's own polling; the event name is a renderer animation class.
    public const string Poll = "poll";

    // From the desktop's bell matching; carries no event.
    public const string Alert = "alert";
}
