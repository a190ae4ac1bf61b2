using static Braneto.Desktop.SettingChecks;

namespace Braneto.Desktop;

/// <summary>The decision store in one record: the cost ledger, and the snippet state the palette keeps,
/// which biases only the order in which snippets are offered.</summary>
internal sealed record SettingsData
{
    public IReadOnlyDictionary<string, CostDay> CostLedger { get; init; } = new Dictionary<string, CostDay>();
    /// <summary>The placeholder values already answered for each snippet, so each is asked for once.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> SnippetValues { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<string, string>>();
    /// <summary>How many times each snippet has been run, for the palette's use-based order.</summary>
    public IReadOnlyDictionary<string, long> SnippetUsed { get; init; } = new Dictionary<string, long>();

    public SettingsData Normalize()
        => this;
}

internal static class SettingChecks
{
    private const int HexColourLength = 7;
    private const char HexColourMark = '#';

    /// <summary>
    /// Any value not in the list yields the fallback.
    /// </summary>
    public static T OneOf<T>(T value, IReadOnlyList<T> allowed, T fallback)
        => allowed.Contains(value) ? value : fallback;

    /// <summary>
    /// Whitespace-only text becomes null, so blank and absent read the same.
    /// </summary>
    public static string? Trimmed(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Matches only a string of exactly seven characters starting with '#'; null or any other
    /// length fails.
    /// </summary>
    public static bool HasColourShape(string? value)
        => value is [HexColourMark, _, _, _, _, _, _];

    /// <summary>
    /// The shape check runs first, so null never reaches Skip. Either letter case passes: "#1a2B3c"
    /// does, "#12345g" does not.
    /// </summary>
    public static bool IsHexColour(string? value)
        => HasColourShape(value) && value!.Skip(1).All(Uri.IsHexDigit);

    /// <summary>The shape of an environment variable name: non-empty, with no '=' and no NUL character.</summary>
    public static bool IsVariableName(string name)
        => name.Length > 0 && !name.Contains('=') && !name.Contains('\0');
}
