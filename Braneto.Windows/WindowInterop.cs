using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Braneto.Desktop;

/// <summary>
/// The main window's frame, raw user32: the page draws the title bar and the edges, so the window
/// has no caption of its own, and Windows moves and sizes it when the page hands it a drag.
/// </summary>
internal static class WindowInterop
{
    /// <summary>What the window's edge or caption a drag starts on, as WM_NCHITTEST names it.</summary>
    public enum HitTest
    {
        Caption = 2,
        Left = 10,
        Right = 11,
        Top = 12,
        TopLeft = 13,
        TopRight = 14,
        Bottom = 15,
        BottomLeft = 16,
        BottomRight = 17,
    }

    /// <summary>The page's edge names (<see cref="Messaging.ResizeEdges"/>) as the hit tests that size the window from them.</summary>
    public static IReadOnlyDictionary<string, HitTest> EdgeHitTests { get; } = new Dictionary<string, HitTest>
    {
        [Messaging.ResizeEdges.North] = HitTest.Top,
        [Messaging.ResizeEdges.South] = HitTest.Bottom,
        [Messaging.ResizeEdges.East] = HitTest.Right,
        [Messaging.ResizeEdges.West] = HitTest.Left,
        [Messaging.ResizeEdges.NorthWest] = HitTest.TopLeft,
        [Messaging.ResizeEdges.NorthEast] = HitTest.TopRight,
        [Messaging.ResizeEdges.SouthWest] = HitTest.BottomLeft,
        [Messaging.ResizeEdges.SouthEast] = HitTest.BottomRight,
    };

    /// <summary>The theme's background, painted where the window is uncovered before WPF draws, so a
    /// resize or the first frame shows the theme rather than white.</summary>
    public static string Background { get; set; } = "#000000";

    /// <summary>Takes the caption and the frame away but keeps the window a normal one, so snapping,
    /// the taskbar and maximizing still work; maximized, it fills the monitor's work area exactly.</summary>
    public static void UseCustomChrome(Window window)
    {
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(Hook);
    }

    /// <summary>Shows the window in its last normal or maximized state if it was minimized.</summary>
    public static void Restore(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
    }

    /// <summary>Lets Windows run the move or the resize as if the mouse had gone down on the frame.</summary>
    public static void BeginNonClientDrag(Window window, HitTest test)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The page's view holds the mouse; the frame can only take the drag once it lets go.
        ReleaseCapture();
        GetCursorPos(out var at);
        PostMessage(handle, WM_NCLBUTTONDOWN, (nint)test, (at.X & LowWord) | (at.Y & LowWord) << 16);
    }

    private static nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_GETMINMAXINFO:
                FitMaximized(hwnd, lParam);
                break;
            case WM_ERASEBKGND:
                handled = PaintBackground(hwnd, wParam);
                return handled ? 1 : 0;
        }
        return 0;
    }

    /// <summary>A window without a frame would otherwise maximize over the taskbar and past the
    /// monitor's edges; this keeps it to the work area of the monitor it is on.</summary>
    private static void FitMaximized(nint hwnd, nint lParam)
    {
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return;
        var limits = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        limits.ptMaxPosition = new POINT
        {
            X = info.rcWork.Left - info.rcMonitor.Left,
            Y = info.rcWork.Top - info.rcMonitor.Top,
        };
        limits.ptMaxSize = new POINT
        {
            X = info.rcWork.Right - info.rcWork.Left,
            Y = info.rcWork.Bottom - info.rcWork.Top,
        };
        Marshal.StructureToPtr(limits, lParam, false);
    }

    private static bool PaintBackground(nint hwnd, nint dc)
    {
        var color = System.Drawing.ColorTranslator.FromHtml(Background);
        var brush = CreateSolidBrush((uint)(color.R | color.G << 8 | color.B << 16));
        if (brush == 0) return false;
        try
        {
            GetClientRect(hwnd, out var client);
            return FillRect(dc, ref client, brush) != 0;
        }
        finally
        {
            DeleteObject(brush);
        }
    }

    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int SW_RESTORE = 9;
    private const int MONITOR_DEFAULTTONEAREST = 2;
    private const int LowWord = 0xFFFF;

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)] private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO
    {
        public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public int dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern int FillRect(nint dc, ref RECT rect, nint brush);

    [DllImport("gdi32.dll")]
    private static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint gdiObject);
}
