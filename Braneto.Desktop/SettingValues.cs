namespace Braneto.Desktop;

/// <summary>
/// The values each choice in settings.yaml may take. The settings records' Normalize methods check
/// against these lists and fall back to their default when a value isn't listed.
/// </summary>
internal static class SettingValues
{
    /// <summary>How many agents are watched at once at most (<see cref="AgentSettings.Limit"/>).</summary>
    public static class AgentLimit
    {
        public static readonly IReadOnlyList<int> All = [4, 8, 12, 16, 24];
    }

    /// <summary>What the change list is drawn against: the start of the session, or the last edit.</summary>
    public static class ChangeCompare
    {
        public static readonly IReadOnlyList<string> All = ["session", "last"];
    }

    /// <summary>How many context lines are shown around each change.</summary>
    public static class ChangeContext
    {
        public static readonly IReadOnlyList<int> All = [0, 1, 3, 5, 10];
    }

    /// <summary>Whether the preview follows the file an agent is changing.</summary>
    public static class ChangeFollow
    {
        public static readonly IReadOnlyList<string> All = ["offer", "always", "never"];
    }

    /// <summary>How long the list of changes is kept.</summary>
    public static class ChangeKeep
    {
        public static readonly IReadOnlyList<string> All = ["terminal", "session"];
    }

    /// <summary>How a change is drawn: in one column, or the two versions side by side.</summary>
    public static class ChangeLayout
    {
        public static readonly IReadOnlyList<string> All = ["inline", "side-by-side"];
    }

    /// <summary>The largest file, in KB, whose changes are shown.</summary>
    public static class ChangeMaxFileKb
    {
        public static readonly IReadOnlyList<int> All = [512, 1024, 2048, 4096, 8192];
    }

    /// <summary>How a file the agent created is shown: as the file, or as a diff of added lines.</summary>
    public static class ChangeNewFile
    {
        public static readonly IReadOnlyList<string> All = ["file", "diff"];
    }

    /// <summary>Where the change preview opens.</summary>
    public static class ChangePlacement
    {
        public static readonly IReadOnlyList<string> All = ["split", "tab", "window"];
    }

    /// <summary>Where the change list comes from: the paths the agent edited, or git.</summary>
    public static class ChangeSource
    {
        public static readonly IReadOnlyList<string> All = ["path", "git"];
    }

    /// <summary>What the window's close button does: quit, or hide to the tray.</summary>
    public static class CloseAction
    {
        public static readonly IReadOnlyList<string> All = ["quit", "tray"];
    }

    /// <summary>The terminal cursor's shape, as xterm.js names it.</summary>
    public static class CursorStyle
    {
        public static readonly IReadOnlyList<string> All = ["bar", "block", "underline"];
    }

    /// <summary>How many lines of scrollback a hidden terminal keeps; 0 keeps the terminal's own.</summary>
    public static class HiddenScrollback
    {
        public static readonly IReadOnlyList<int> All = [0, 1000, 5000, 10000];
    }

    /// <summary>The tabs-and-panes layouts.</summary>
    public static class Layout
    {
        public static readonly IReadOnlyList<string> All = ["normal", "compact"];
    }

    /// <summary>What a click on a link in the terminal needs: Ctrl held, or a plain click.</summary>
    public static class LinkClick
    {
        public static readonly IReadOnlyList<string> All = ["ctrl", "click"];
    }

    /// <summary>Where a minimized window goes: the taskbar, or the tray.</summary>
    public static class MinimizeTo
    {
        public static readonly IReadOnlyList<string> All = ["taskbar", "tray"];
    }

    /// <summary>The markings between panes.</summary>
    public static class PaneNames
    {
        public static readonly IReadOnlyList<string> All = ["line", "none"];
    }

    /// <summary>What a big monitor does when a phone attaches (design §4.33).</summary>
    public static class PcSize
    {
        public static readonly IReadOnlyList<string> All = ["keep", "phone", "halves"];
    }

    /// <summary>Which events get a push to a paired phone.</summary>
    public static class PhoneAlerts
    {
        public static readonly IReadOnlyList<string> All = ["always", "away", "off"];
    }

    /// <summary>The icons a custom profile may carry (<see cref="ProfileIcons"/>).</summary>
    public static class ProfileIcon
    {
        public static readonly IReadOnlyList<string> All =
            ["powershell", "cmd", "bash", "wsl", "ssh", "serial", "docker", "k8s", "custom", "claude", "codex"];
    }

    /// <summary>What is reopened on start: the layout with its scrollback, the layout alone, or nothing.</summary>
    public static class RestoreSession
    {
        public static readonly IReadOnlyList<string> All = ["scrollback", "layout", "none"];
    }

    /// <summary>The chimes bundled under the web root's sounds folder, and "none" for silence.</summary>
    public static class Sound
    {
        public static readonly IReadOnlyList<string> All = ["none", "ping-1"];
    }

    /// <summary>How the terminal's text is smoothed.</summary>
    public static class TextSmoothing
    {
        public static readonly IReadOnlyList<string> All = ["grayscale", "subpixel", "none"];
    }

    /// <summary>The colour theme a first start opens with; it follows the system's light or dark.</summary>
    public static class Theme
    {
        public const string FirstStart = "system";
    }

    /// <summary>What a trigger does when its pattern matches.</summary>
    public static class TriggerAction
    {
        public static readonly IReadOnlyList<string> All = ["highlight", "notify"];
    }

    /// <summary>Where a trigger applies: every terminal ("all"), or one profile's ("profile:" and its id).</summary>
    public static class TriggerScope
    {
        private const string Everywhere = "all";
        private const string ProfilePrefix = "profile:";

        public static bool IsValid(string? scope)
            => scope == Everywhere
                || (scope is not null && scope.Length > ProfilePrefix.Length
                    && scope.StartsWith(ProfilePrefix, StringComparison.Ordinal));
    }
}
