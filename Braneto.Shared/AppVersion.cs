using System.Reflection;

namespace Braneto.Shared;

/// <summary>The version stamped on a release binary at build time.</summary>
/// <remarks>Read from the assembly version as Major.Minor.Build; the revision is left out.</remarks>
internal static class AppVersion
{
    private const int Parts = 3;
    private const string Unknown = "0.0.0";

    public static string Current { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(Parts) ?? Unknown;
}
