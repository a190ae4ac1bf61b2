using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Braneto.Desktop.Messaging;

namespace Braneto.Linux;

/// <summary>
/// What Photino does not do for its window on Linux, done through GTK's own C library: the program's name, the X11
/// backend, finding the GTK window Photino made, and the moves and resizes the page starts from its own title bar.
/// </summary>
[SupportedOSPlatform("linux")]
static class GtkWindow
{
    const string Gtk = "libgtk-3.so.0";
    const string Gdk = "libgdk-3.so.0";
    const string GLib = "libglib-2.0.so.0";
    const string GObject = "libgobject-2.0.so.0";
    const string WebKit = "libwebkit2gtk-4.1.so.0";

    /// <summary>GTK_WINDOW_TOPLEVEL, as against a popup such as a menu or a tooltip.</summary>
    const int Toplevel = 0;

    /// <summary>The mouse button a move or resize follows.</summary>
    const int LeftButton = 1;

    /// <summary>The GType name of Photino's web view.</summary>
    const string WebViewType = "WebKitWebView";

    /// <summary>The GdkWindowEdge of each edge the page names.</summary>
    static readonly Dictionary<string, int> Edges = new()
    {
        [ResizeEdges.NorthWest] = 0,
        [ResizeEdges.North] = 1,
        [ResizeEdges.NorthEast] = 2,
        [ResizeEdges.West] = 3,
        [ResizeEdges.East] = 4,
        [ResizeEdges.SouthWest] = 5,
        [ResizeEdges.South] = 6,
        [ResizeEdges.SouthEast] = 7,
    };

    static bool _x11;

    /// <summary>
    /// Names the program before GTK starts: <paramref name="program"/> is the window class the desktop matches to
    /// the launcher's entry (and so its icon), <paramref name="name"/> the name it shows.
    /// </summary>
    public static void SetProgramName(string program, string name)
    {
        g_set_prgname(program);
        g_set_application_name(name);
    }

    /// <summary>Has GTK open its windows on X11 (through XWayland in a Wayland session); before GTK starts.</summary>
    public static void UseX11()
    {
        gdk_set_allowed_backends("x11");
        _x11 = true;
    }

    /// <summary>
    /// Whether the window manager puts a window where it asks to be: X11's do, while under Wayland a window can't
    /// place itself. GTK takes Wayland where a Wayland display is there, unless it is told to use X11.
    /// </summary>
    public static bool PlacesWindows =>
        _x11
        || Environment.GetEnvironmentVariable("GDK_BACKEND") is { } backend && backend.StartsWith("x11", StringComparison.Ordinal)
        || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>
    /// Photino's GTK window: the top-level window holding a web view that isn't one of the detached windows. Null
    /// where there is none. On the GTK thread.
    /// </summary>
    public static nint? Find()
    {
        var list = gtk_window_list_toplevels();
        try
        {
            // A GList node is its data, then the next node.
            for (var node = list; node != nint.Zero; node = Marshal.ReadIntPtr(node, nint.Size))
            {
                var window = Marshal.ReadIntPtr(node);
                if (gtk_window_get_window_type(window) == Toplevel && !DetachedWindows.Contains(window)
                    && IsWebView(gtk_bin_get_child(window)))
                {
                    return window;
                }
            }

            return null;
        }
        finally
        {
            g_list_free(list);
        }
    }

    /// <summary>Lets the window manager move the window with the pointer, as a drag on a title bar does.</summary>
    public static void BeginMove(nint window)
    {
        Pointer(out var x, out var y);
        gtk_window_begin_move_drag(window, LeftButton, x, y, gtk_get_current_event_time());
    }

    /// <summary>Lets the window manager resize the window by <paramref name="edge"/> with the pointer.</summary>
    public static void BeginResize(string edge, nint window)
    {
        if (!Edges.TryGetValue(edge, out var gdkEdge))
        {
            return;
        }

        Pointer(out var x, out var y);
        gtk_window_begin_resize_drag(window, gdkEdge, LeftButton, x, y, gtk_get_current_event_time());
    }

    /// <summary>
    /// Makes the window and its web view draw no background of their own, so that the page's own, rounded at its
    /// corners, is all there is. Before the window is first shown.
    /// </summary>
    public static void ClearBackground(nint window)
    {
        var visual = gdk_screen_get_rgba_visual(gtk_widget_get_screen(window));
        if (visual != nint.Zero)
        {
            gtk_widget_set_visual(window, visual);
        }

        gtk_widget_set_app_paintable(window, 1);
        var view = gtk_bin_get_child(window);
        if (IsWebView(view))
        {
            var clear = new GdkRgba();
            webkit_web_view_set_background_color(view, ref clear);
        }
    }

    static bool IsWebView(nint widget) =>
        widget != nint.Zero && Marshal.PtrToStringUTF8(g_type_name_from_instance(widget)) == WebViewType;

    /// <summary>Where the pointer is on the screen.</summary>
    static void Pointer(out int x, out int y)
    {
        var pointer = gdk_seat_get_pointer(gdk_display_get_default_seat(gdk_display_get_default()));
        gdk_device_get_position(pointer, out _, out x, out y);
    }

    /// <summary>A colour as GDK takes it; all zeros is transparent.</summary>
    struct GdkRgba
    {
        public double Red, Green, Blue, Alpha;
    }

    [DllImport(GLib)]
    static extern void g_set_prgname([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GLib)]
    static extern void g_set_application_name([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GLib)]
    static extern void g_list_free(nint list);

    [DllImport(GObject)]
    static extern nint g_type_name_from_instance(nint instance);

    [DllImport(Gdk)]
    static extern void gdk_set_allowed_backends([MarshalAs(UnmanagedType.LPUTF8Str)] string backends);

    [DllImport(Gdk)]
    static extern nint gdk_display_get_default();

    [DllImport(Gdk)]
    static extern nint gdk_display_get_default_seat(nint display);

    [DllImport(Gdk)]
    static extern nint gdk_seat_get_pointer(nint seat);

    [DllImport(Gdk)]
    static extern void gdk_device_get_position(nint device, out nint screen, out int x, out int y);

    [DllImport(Gdk)]
    static extern nint gdk_screen_get_rgba_visual(nint screen);

    [DllImport(Gtk)]
    static extern nint gtk_window_list_toplevels();

    [DllImport(Gtk)]
    static extern int gtk_window_get_window_type(nint window);

    [DllImport(Gtk)]
    static extern nint gtk_bin_get_child(nint bin);

    [DllImport(Gtk)]
    static extern uint gtk_get_current_event_time();

    [DllImport(Gtk)]
    static extern void gtk_window_begin_move_drag(nint window, int button, int rootX, int rootY, uint timestamp);

    [DllImport(Gtk)]
    static extern void gtk_window_begin_resize_drag(nint window, int edge, int button, int rootX, int rootY,
        uint timestamp);

    [DllImport(Gtk)]
    static extern nint gtk_widget_get_screen(nint widget);

    [DllImport(Gtk)]
    static extern void gtk_widget_set_visual(nint widget, nint visual);

    [DllImport(Gtk)]
    static extern void gtk_widget_set_app_paintable(nint widget, int paintable);

    [DllImport(WebKit)]
    static extern void webkit_web_view_set_background_color(nint view, ref GdkRgba color);
}
