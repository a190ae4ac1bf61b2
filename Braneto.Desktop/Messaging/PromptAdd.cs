namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Inject a prompt into the focused terminal's PTY stdin (with bracketed-paste + submit) — or,
    /// when <c>Id</c> is non-empty, resolve that prompt's text from HostApp's data first (walking
    /// containers → prompts.json, same as `pc:prompts`) and paste that instead. The four legacy
    /// path-MessageIds (PromptAdd, SetPrompt send-text fallback, SetSessions fallback,
    /// DefaultSetSessions fallback) all camp on this one HostApp op. Replaces the
    /// chrome.runtime.sendMessage({messageId:"PromptAdd", tmuxSession,
    /// tmuxNewSession:"Attach"}) Js exec.
    /// </summary>
    internal sealed record PromptAdd(string? Id = "", string? Session = null, string? Text = null) : IPageMessage
    {
        /// <summary>
        /// This record has no RequestId, so a paste is fire-and-forget from the page's side.
        /// </summary>
        public static string Type => "prompt:add";

        /// <summary>
        /// The default is empty, which means Text is pasted as given. A non-empty Id makes HostApp
        /// resolve the prompt text instead.
        /// </summary>
        public string? Id { get; init; } = Id;
        public string? Session { get; init; } = Session;
        /// <summary>
        /// This is the literal text pasted when Id is empty.
        /// </summary>
        public string? Text { get; init; } = Text;
    }
}
