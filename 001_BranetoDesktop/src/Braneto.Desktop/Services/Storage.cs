namespace Braneto.Desktop.Services;

/// <summary>Local file I/O failures worth handling at the callers.</summary>
internal static class Storage
{
    /// <summary>Whether the exception is a local file I/O failure.</summary>
    public static bool IsFileError(Exception e) =>
        e is IOException or UnauthorizedAccessException;
}
