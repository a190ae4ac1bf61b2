namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Create a worktree of <c>Folder</c>'s repo onto branch <c>Branch</c>. When <c>Base</c> is
    /// non-null/non-empty the branch is cut from it; otherwise we check out an existing
    /// <c>Branch</c>. Replies with a <c>worktree:created</c> event.
    /// </summary>
    internal sealed partial record WorktreeCreate : IPageMessage;
}
