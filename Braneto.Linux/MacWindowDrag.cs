using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Braneto.Desktop.Messaging;

namespace Braneto.Linux;

/// <summary>
/// Moving and resizing a borderless window on macOS, which has no title bar or edges of its own to drag: the window
/// follows the mouse until its button is let go. The page says where the drag began (its own title bar or edge).
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWindowDrag
{
    /// <summary>How often the mouse is looked at during a drag: about a frame at 120 Hz.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(8);

    /// <summary>The height of the page's own title bar at 100%, in points.</summary>
    private const double TitleBarHeight = 36;

    /// <summary>The left mouse button's bit in NSEvent's pressedMouseButtons.</summary>
    private const nint LeftButton = 1;

    /// <summary>"c@:@": answers a BOOL, and takes the event.</summary>
    private const string BoolWithObject = "c@:@";

    private static readonly FirstMouse OnFirstMouse = AcceptsFirstMouse;
    private static Func<double>? _zoom;

    /// <summary>
    /// Lets a click on the page's title bar in a window that isn't in front start a drag at once, as a click on a
    /// native title bar does, rather than only bring the window forward. <paramref name="zoom"/> is the page's zoom,
    /// which its title bar scales with.
    /// </summary>
    public static void TakeFirstClickOnTitleBar(Func<double> zoom)
    {
        _zoom = zoom;
        MacObjC.AddMethod(MacObjC.Class("WKWebView"), "acceptsFirstMouse:", OnFirstMouse, BoolWithObject);
    }

    /// <summary>Moves the window with the mouse; <paramref name="done"/> runs once the button is let go.</summary>
    public static void BeginMove(nint window, Action<Action> onMain, Action done) =>
        Follow(window, onMain, done, (start, dx, dy) => start with { X = start.X + dx, Y = start.Y + dy });

    /// <summary>Resizes the window by <paramref name="edge"/> with the mouse, no smaller than <paramref name="minimum"/>;
    /// <paramref name="done"/> runs once the button is let go.</summary>
    public static void BeginResize(nint window, string edge, Size minimum, Action<Action> onMain, Action done) =>
        Follow(window, onMain, done, (start, dx, dy) => Resized(start, edge, dx, dy, minimum));

    /// <summary>
    /// The frame after the mouse moved by (<paramref name="dx"/>, <paramref name="dy"/>) from where the resize began.
    /// Cocoa's y grows upwards, so the top edge moves the height and the bottom edge the origin.
    /// </summary>
    private static MacObjC.Rect Resized(MacObjC.Rect start, string edge, double dx, double dy, Size minimum)
    {
        double x = start.X, y = start.Y, width = start.Width, height = start.Height;
        if (edge.Contains(ResizeEdges.East))
        {
            width = Math.Max(minimum.Width, start.Width + dx);
        }

        if (edge.Contains(ResizeEdges.West))
        {
            width = Math.Max(minimum.Width, start.Width - dx);
            x = start.X + start.Width - width;
        }

        if (edge.Contains(ResizeEdges.North))
        {
            height = Math.Max(minimum.Height, start.Height + dy);
        }

        if (edge.Contains(ResizeEdges.South))
        {
            height = Math.Max(minimum.Height, start.Height - dy);
            y = start.Y + start.Height - height;
        }

        return new MacObjC.Rect(x, y, width, height);
    }

    /// <summary>Sets the window's frame from the mouse's travel on the main thread, each tick until the button is up.</summary>
    private static void Follow(nint window, Action<Action> onMain, Action done,
        Func<MacObjC.Rect, double, double, MacObjC.Rect> frameAfter)
    {
        var start = MacObjC.SendRect(window, "frame");
        var from = Mouse();
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Tick);
            var held = true;
            while (held && await timer.WaitForNextTickAsync().ConfigureAwait(false))
            {
                onMain(() =>
                {
                    held = (MacObjC.Send(MacObjC.Class("NSEvent"), "pressedMouseButtons") & LeftButton) != 0;
                    var now = Mouse();
                    MacObjC.SetFrame(window, frameAfter(start, now.X - from.X, now.Y - from.Y));
                });
            }

            done();
        });
    }

    /// <summary>Where the mouse is, in screen points.</summary>
    private static MacObjC.Point Mouse() => MacObjC.SendPoint(MacObjC.Class("NSEvent"), "mouseLocation");

    /// <summary>
    /// <c>acceptsFirstMouse:</c> for the web view: yes for a click within the page's title bar, at the top of the
    /// view, and no elsewhere.
    /// </summary>
    private static bool AcceptsFirstMouse(nint self, nint selector, nint mouseEvent)
    {
        var height = MacObjC.SendRect(self, "bounds").Height;
        var click = MacObjC.SendPoint(mouseEvent, "locationInWindow");
        return click.Y >= height - TitleBarHeight * (_zoom?.Invoke() ?? 1);
    }

    /// <summary>The native signature of <c>acceptsFirstMouse:</c>.</summary>
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool FirstMouse(nint self, nint selector, nint mouseEvent);
}
