namespace Braneto.Desktop;

/// <summary>The colours of the application window for a theme: background, frame, text and accent.
/// <see cref="Light"/> tells whether the theme is a light one.</summary>
internal sealed record ThemeWindowColors(string Background, string Frame, string Text, string Accent, bool Light);
