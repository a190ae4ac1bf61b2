namespace Braneto.Desktop.Services;

/// <summary>Local file I/O failures worth handling at the callers.</summary>
internal static class Storage
{
    /// <summary>Whether the exception is a local file I/O failure.</summary>
    public static bool IsFileError(Exception e) =>
        e is IOException or UnauthorizedAccessException;

    /// <summary>Does the work; a file error is logged rather than thrown, and the caller goes on.</summary>
    public static void Try(Action work)
    {
        try { work(); }
        catch (Exception e) when (IsFileError(e))
        {
            Console.Error.WriteLine($"braneto: {e.Message}");
        }
    }
}
