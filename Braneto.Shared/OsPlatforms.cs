namespace Braneto.Shared;

/// <summary>The platform names a system-information answer reports.</summary>
internal static class OsPlatforms
{
    /// <summary>Microsoft Windows.</summary>
    public const string Windows = "windows";
}
