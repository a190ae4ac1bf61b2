using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Braneto.Desktop.Platform;

namespace Braneto.Linux.Internal;

/// <summary>
///   Copies, as GTK's clipboard tells them: its owner changes with every copy, and the new text is then asked for.
///   GTK's calls run on its own thread, which Photino's window runs; watching starts there once its loop runs.
/// </summary>
[SupportedOSPlatform("linux")]
sealed class LinuxClipboard : IClipboardWatch
{
    const string Gtk = "libgtk-3.so.0";
    const string Gdk = "libgdk-3.so.0";
    const string GLib = "libglib-2.0.so.0";
    const string GObject = "libgobject-2.0.so.0";

    /// <summary>The selection Ctrl+C copies to, as against the primary selection a mouse selection sets.</summary>
    const string Selection = "CLIPBOARD";

    /// <summary>G_SOURCE_REMOVE: an idle callback that runs once.</summary>
    const int RunOnce = 0;

    // The native code calls these back; the fields keep them from being collected.
    readonly IdleCallback _onIdle;
    readonly OwnerChangeCallback _onOwnerChange;
    readonly TextCallback _onText;

    public LinuxClipboard()
    {
        _onIdle = Watch;
        _onOwnerChange = OwnerChanged;
        _onText = TextArrived;
    }

    public event Action<ClipboardContent>? Changed;

    /// <summary>Begins watching on GTK's thread, once its main loop runs.</summary>
    public void Start() => g_idle_add(_onIdle, nint.Zero);

    int Watch(nint data)
    {
        var clipboard = gtk_clipboard_get(gdk_atom_intern(Selection, 0));
        g_signal_connect_data(clipboard, "owner-change", _onOwnerChange, nint.Zero, nint.Zero, 0);
        return RunOnce;
    }

    void OwnerChanged(nint clipboard, nint gdkEvent, nint data) => gtk_clipboard_request_text(clipboard, _onText, nint.Zero);

    /// <summary>The copied text; a copy of something that isn't text has none, and is no copy to tell of.</summary>
    void TextArrived(nint clipboard, nint text, nint data)
    {
        if (Marshal.PtrToStringUTF8(text) is { } copied)
        {
            Changed?.Invoke(new ClipboardContent(copied));
        }
    }

    delegate int IdleCallback(nint data);
    delegate void OwnerChangeCallback(nint clipboard, nint gdkEvent, nint data);
    delegate void TextCallback(nint clipboard, nint text, nint data);

    [DllImport(GLib)]
    static extern uint g_idle_add(IdleCallback function, nint data);

    [DllImport(GObject)]
    static extern ulong g_signal_connect_data(nint instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal,
        OwnerChangeCallback handler, nint data, nint destroy, int flags);

    [DllImport(Gdk)]
    static extern nint gdk_atom_intern([MarshalAs(UnmanagedType.LPUTF8Str)] string name, int onlyIfExists);

    [DllImport(Gtk)]
    static extern nint gtk_clipboard_get(nint selection);

    [DllImport(Gtk)]
    static extern void gtk_clipboard_request_text(nint clipboard, TextCallback callback, nint data);
}
