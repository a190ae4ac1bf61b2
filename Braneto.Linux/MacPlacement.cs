using System.Runtime.Versioning;

namespace Braneto.Linux;

/// <summary>
/// Keeps the main window's frame across runs on macOS, in the same file as on Linux (<see cref="SavedPlacement"/>),
/// in Cocoa's screen points. A saved frame whose title bar would show on no screen is not restored.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacPlacement
{
    /// <summary>How far below a window's top edge its title bar is grabbed.</summary>
    private const double TitleBarDepth = 20;

    /// <summary>Puts the window where it was left, and fills the screen again where it was maximized.</summary>
    public static void Restore(nint window)
    {
        if (SavedPlacement.Read() is not { } saved)
        {
            return;
        }

        var frame = new MacObjC.Rect(saved.X, saved.Y, saved.Width, saved.Height);
        if (TitleBarShows(frame))
        {
            MacObjC.SetFrame(window, frame);
        }

        if (saved.Maximized)
        {
            MacWindows.ToggleMaximized(window);
        }
    }

    /// <summary>Writes the window's frame; <paramref name="restore"/>, where given, is the frame of a maximized window
    /// from before it was maximized, and is the one kept.</summary>
    public static void Save(nint window, MacObjC.Rect? restore)
    {
        if (window == nint.Zero)
        {
            return;
        }

        var frame = restore ?? MacObjC.SendRect(window, "frame");
        SavedPlacement.Write(new SavedPlacement.Saved(frame.X, frame.Y, frame.Width, frame.Height, restore is not null));
    }

    /// <summary>Whether the point just below the middle of the frame's top edge lies on some screen's visible frame.</summary>
    public static bool TitleBarShows(MacObjC.Rect frame)
    {
        var x = frame.X + frame.Width / 2;
        var y = frame.Y + frame.Height - TitleBarDepth;
        var screens = MacObjC.Send(MacObjC.Class("NSScreen"), "screens");
        for (nint index = 0, count = MacObjC.Send(screens, "count"); index < count; index++)
        {
            var area = MacObjC.SendRect(MacObjC.Send(screens, "objectAtIndex:", index), "visibleFrame");
            if (x >= area.X && x < area.X + area.Width && y >= area.Y && y < area.Y + area.Height)
            {
                return true;
            }
        }

        return false;
    }
}
