namespace Braneto.Desktop;

/// <summary>One day's spend in <c>state/settings.yaml</c>: the total, and optionally the sub-totals by week in <see cref="Ws"/>.
/// <c>null</c> is a day said as its total alone.</summary>
internal sealed record CostDay(double Total, IReadOnlyDictionary<string, double>? Ws = null);

/// <summary>One re-runnable command in <c>state/settings.yaml</c>: a name for the palette and a command to run,
/// optionally a one-line description, and whether Enter is pressed after it. <c>id</c> is the stable handle;
/// <c>name</c> is what it is called, and may be edited.</summary>
internal sealed record SnippetSetting(string Id, string Name, string Command, string? Description = null, bool Enter = true);

/// <summary>One environment in <c>state/settings.yaml</c>: a label, a colour, and patterns that match a directory.</summary>
internal sealed record EnvironmentSetting(string Id, string Label, string Color, IReadOnlyList<string>? Patterns = null);

/// <summary>One trigger in <c>state/settings.yaml</c>: when a pattern matches, the chosen action runs.
/// <c>Color</c> is the colour a highlight paints.</summary>
internal sealed record TriggerSetting(string Id, string Pattern,
    string Action = "highlight", string Scope = "all", bool Enabled = true,
    string? Name = null, string? Color = null, bool CaseSensitive = false);
