namespace Braneto.Pty;

/// <summary>
/// The block CreateProcessW wants in place of its own environment: NAME=value pairs, each
/// ending in a NUL, with one more NUL at the end.
///
/// Names are case-insensitive: a different case replaces the variable rather than adding another one.
/// </summary>
public static class EnvironmentBlock
{
    public static string Build(IReadOnlyDictionary<string, string?>? overrides)
    {
        var block = new System.Text.StringBuilder();
        // Merging with OrdinalIgnoreCase makes a differently cased override replace the inherited
        // name instead of adding a second entry.
        foreach (var (name, value) in ShellEnvironment.Merge(overrides, StringComparer.OrdinalIgnoreCase))
            block.Append(name).Append('=').Append(value).Append('\0');

        // Each pair already ends in a NUL. This one more NUL marks the end of the block.
        return block.Append('\0').ToString();
    }
}
