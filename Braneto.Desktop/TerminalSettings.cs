/*
 * Holds the terminal's font, cursor, scrollback, rendering, clipboard, autocomplete, link and
 * status-bar preferences as an immutable record whose property initializers supply the defaults.
 * Normalize returns a copy with blank, unlisted or out-of-range values brought back into bounds.
 */
namespace Braneto.Desktop;

internal sealed record TerminalSettings
{
    public const string DefaultFont = "Consolas";
    public const double DefaultFontSize = 14;
    /// <summary>
    /// The Min and Max bounds are used by Normalize, which clamps a value outside them to the
    /// nearest end instead of rejecting it.
    /// </summary>
    public const double MinFontSize = 8;
    public const double MaxFontSize = 32;
    public const double DefaultLineHeight = 1.2;
    private const double MinLineHeight = 1;
    private const double MaxLineHeight = 2;
    /// <summary>
    /// Decimal places kept in LineHeight, so 1.26 becomes 1.3.
    /// </summary>
    private const int LineHeightDigits = 1;
    public const int DefaultScrollback = 10000;
    private const int MinScrollback = 1000;
    public const int MaxScrollback = 50000;

    public string FontFamily { get; init; } = DefaultFont;
    public double FontSize { get; init; } = DefaultFontSize;
    public string CursorStyle { get; init; } = "bar";
    public bool CursorBlink { get; init; } = true;
    public double LineHeight { get; init; } = DefaultLineHeight;
    public int Scrollback { get; init; } = DefaultScrollback;
    public string TextSmoothing { get; init; } = "grayscale";
    public bool GpuRendering { get; init; } = true;
    public bool InlineImages { get; init; } = true;
    public bool ProgramClipboard { get; init; } = true;
    public bool CopyOnSelect { get; init; }
    public bool Autocomplete { get; init; } = true;
    public bool AutocompleteScreenWords { get; init; } = true;
    public string LinkClick { get; init; } = "ctrl";
    /// <summary>
    /// Colors has no initializer, so it is null unless set. Normalize passes it through
    /// SettingChecks.Trimmed.
    /// </summary>
    public string Colors { get; init; }
    // Show the localhost-ports strip below the tab bar.
    public bool Ports { get; init; } = true;
    public bool StatusBar { get; init; } = true;
    public bool StatusContext { get; init; } = true;
    public bool StatusFiveHour { get; init; } = true;
    public bool StatusWeek { get; init; } = true;
    public bool StatusMeters { get; init; } = true;
    // Recolor the agent text (not the bars) to the rate-limit state: calm, close to a limit, or over it.
    public bool StatusStateColor { get; init; }

    /// <summary>
    /// Builds a changed copy with a with expression and leaves this instance untouched. Boolean
    /// settings are copied as they are. Numbers are rounded before clamping, so FontSize 40.6
    /// becomes 41 and then 32, LineHeight 2.36 becomes 2.4 and then 2, and Scrollback 0 becomes
    /// 1000. A whitespace-only FontFamily falls back to DefaultFont, and any other value is
    /// trimmed.
    /// </summary>
    public TerminalSettings Normalize() => this with
    {
        FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? DefaultFont : FontFamily.Trim(),
        FontSize = Math.Clamp(Math.Round(FontSize), MinFontSize, MaxFontSize),
        CursorStyle = SettingChecks.OneOf(CursorStyle, SettingValues.CursorStyle.All, "bar"),
        LineHeight = Math.Clamp(Math.Round(LineHeight, LineHeightDigits), MinLineHeight, MaxLineHeight),
        Scrollback = Math.Clamp(Scrollback, MinScrollback, MaxScrollback),
        TextSmoothing = SettingChecks.OneOf(TextSmoothing, SettingValues.TextSmoothing.All, "grayscale"),
        LinkClick = SettingChecks.OneOf(LinkClick, SettingValues.LinkClick.All, "ctrl"),
        Colors = SettingChecks.Trimmed(Colors),
    };
}
