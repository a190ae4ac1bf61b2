namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Snapshot the prompt <c>Id</c> picked in <c>gui:TerminalConfigPage</c> and HostApp replies
    /// with its <c>Sessions</c> — 1-based indices into HostApp's Terminal-Instances list.
    /// HostApp owns the list (built from <c>containers[]</c>); the page learns the resolved
    /// indices and pushes them into per-terminal pickers. Replies with a matching
    /// <c>prompts:snapshot</c> event.
    /// </summary>
    internal sealed record PromptsList(string? RequestId = null, string? Id = null, IReadOnlyList<string>? Sessions = null) : IPageMessage
    {
        /// <summary>
        /// Unlike PromptAdd, Id defaults to null here. Sessions holds 1-based indices as strings:
        /// ["2","1"] gives the first container instance 2 and the second container instance 1, and
        /// "0" matches no instance.
        /// </summary>
        public static string Type => "prompts:list";

        /// <summary>Correlates the <c>prompts:snapshot</c> reply.</summary>
        public string? RequestId { get; init; } = RequestId;
        /// <summary>Prompt id to snapshot, or empty/null to pick the active prompt.</summary>
        public string? Id { get; init; } = Id;
        /// <summary>Session indices (1-based) per container by index; null/empty
        /// for a per-prompt Set-Sessions shortcut.</summary>
        public IReadOnlyList<string>? Sessions { get; init; } = Sessions;
    }
}
