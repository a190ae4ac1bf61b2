using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Photino.NET;

namespace Braneto.Linux;

// Detached tools are opened and managed by the web SPA itself, and WebKitGTK shows no window
// until the load finishes. The renderer is hooked at startup and shows each one as it becomes ready.
internal static class DetachedWindows
{
    /// <summary>A detached window just ended up on some screen; name, x, y, width, height.</summary>
    public static Action<string, double, double, double, double>? Placed { get; set; }

    private const string Gtk = "libgtk-3.so.0";
    private const string Gdk = "libgdk-3.so.0";
    private const string WebKit = "libwebkit2gtk-4.1.so.0";
    private const string JavaScriptCore = "libjavascriptcoregtk-4.1.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string GLibName = "libglib-2.0.so.0";

    private const int GtkWindowToplevel = 0;
    private const string BlankPage = "about:blank";

    // window.name is the only value a popup still carries once the page navigation stopped
    // setting it, so the spawned view asks back for it.
    private const string NameScript = "window.name";

    private const int TitleBarInset = 12;

    // The delegates are kept in static fields so the native code never calls into one that
    // has been collected.
    private static readonly CreateCallback OnCreate = Create;
    private static readonly ViewCallback OnReadyToShow = ReadyToShow;
    private static readonly ViewCallback OnClose = CloseFromPage;
    private static readonly NotifyCallback OnTitle = TitleChanged;
    private static readonly DeleteCallback OnDelete = DeleteRequested;
    // Window moves and resizes are told as configure events; saving the result is the host's job.
    private static readonly DeleteCallback OnConfigure = Configured;
    private static readonly ScriptCallback OnNamed = Named;

    // The zoom every popup starts out at is whatever the main window already shows.
    private static double _zoom = 1.0;

    /// <summary>
    /// Open maps each shown web view to its window. Pending holds views that were created but have
    /// not been shown yet, with the name known so far.
    /// </summary>
    private static readonly Dictionary<nint, Opened> Open = new();
    private static readonly Dictionary<nint, string> Pending = new();

    private sealed class Opened(nint window, string name)
    {
        public nint Window { get; } = window;
        public string Name { get; } = name;
        public bool ClosedByPage { get; set; }
    }

    // Attaches the native hooks to the app's own webview; keeps its 'create' handler for
    // everything that is not a detached window. Returns false when that webview cannot be
    // reached this way, in which case the app runs without them.
    public static bool Hook(nint mainWindow)
    {
        var webView = gtk_bin_get_child(mainWindow);
        if (webView == nint.Zero)
            return false;
        g_signal_connect_data(webView, "create", OnCreate, nint.Zero, nint.Zero, 0);

        // The page asked for windows from JavaScript all along; WebKitGTK only allows that
        // once this switch is on.
        webkit_settings_set_javascript_can_open_windows_automatically(webkit_web_view_get_settings(webView), enabled: 1);
        return true;
    }

    public static bool Contains(nint window) => Open.Values.Any(o => o.Window == window);

    /// <summary>
    /// Returning 0 lets GTK handle the event as usual. While the window is maximized nothing is
    /// reported, so Placed never receives a maximized size.
    /// </summary>
    private static int Configured(nint window, nint gdkEvent, nint view)
    {
        if (Open.TryGetValue(view, out var opened) && gtk_window_is_maximized(window) == 0)
        {
            gtk_window_get_position(window, out var x, out var y);
            gtk_window_get_size(window, out var width, out var height);
            Placed?.Invoke(opened.Name, x, y, width, height);
        }
        return 0;
    }

    public static void SetZoom(double factor)
    {
        // Popups opened later pick this value up in Show.
        _zoom = factor;
        foreach (var view in Open.Keys)
            webkit_web_view_set_zoom_level(view, factor);
    }

    public static void Act(string name, string action, string? edge)
    {
        // Unknown names are ignored, and so are unknown actions in the switch.
        var opened = Open.Values.FirstOrDefault(o => o.Name == name);
        if (opened is null) return;

        var window = opened.Window;
        switch (action)
        {
            case "minimize":
                gtk_window_iconify(window);
                break;
            case "maximize":
                if (gtk_window_is_maximized(window) != 0)
                    gtk_window_unmaximize(window);
                else
                    gtk_window_maximize(window);
                break;
            case "drag":
                GtkWindow.BeginMove(window);
                break;
            case "resize":
                // Resizing needs an edge and is skipped while the window is maximized.
                if (edge != null && gtk_window_is_maximized(window) == 0)
                    GtkWindow.BeginResize(edge, window);
                break;
            case "focus":
                gtk_window_present(window);
                break;
            case "onTop":
            case "notOnTop":
                gtk_window_set_keep_above(window, action == "onTop" ? 1 : 0);
                break;
        }
    }

    public static void CloseAll()
    {
        // Their renderer is about to end, so the request to close has to come from the host.
        foreach (var opened in Open.Values.ToList())
        {
            // The flag is set before destroying, so any delete-event reaching DeleteRequested is
            // let through instead of being sent back to the page.
            opened.ClosedByPage = true;
            gtk_widget_destroy(opened.Window);
        }
        Open.Clear();
    }

    private static nint Create(nint view, nint navigation, nint data)
    {
        var name = Marshal.PtrToStringUTF8(webkit_navigation_action_get_frame_name(navigation)) ?? "";

        // The SPA names every detached window it opens; anything else is the main window's own
        // renderer spawning, which WPF never treated as a window to open either.
        if (!name.StartsWith("braneto-", StringComparison.Ordinal))
            if (name.Length > 0 || !OpensEmptyPage(navigation))
                return nint.Zero;

        // Related, so the page can still talk to it; attached or not, it is shown on its own.
        var popup = webkit_web_view_new_with_related_view(view);
        // An empty name here means the name is still unknown; ReadyToShow then asks the page for
        // window.name.
        Pending[popup] = name;
        g_signal_connect_data(popup, "ready-to-show", OnReadyToShow, nint.Zero, nint.Zero, 0);
        g_signal_connect_data(popup, "close", OnClose, nint.Zero, nint.Zero, 0);
        g_signal_connect_data(popup, "notify::title", OnTitle, nint.Zero, nint.Zero, 0);
        return popup;
    }

    // `window.open('…','braneto-…')` opens the page through a blank window and sets the name
    // afterwards.
    private static bool OpensEmptyPage(nint navigation)
    {
        var request = webkit_navigation_action_get_request(navigation);
        var uri = request == nint.Zero ? null : Marshal.PtrToStringUTF8(webkit_uri_request_get_uri(request));
        return string.IsNullOrEmpty(uri) || uri == BlankPage;
    }

    private static void ReadyToShow(nint view, nint data)
    {
        // Each view is handled once; a ready-to-show for a view that is not pending is ignored.
        if (!Pending.Remove(view, out var name))
            return;
        if (name.Length > 0)
            Show(view, name);
        else
            webkit_web_view_evaluate_javascript(view, NameScript, -1, nint.Zero, nint.Zero, nint.Zero, OnNamed, nint.Zero);
    }

    private static void Named(nint view, nint result, nint data)
    {
        // Both the result value and the error are released below, whichever of them came back.
        var value = webkit_web_view_evaluate_javascript_finish(view, result, out var error);
        string? name = null;
        if (value != nint.Zero)
        {
            var text = jsc_value_to_string(value);
            name = Marshal.PtrToStringUTF8(text);
            // JavaScriptCore hands its own copy of the string; GLib frees it.
            g_free(text);
            g_object_unref(value);
        }
        if (error != nint.Zero) g_error_free(error);

        if (name != null && name.StartsWith("braneto-", StringComparison.Ordinal))
            Show(view, name);
        else
            gtk_widget_destroy(view);
    }

    private static void Show(nint view, string name)
    {
        var window = gtk_window_new(GtkWindowToplevel);

        // The SPA draws its own title bars.
        gtk_window_set_decorated(window, 0);

        // Where the page asked the window to be, and how big.
        webkit_window_properties_get_geometry(webkit_web_view_get_window_properties(view), out var area);
        // The size is applied only when both sides are positive. The position is applied when
        // either coordinate is positive, so a request for 0,0 leaves placement to the window
        // manager.
        if (area.Width > 0 && area.Height > 0)
            gtk_window_set_default_size(window, area.Width, area.Height);
        if (area.X > 0 || area.Y > 0)
        {
            // Only moved there when that spot is still on a screen.
            if (OnAMonitor(area.X + TitleBarInset, area.Y + TitleBarInset))
                gtk_window_move(window, area.X, area.Y);
        }

        gtk_window_set_title(window, Marshal.PtrToStringUTF8(webkit_web_view_get_title(view)) ?? "Braneto");
        gtk_container_add(window, view);
        GtkWindow.ClearBackground(window);
        webkit_web_view_set_zoom_level(view, _zoom);
        // The view is registered before the signals are connected and the window is shown, so
        // every handler below finds it in Open.
        Open[view] = new Opened(window, name);
        // The view, not the window, is passed as data, because Open is keyed by view.
        g_signal_connect_data(window, "delete-event", OnDelete, view, nint.Zero, 0);
        g_signal_connect_data(window, "configure-event", OnConfigure, view, nint.Zero, 0);
        gtk_widget_show_all(window);
    }

    private static void CloseFromPage(nint view, nint data)
    {
        // The page already decided to close; the renderer is about to go away.
        if (Open.Remove(view, out var opened))
        {
            opened.ClosedByPage = true;
            gtk_widget_destroy(opened.Window);
        }
    }

    // Keeps the window's own title current: the page sets document.title after the first
    // render, and nothing else would tell the taskbar about it.
    private static void TitleChanged(nint view, nint spec, nint data)
    {
        if (Open.TryGetValue(view, out var opened))
        {
            var title = Marshal.PtrToStringUTF8(webkit_web_view_get_title(view));
            // An empty title is skipped, so the window keeps the last title it had.
            if (title is { Length: > 0 })
                gtk_window_set_title(opened.Window, title);
        }
    }

    // Whether a point lies on any monitor connected this session.
    private static bool OnAMonitor(int x, int y)
    {
        var display = gdk_display_get_default();
        for (var i = gdk_display_get_n_monitors(display) - 1; i >= 0; i--)
        {
            gdk_monitor_get_geometry(gdk_display_get_monitor(display, i), out var area);
            // The bounds are half-open: on a monitor at 0,0 that is 1920 wide, x = 1920 is already
            // off it.
            if (x >= area.X && y >= area.Y && x < area.X + area.Width && y < area.Y + area.Height)
                return true;
        }
        return false;
    }

    // A close asked for by the window manager goes to the page first; only a close the page
    // itself started lets the window go.
    private static int DeleteRequested(nint window, nint gdkEvent, nint view)
    {
        // Returning 0 lets GTK destroy the window, and returning 1 keeps it open.
        if (!Open.TryGetValue(view, out var opened) || opened.ClosedByPage)
            return 0; // anything else goes

        // The window stays open until the page closes itself, which ends up in CloseFromPage.
        webkit_web_view_run_javascript(view, AskToClose, nint.Zero, nint.Zero, nint.Zero);
        return 1;
    }

    // The page closes its own window; a titlebar button calls the same global instead of
    // window close directly.
    private const string AskToClose = "window.branetoClose ? branetoClose() : window.close()";

    /// <summary>
    /// These signatures must match the GTK and WebKit signal handlers. The int return is the
    /// gboolean that decides whether an event is consumed.
    /// </summary>
    private delegate nint CreateCallback(nint view, nint navigation, nint data);
    private delegate void ViewCallback(nint view, nint data);
    private delegate void NotifyCallback(nint view, nint spec, nint data);
    private delegate int DeleteCallback(nint window, nint gdkEvent, nint data);

    [DllImport("libgobject-2.0.so.0")]
    private static extern ulong g_signal_connect_data(nint instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal, Delegate handler, nint data, nint destroy, int flags);

    [DllImport("libgtk-3.so.0")]
    private static extern nint gtk_bin_get_child(nint bin);

    [DllImport("libgtk-3.so.0")]
    private static extern nint gtk_window_new(int type);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_set_default_size(nint window, int width, int height);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_move(nint window, int x, int y);

    [DllImport("libgdk-3.so.0")]
    private static extern nint gdk_display_get_default();

    [DllImport("libgdk-3.so.0")]
    private static extern int gdk_display_get_n_monitors(nint display);

    [DllImport("libgdk-3.so.0")]
    private static extern nint gdk_display_get_monitor(nint display, int index);

    [DllImport("libgdk-3.so.0")]
    private static extern void gdk_monitor_get_geometry(nint monitor, out GdkRectangle area);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_set_title(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_present(nint window);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_container_add(nint container, nint widget);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_widget_show_all(nint widget);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_widget_destroy(nint widget);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_set_decorated(nint window, int decorated);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_get_position(nint window, out int x, out int y);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_get_size(nint window, out int width, out int height);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_web_view_get_settings(nint view);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_settings_set_javascript_can_open_windows_automatically(nint settings, int enabled);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_iconify(nint window);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_set_keep_above(nint window, int above);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_maximize(nint window);

    [DllImport("libgtk-3.so.0")]
    private static extern void gtk_window_unmaximize(nint window);

    [DllImport("libgtk-3.so.0")]
    private static extern int gtk_window_is_maximized(nint window);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_web_view_new_with_related_view(nint view);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_web_view_set_zoom_level(nint view, double level);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_web_view_get_title(nint view);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_web_view_get_window_properties(nint view);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_window_properties_get_geometry(nint properties, out GdkRectangle geometry);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_navigation_action_get_frame_name(nint navigation);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_web_view_run_javascript(nint view, [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint cancellable, nint callback, nint data);

    private delegate void ScriptCallback(nint source, nint result, nint data);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern void webkit_web_view_evaluate_javascript(nint view, [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length, nint world, nint sourceUri, nint cancellable, ScriptCallback callback, nint data);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_web_view_evaluate_javascript_finish(nint view, nint result, out nint error);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_navigation_action_get_request(nint navigation);

    [DllImport("libwebkit2gtk-4.1.so.0")]
    private static extern nint webkit_uri_request_get_uri(nint request);

    [DllImport("libjavascriptcoregtk-4.1.so.0")]
    private static extern nint jsc_value_to_string(nint value);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_free(nint memory);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_error_free(nint error);

    [DllImport("libgobject-2.0.so.0")]
    private static extern void g_object_unref(nint instance);

    /// <summary>
    /// The layout must stay four ints in this order to match GdkRectangle.
    /// </summary>
    private struct GdkRectangle
    {
        public int X, Y, Width, Height;
    }
}
