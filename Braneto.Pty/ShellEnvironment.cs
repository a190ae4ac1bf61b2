/*
 * Copies this process' environment into a dictionary sorted and keyed by the given comparer, lets
 * the caller adjust it, then applies the overrides, so an override wins over both the inherited
 * value and any adjustment.
 */
namespace Braneto.Pty;

/// <summary>Builds the environment a shell is launched with: this process', plus the overrides.</summary>
public static class ShellEnvironment
{
    public static SortedDictionary<string, string> Merge
    (
        IReadOnlyDictionary<string, string?>? overrides,
        StringComparer names,
        Action<SortedDictionary<string, string>>? adjust = null
    )
    {
        var result = new SortedDictionary<string, string>(names);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            result[(string) entry.Key] = (string?) entry.Value ?? "";

        adjust?.Invoke(result);

        foreach (var (name, value) in overrides ?? new Dictionary<string, string?>())
        {
            // A null or empty override deletes the name, and removing a name that is absent does
            // nothing.
            if (string.IsNullOrEmpty(value)) result.Remove(name);
            else result[name] = value;
        }

        return result;
    }
}
