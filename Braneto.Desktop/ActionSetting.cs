namespace Braneto.Desktop;

/// <summary>An action shortcut: a target to run, optionally bound to a key or shown in the menu.</summary>
internal sealed record ActionSetting(string Id, string Name, string Target, string? Arguments = null, string? Shortcut = null, bool Menu = false, bool Enabled = true);
