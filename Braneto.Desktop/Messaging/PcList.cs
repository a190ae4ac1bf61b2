namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Snapshot loaded containers and their prompts.
    /// HostApp replies with <c>pc:started</c> event carrying the
    /// full containers tree + each container's prompt list (shape mirrors what the page used to
    /// derive from its own startContainer/loadContainerPrompts pair). No request ID needed —
    /// this is a pure read.
    ///
    /// Replaces the `{"containers":[{"name":"local","prompts":[…]},{"name":"wsl","Prompts":[…]},
    /// {"name":"singleTerm","prompts":[{"WorkDir":"","SelectedPromptID":"PromptMe"}]}]}`
    /// container snapshot that arrives inside the v10 handshake's Configuration field.
    /// </summary>
    internal sealed record PcList : IPageMessage
    {
        /// <summary>
        /// This record has no members, so every PcList instance compares equal. The pc:started
        /// reply is matched by event name, since there is no correlator.
        /// </summary>
        public static string Type => "pc:list";
    }
}
