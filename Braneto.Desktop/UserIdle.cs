using System.Runtime.InteropServices;

namespace Braneto.Desktop;

/// <summary>How long since the user last touched this computer's keyboard or mouse — what says
/// whether they are still in front of it. Null where the system won't say.</summary>
internal static class UserIdle
{
    private const string User32 = "user32.dll";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string X11 = "libX11.so.6";
    private const string ScreenSaver = "libXss.so.1";

    /// <summary>kCGEventSourceStateCombinedSessionState, and kCGAnyInputEventType.</summary>
    private const int CombinedSession = 0;
    private const uint AnyInput = uint.MaxValue;

    private static readonly Lock XLock = new();
    private static nint _display;
    private static bool _noX;

    public static TimeSpan? Since()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return Windows();
            if (OperatingSystem.IsMacOS()) return TimeSpan.FromSeconds(CGEventSourceSecondsSinceLastEventType(CombinedSession, AnyInput));
            if (OperatingSystem.IsLinux()) return Linux();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return null;
    }

    private static TimeSpan? Windows()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return null;
        // Both are milliseconds since boot, and wrap alike after 49.7 days.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    /// <summary>The X server's screen-saver idle time. One display, opened once and kept: Xlib is
    /// not safe across threads, so every use is under one lock.</summary>
    private static TimeSpan? Linux()
    {
        lock (XLock)
        {
            if (_noX) return null;
            if (_display == 0)
            {
                // Nothing to ask until shown otherwise — a missing library throws out of here.
                _noX = true;
                _display = XOpenDisplay(0);
                // Without the extension the query is an X error, which ends the process.
                if (_display == 0 || !XScreenSaverQueryExtension(_display, out _, out _)) return null;
                _noX = false;
            }

            var info = new ScreenSaverInfo();
            return XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), ref info) == 0
                ? null
                : TimeSpan.FromMilliseconds(info.Idle);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    /// <summary>XScreenSaverInfo: the window and the masks are C longs.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenSaverInfo
    {
        public nuint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle;
        public nuint EventMask;
    }

    [DllImport(User32)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport(ApplicationServices)]
    private static extern double CGEventSourceSecondsSinceLastEventType(int source, uint eventType);

    [DllImport(X11)]
    private static extern nint XOpenDisplay(nint name);

    [DllImport(X11)]
    private static extern nuint XDefaultRootWindow(nint display);

    [DllImport(ScreenSaver)]
    private static extern bool XScreenSaverQueryExtension(nint display, out int eventBase, out int errorBase);

    [DllImport(ScreenSaver)]
    private static extern int XScreenSaverQueryInfo(nint display, nuint drawable, ref ScreenSaverInfo info);
}
