namespace Braneto.Desktop;

// The source a terminal-changed message names, kept in one place instead of repeated as raw
// strings — a typo there fails the page's checkChanged rather than the build.
internal static class ChangeSources
{
    /// <summary>
    /// Each value has to match the page's checkChanged spelling exactly, because the build checks
    /// nothing.
    /// </summary>
    public const string Snapshot = "snapshot";
    public const string Edit = "edit";
    public const string Git = "git";
}
