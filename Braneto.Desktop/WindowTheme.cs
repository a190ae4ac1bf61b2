using Braneto.Desktop.Services;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop;

/// <summary>
/// The window colours: the saved palette for a chosen preset, or the constant
/// default for the system theme (which follows Windows instead of a picker).
/// Resolution happens when the palette is read, so live system theme changes
/// land without a settings change.
/// </summary>
internal sealed class WindowTheme
{
    /// <summary>
    /// The final flag marks this palette as light.
    /// </summary>
    private static readonly ThemeWindowColors LightPalette =
        new("#F3F3F5", "#D4D4DA", "#1D1D22", "#6D5CF0", true);

    private static readonly ThemeWindowColors DarkPalette =
        new("#000000", "#262626", "#E6E6E6", "#8B7BFF", false);

    private ISettingsStore settings;
    private ISystemTheme system;

    public WindowTheme(ISettingsStore settings, ISystemTheme system)
    {
        this.settings = settings;
        this.system = system;
    }

    /// <summary>The current window palette, resolved against the live system theme.</summary>
    public ThemeWindowColors Palette { get {
        var settings = this.settings.Current;
        // Reading the snapshot once keeps the theme and the saved palette consistent within a
        // single read.
        var chosen = settings.UiState.WindowColors;
        // "system" always ignores the saved palette. With no saved palette, an unrecognised theme
        // name falls through IsLight to false and gets the dark palette.
        return settings.Interface.Theme == "system" || chosen == null
            ? IsLight(settings.Interface.Theme, chosen) ? LightPalette : DarkPalette
            : chosen;
    } }

    /// <summary>Whether the named theme is light. "system" follows Windows; the
    /// saved flag only matters for a hand-edited theme name that is not a preset.</summary>
    private bool IsLight(string theme, ThemeWindowColors? chosen) => theme switch
    {
        "light" => true,
        "system" => system.PrefersLight,
        "dark" => false,
        _ => chosen?.Light == true,
    };
}
