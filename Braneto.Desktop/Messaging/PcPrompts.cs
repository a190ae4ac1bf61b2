namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Page asks HostApp for AvailablePrompts + SelectedPrompt. HostApp walks its containers,
    /// loads prompts.json per container under terminalContainerDir, and replies with a
    /// single <c>pc:snapshot</c> event carrying everything: prompts list, the tab's
    /// selected prompt ID, and the active terminal (container, path) — the page builds its
    /// `sc:requests` hover URL from that (plus the session picker's Session IDs), same
    /// file path as the legacy GUI (`base + /index.html[#taskId]`).
    /// Replaces the chrome.runtime.sendMessage({messageId:"AvailablePrompts",
    /// tabIndex:currentTabIndex}) Js exec.
    /// </summary>
    internal sealed record PcPrompts(string? RequestId = null, string? Tab = "") : IPageMessage
    {
        /// <summary>
        /// Tab defaults to empty rather than null, so a message that omits it reports on the active
        /// tab. Its pc:snapshot reply echoes RequestId so that concurrent requests stay apart.
        /// </summary>
        public static string Type => "pc:prompts";

        /// <summary>Correlates the <c>pc:snapshot</c> reply.</summary>
        public string? RequestId { get; init; } = RequestId;

        /// <summary>Tab id whose active prompt/terminal to report; empty = the active tab.</summary>
        public string? Tab { get; init; } = Tab;
    }
}
