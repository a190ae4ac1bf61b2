using System.Text.Json;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Legacy <c>PromptManage</c>: a per-terminal utility-icon action. <c>Id</c> is one of:
    /// <c>PushVoice</c> (status toast + enqueue the tab's voice textarea onto the terminal),
    /// <c>GlobalScreenshot</c> (toast + save + inject the path, with a filebrowser-download retry),
    /// <c>Screenshot</c> (inject the path only — no toast, no post-processing),
    /// <c>GlobalDeleteMostRecentScreenshot</c> (toast), <c>SendFolderRequest</c> (fire-and-forget to
    /// the terminal container), <c>SystemKill</c> / <c>SystemResume</c> (POST the system action to
    /// every container, optionally restart tmux; reply with <c>pc:manage-done</c>).
    /// <c>Args.terminal</c> is (container name, terminal path) — required for every action (the page
    /// always supplies it now that the utility icons are per-terminal).
    /// </summary>
    internal sealed partial record PcManage(string? RequestId = null, string? Id = "", JsonElement Args = default) : IPageMessage
    {
        /// <summary>
        /// Args defaults to default(JsonElement), whose ValueKind is Undefined, and reading
        /// properties from it throws. The terminal argument must therefore be present before Args
        /// is inspected. RequestId is null for actions that do not reply.
        /// </summary>
        public static string Type => "pc:manage";

        /// <summary>Correlates the <c>pc:manage-done</c> reply for the SystemKill/SystemResume
        /// actions; the other actions are toast/save round-trips that don't need a correlator.</summary>
        public string? RequestId { get; init; } = RequestId;

        /// <summary>Which action: PushVoice | GlobalScreenshot | Screenshot | GlobalDeleteMostRecentScreenshot | SendFolderRequest | SystemKill | SystemResume.</summary>
        public string? Id { get; init; } = Id;

        /// <summary>Action-specific args, e.g. <c>{ "terminal": ["wsl", "/home/me/repo"] }</c>
        /// (required) plus an optional <c>restart_tmux</c> bool for SystemKill/SystemResume.</summary>
        public JsonElement Args { get; init; } = Args;
    }
}
