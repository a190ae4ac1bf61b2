using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Braneto.Linux;

/// <summary>
/// What Braneto's own web view's page looks like as a picture - WebKit's own facility for one ("webkit_web_view_get_snapshot",
/// WebKitGTK 2.16 and later), called straight into WebKit, since Photino's own C code keeps no snapshot
/// of its own to read.
/// </summary>
internal static class PageSnapshot
{
    private const string Gtk = "libgtk-3.so.0";
    private const string Gdk = "libgdk-3.so.0";
    private const string Pixbuf = "libgdk_pixbuf-2.0.so.0";
    private const string Cairo = "libcairo.so.2";
    private const string GLib = "libglib-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string WebKit = "libwebkit2gtk-4.1.so.0";
    private const int VisibleRegion = 0;
    private const int NoOptions = 0;

    /// <summary>"jpeg" plus its own terminating 0 - what "gdk_pixbuf_save_to_bufferv" is told the format is called.</summary>
    private static readonly byte[] Jpeg = [(byte)'j', (byte)'p', (byte)'e', (byte)'g', 0];

    /// <summary>What a finished snapshot's handed to, through <see cref="Ready"/> - kept alive for as long as the class is.</summary>
    private static readonly ReadyCallback OnReady = Ready;

    /// <summary>Gets the child of a GTK bin - the web view inside a window.</summary>
    [DllImport(Gtk)]
    private static extern nint gtk_bin_get_child(nint bin);

    /// <summary>Takes a snapshot of a web view's page.</summary>
    [DllImport(WebKit)]
    private static extern void webkit_web_view_get_snapshot(nint view, int region, int options, nint cancellable,
        ReadyCallback callback, nint data);

    /// <summary>Finishes a snapshot - the cairo surface of its picture, which wants freeing with cairo_surface_destroy.</summary>
    [DllImport(WebKit)]
    private static extern nint webkit_web_view_get_snapshot_finish(nint view, nint result, out nint error);

    /// <summary>A cairo surface's width.</summary>
    [DllImport(Cairo)]
    private static extern int cairo_image_surface_get_width(nint surface);

    /// <summary>A cairo surface's height.</summary>
    [DllImport(Cairo)]
    private static extern int cairo_image_surface_get_height(nint surface);

    /// <summary>Frees a cairo surface.</summary>
    [DllImport(Cairo)]
    private static extern void cairo_surface_destroy(nint surface);

    /// <summary>Turns a cairo surface into a pixbuf.</summary>
    [DllImport(Gdk)]
    private static extern nint gdk_pixbuf_get_from_surface(nint surface, int x, int y, int width, int height);

    /// <summary>Saves a pixbuf's pixels in a format into a buffer GLib allocates - freed with g_free, and an error with g_error_free.</summary>
    [DllImport(Pixbuf)]
    private static extern int gdk_pixbuf_save_to_bufferv(nint pixbuf, out nint buffer, out nuint size, byte[] type,
        nint keys, nint values, out nint error);

    /// <summary>Frees memory GLib's own allocator gave out - the buffer a pixbuf save writes its pixels into.</summary>
    [DllImport(GLib)]
    private static extern void g_free(nint memory);

    /// <summary>Frees an error GLib's own allocator gave out.</summary>
    [DllImport(GLib)]
    private static extern void g_error_free(nint error);

    /// <summary>Decrements a GObject's own reference count - what gdk_pixbuf_get_from_surface leaves its returned reference with its caller to drop.</summary>
    [DllImport(GObject)]
    private static extern void g_object_unref(nint instance);

    /// <summary>The inside web view's page as base64-encoded JPEG - null where the window holds no web view, or nothing to snapshot.</summary>
    /// <remarks>
    /// Taking a JPEG rather than a PNG keeps the message it travels in small.
    /// </remarks>
    public static void Take(nint window, TaskCompletionSource<string?> done)
    {
        var view = gtk_bin_get_child(window);
        if (view == nint.Zero)
        {
            // TrySetResult does not throw if the source has already been completed elsewhere.
            done.TrySetResult(null);
            return;
        }

        // The handle keeps the completion source reachable while only native code holds it; Ready
        // frees it, so each Take must lead to exactly one callback.
        var handle = GCHandle.Alloc(done);
        // OnReady is passed rather than Ready so the delegate stays referenced by a static field
        // and is not collected before WebKit calls back.
        webkit_web_view_get_snapshot(view, VisibleRegion, NoOptions, nint.Zero, OnReady, GCHandle.ToIntPtr(handle));
    }

    /// <summary>Called with a finished snapshot - what <see cref="Take"/> waits on.</summary>
    private static void Ready(nint view, nint result, nint data)
    {
        // The handle is freed before anything that could fail, so an early return below cannot
        // leak it.
        var handle = GCHandle.FromIntPtr(data);
        var done = (TaskCompletionSource<string?>)handle.Target!;
        handle.Free();

        var surface = webkit_web_view_get_snapshot_finish(view, result, out var error);
        // The error is freed whenever it is set, even if a surface also came back; a missing
        // surface answers null below.
        if (error != nint.Zero)
        {
            g_error_free(error);
        }

        if (surface == nint.Zero)
        {
            done.TrySetResult(null);
            return;
        }

        try
        {
            done.TrySetResult(Encode(surface));
        }
        finally
        {
            // The pixbuf made in Encode holds its own copy of the pixels, so the surface can be
            // freed once Encode returns.
            cairo_surface_destroy(surface);
        }
    }

    /// <summary>The surface's pixels, as a JPEG in base 64 - what <see cref="Take"/> answers with.</summary>
    private static string? Encode(nint surface)
    {
        var width = cairo_image_surface_get_width(surface);
        var height = cairo_image_surface_get_height(surface);
        // A surface of zero width or height is never converted, so Encode answers null for it.
        var pixbuf = width <= 0 || height <= 0
            ? nint.Zero
            : gdk_pixbuf_get_from_surface(surface, 0, 0, width, height);
        if (pixbuf == nint.Zero)
        {
            return null;
        }

        try
        {
            // Zero means the save failed; null keys and values mean no encoder options are passed.
            if (gdk_pixbuf_save_to_bufferv(pixbuf, out var buffer, out var size, Jpeg, nint.Zero, nint.Zero,
                    out var error) == 0)
            {
                if (error != nint.Zero)
                {
                    g_error_free(error);
                }

                return null;
            }

            // The GLib buffer is copied into managed memory first, because it must be freed with
            // g_free, not by the runtime.
            var bytes = new byte[(int)size];
            Marshal.Copy(buffer, bytes, 0, bytes.Length);
            g_free(buffer);
            return Convert.ToBase64String(bytes);
        }
        finally
        {
            // The pixbuf reference is dropped on every path, whether the save succeeded or not.
            g_object_unref(pixbuf);
        }
    }

    /// <summary>The native signature of WebKit's snapshot-finished callback.</summary>
    private delegate void ReadyCallback(nint source, nint result, nint data);
}
