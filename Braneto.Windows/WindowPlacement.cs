/*
 * Works out where the main window opens, and records where it was when it closes. Plan reads the
 * saved JSON rectangle, finds the monitor nearest to it, and fits the rectangle into that
 * monitor's work area at that monitor's DPI. With nothing saved, Plan centres a DPI-scaled default
 * on the primary monitor. Restore applies the plan through SetWindowPlacement while the window is
 * still hidden, so it needs a window handle but must run before Show. Save reads the placement
 * back on close; Read and Write swallow file errors, so a bad or missing file only means the
 * default placement.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;

namespace Braneto.Desktop;

/// <summary>
/// Chooses the main window's placement before Show(), then records it on close.
/// Placement is kept in physical pixels; the window's minimum size is scaled by the
/// monitor's DPI and the rectangle is kept inside that monitor's work area.
/// The first run never maximizes.
/// </summary>
internal static class WindowPlacement
{
    public sealed record Saved(
        int Left, int Top, int Right, int Bottom, bool Maximized);

    public sealed record Target(
        Int32Rect Normal, bool Maximized, Int32Rect WorkArea, double Scale)
    {
        /// <summary>
        /// A maximized window fills the work area instead of its normal rectangle, which is still
        /// kept so un-maximizing returns there.
        /// </summary>
        public Int32Rect Final => Maximized ? WorkArea : Normal;
    }

    private const int SW_HIDE = 0, SW_SHOWMINIMIZED = 2, SW_SHOWMAXIMIZED = 3;
    private const int WPF_RESTORETOMAXIMIZED = 2;
    private const int MONITOR_DEFAULTTONEAREST = 2, MONITOR_DEFAULTTOPRIMARY = 1;

    // 1180x720 was tuned for 96 DPI. Keep its logical size on scaled or 4K screens.
    private const int FirstWidth = 1180, FirstHeight = 720;
    /// <summary>
    /// Read rejects saved rectangles smaller than this, so a collapsed or damaged record falls back
    /// to the first-run placement.
    /// </summary>
    private const int MinSavedWidth = 200, MinSavedHeight = 150;
    private const double NoScale = 1;

    public static string File { get; } = Path.Combine(AppPaths.DataDirectory, "window.json");

    public static Target Plan(Size minimum, string? file = null)
    {
        var saved = Read(file ?? File);
        if (saved is not null)
        {
            var normal = new RECT
            {
                Left = saved.Left, Top = saved.Top,
                Right = saved.Right, Bottom = saved.Bottom,
            };
            // The monitor is chosen from the saved rectangle itself, so a window saved on a second
            // screen reopens there; if that screen is gone, the nearest remaining monitor is used
            // and OnScreen pulls the rectangle onto it.
            var (work, scale) = Monitor(MonitorFromRect(ref normal,
                MONITOR_DEFAULTTONEAREST));
            return new(OnScreen(normal, work, minimum, scale), saved.Maximized, work, scale);
        }

        // The point (0,0) lies on the primary monitor, and the flag falls back to it anyway. At
        // 144 DPI the factor is 1.5, giving 1770x1080, each side capped by the work area.
        var (primary, factor) = Monitor(MonitorFromPoint(new(), MONITOR_DEFAULTTOPRIMARY));
        var width = Math.Min((int)Math.Round(FirstWidth * factor), primary.Width);
        var height = Math.Min((int)Math.Round(FirstHeight * factor), primary.Height);
        // Centred with integer halves: a 1920x1040 work area at scale 1 gives 1180x720 placed at
        // (370, 160).
        return new(new(
            primary.X + (primary.Width - width) / 2,
            primary.Y + (primary.Height - height) / 2, width, height),
            false, primary, factor);
    }

    /// Keeps WPF's visible edge on the saved work area and its minimum size possible.
    private static Int32Rect OnScreen(
        RECT r, Int32Rect work, Size minimum, double scale)
    {
        // Width is raised to the scaled minimum, then capped at the work area width, so Clamp
        // below always gets min ≤ max. Example: a 400-DIP minimum at scale 1.5 lifts a 500-pixel
        // width to 600, and in a 1920-wide area a left edge of 1800 then clamps to 1320.
        var width = Math.Min(Math.Max(r.Right - r.Left,
            (int)Math.Ceiling(minimum.Width * scale)), work.Width);
        var height = Math.Min(Math.Max(r.Bottom - r.Top,
            (int)Math.Ceiling(minimum.Height * scale)), work.Height);
        var left = Math.Clamp(r.Left, work.X, work.X + work.Width - width);
        var top = Math.Clamp(r.Top, work.Y, work.Y + work.Height - height);
        return new(left, top, width, height);
    }

    /// Placement arrives in physical pixels; WPF public properties are in DIPs. The
    /// caller applies it after SourceInitialized and before Show.
    public static void Restore(Window window, Target target)
    {
        var normal = target.Normal;
        // SW_HIDE keeps the window invisible while its normal rectangle is set, so the caller's
        // later Show draws it once in the right place.
        var placement = new WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<WINDOWPLACEMENT>(),
            showCmd = SW_HIDE,
            rcNormalPosition = new()
            {
                Left = normal.X, Top = normal.Y,
                Right = normal.X + normal.Width, Bottom = normal.Y + normal.Height,
            },
        };
        SetWindowPlacement(
            new WindowInteropHelper(window).Handle, ref placement);
        // Maximizing goes through WPF after the normal rectangle is set, so restoring down returns
        // to Normal.
        if (target.Maximized) window.WindowState = WindowState.Maximized;
    }

    public static void Save(Window window, string? file = null)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        // Without a handle, or if Win32 fails, nothing is written and the last saved placement
        // stays.
        if (handle == IntPtr.Zero || !GetWindowPlacement(handle, ref placement)) return;
        // A window minimized from maximized reports SW_SHOWMINIMIZED with the restore-to-maximized
        // flag; it counts as maximized, so it reopens maximized rather than minimized.
        var maximized = placement.showCmd == SW_SHOWMAXIMIZED ||
            (placement.showCmd == SW_SHOWMINIMIZED &&
             (placement.flags & WPF_RESTORETOMAXIMIZED) != 0);
        var n = placement.rcNormalPosition;
        // Only the normal rectangle is stored, so a maximized window still remembers the size it
        // returns to.
        Write(file ?? File, new(n.Left, n.Top, n.Right, n.Bottom, maximized));
    }

    public static Saved? Read(string file)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(file));
            // A JSON null deserializes to null and, like a rectangle under the minimum size,
            // yields null.
            return saved is not null &&
                saved.Right - saved.Left >= MinSavedWidth &&
                saved.Bottom - saved.Top >= MinSavedHeight
                ? saved
                : null;
        }
        catch (Exception e) when (Braneto.Desktop.Services.Storage.IsFileError(e) ||
            e is JsonException) { return null; }
    }

    public static void Write(string file, Saved saved)
    {
        // Errors that Storage.IsFileError accepts are dropped, so a failed write loses only this
        // placement.
        try
        {
            AppPaths.WriteAtomically(file, JsonSerializer.Serialize(saved));
        }
        catch (Exception e) when (Braneto.Desktop.Services.Storage.IsFileError(e)) { }
    }

    private static (Int32Rect WorkArea, double Scale) Monitor(IntPtr monitor)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref info);
        var r = info.rcWork;
        // Type 0 asks for the effective DPI; 96 DPI is scale 1, so 144 gives 1.5. If the call
        // fails, the scale stays 1.
        double scale = GetDpiForMonitor(monitor, 0, out var x, out _) == 0
            ? x / 96.0 : NoScale;
        // Win32 edges become an origin plus width and height.
        return (new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), scale);
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)] private struct WINDOWPLACEMENT
    {
        public int length, flags, showCmd;
        public POINT ptMinPosition, ptMaxPosition;
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public int dwFlags;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowPlacement(
        IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPlacement(
        IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref RECT rect, int flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT point, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type,
        out uint dpiX, out uint dpiY);
}
