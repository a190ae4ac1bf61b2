using System;
using System.Collections.Generic;
using System.Linq;

namespace Braneto.Desktop;

/// <summary>
/// The "Interface" section of settings.yaml — colours, layout, fonts and the
/// little bits of behaviour around windows and updates — together with the
/// key bindings that are stored next to them.
/// </summary>
internal sealed record InterfaceSettings
{
    /// <summary>
    /// The caps count only entries that passed the checks, so invalid entries never take a slot.
    /// </summary>
    private const int MaxDisabledPlugins = 100;
    private const int MaxShortcuts = 100;
    private const int MaxShortcutText = 40;
    private const int MaxThemeId = 40;

    /// <summary>
    /// The shipped zoom range. <see cref="Normalize"/> pins
    /// <see cref="Zoom"/> to these bounds.
    /// </summary>
    public const int MinZoom = 50;
    /// <summary>
    /// Zoom outside the range is clamped, not reset: 250 becomes 200 and 30 becomes 50.
    /// </summary>
    public const int MaxZoom = 200;
    public const int ZoomStep = 10;
    public const int DefaultZoom = 100;

    /// <summary>
    /// Colour theme id: lowercase letters, digits and hyphens.
    /// </summary>
    public string Theme { get; init; } = SettingValues.Theme.FirstStart;
    /// <summary>One of the tabs-and-panes layouts.</summary>
    public string Layout { get; init; } = "normal";
    /// <summary>The markings between panes. One of <see cref="SettingValues.PaneNames"/>.</summary>
    public string PaneNames { get; init; } = "line";
    /// <summary>
    /// The terminal font family. Empty for the default.
    /// </summary>
    public string Font { get; init; } = "";
    /// <summary>Whether the activity indicator is shown.</summary>
    public bool ShowActivity { get; init; } = true;
    /// <summary>
    /// Ask before closing a workspace.
    /// </summary>
    public bool ConfirmCloseWorkspace { get; init; } = true;
    /// <summary>Show the git status.</summary>
    public bool GitStatus { get; init; } = true;
    public bool CheckForUpdates { get; init; } = true;
    public bool InstallUpdatesOnStart { get; init; } = true;

    /// <summary>
    /// Ids of the front-end plugins switched off. Anything not listed runs.
    /// </summary>
    public IReadOnlyList<string> DisabledPlugins { get; init; } = [];

    /// <summary>What happens on minimize. See <see cref="SettingValues.MinimizeTo"/>.</summary>
    public string MinimizeTo { get; init; } = "taskbar";
    /// <summary>What the window's close button does. See <see cref="SettingValues.CloseAction"/>.</summary>
    public string CloseAction { get; init; } = "quit";
    public bool ConfirmQuit { get; init; } = true;

    public bool RunAsX11 { get; init; } = true;

    /// <summary>Zoom in percent, kept between <see cref="MinZoom"/> and <see cref="MaxZoom"/>.</summary>
    public int Zoom { get; init; } = DefaultZoom;

    /// <summary>Named keyboard bindings.</summary>
    public IReadOnlyDictionary<string, string> Shortcuts { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Returns a copy with every field back in range. Invalid values are replaced by their
    /// defaults, not repaired. Blank and repeated plugin ids are dropped before the cap, so up to
    /// 100 distinct ids survive. A shortcut is dropped whole, not shortened, if its key is empty or
    /// its key or value is longer than 40 characters. A null value becomes empty.
    /// </summary>
    public InterfaceSettings Normalize() => this with
    {
        Theme = IsThemeId(Theme) ? Theme : SettingValues.Theme.FirstStart,
        Layout = SettingChecks.OneOf(Layout, SettingValues.Layout.All, "normal"),
        PaneNames = SettingChecks.OneOf(PaneNames, SettingValues.PaneNames.All, "line"),
        MinimizeTo = SettingChecks.OneOf(MinimizeTo, SettingValues.MinimizeTo.All, "taskbar"),
        CloseAction = SettingChecks.OneOf(CloseAction, SettingValues.CloseAction.All, "quit"),
        Font = SettingChecks.Trimmed(Font),
        Zoom = Math.Clamp(Zoom, MinZoom, MaxZoom),
        DisabledPlugins = (DisabledPlugins ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct()
            .Take(MaxDisabledPlugins).ToList(),
        Shortcuts = (Shortcuts ?? new Dictionary<string, string>())
            .Where(s => s.Key.Length > 0 && s.Key.Length <= MaxShortcutText
                && (s.Value ?? "").Length <= MaxShortcutText)
            .Take(MaxShortcuts)
            .ToDictionary(s => s.Key, s => s.Value ?? "")
    };

    /// <summary>
    /// Uppercase is rejected rather than lowered, so "Dark" falls back to the first-start theme.
    /// Null and empty ids fail too.
    /// </summary>
    static bool IsThemeId(string id) => id is { Length: > 0 and <= MaxThemeId }
        && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
