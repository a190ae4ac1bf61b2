global using Photino.NET;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braneto.Desktop;
using Braneto.Desktop.Protocol;
using Braneto.Desktop.Services;
using Braneto.Linux.Internal;
using Braneto.Shared.File;

namespace Braneto.Linux;

/// <summary>
/// Remembered size and position of the window, so the app opens where it was left.
/// </summary>
internal static class SavedPlacement
{
    // A window restored below this is one the user killed off screen in an earlier session,
    // not one they sized small on purpose.
    private const double MinSavedWidth = 200;
    private const double MinSavedHeight = 150;

    internal sealed record Saved(double X, double Y, double Width, double Height, bool Maximized);

    private static string File => AppPaths.WindowFile;

    public static Saved? Read()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(File));
            return saved is { Width: >= MinSavedWidth, Height: >= MinSavedHeight } ? saved : null;
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is JsonException) { return null; }
    }

    public static void Write(Saved saved)
    {
        try { AppPaths.WriteAtomically(File, JsonSerializer.Serialize(saved)); }
        catch (Exception e) when (Storage.IsFileError(e)) { /* placement is a convenience */ }
    }
}
