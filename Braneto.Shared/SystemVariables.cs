namespace Braneto.Shared;

/// <summary>The Windows environment variables Braneto reads.</summary>
internal static class SystemVariables
{
    public const string Path = "PATH";
    /// <summary>
    /// PATHEXT lists the extensions Windows tries when resolving a bare command name.
    /// </summary>
    public const string PathExt = "PATHEXT";
}
