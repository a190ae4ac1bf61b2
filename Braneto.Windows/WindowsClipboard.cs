using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop;

/// <summary>
/// Copies made in any application, raw user32: an invisible window of our own on the clipboard's
/// listener list gets WM_CLIPBOARDUPDATE for each, and reads what was copied on the window's thread.
/// </summary>
internal sealed class WindowsClipboard : IClipboardWatch, IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private HwndSource? _messages;

    public event Action<ClipboardContent>? Changed;

    /// <summary>Called on the window's thread, which then reads every copy.</summary>
    public void Start()
    {
        _messages = new HwndSource(new HwndSourceParameters("ClipboardWatch")
        {
            ParentWindow = HWND_MESSAGE,  // message-only: no taskbar presence
            WindowStyle = 0,
        });
        _messages.AddHook(WndProc);
        AddClipboardFormatListener(_messages.Handle);
    }

    public void Dispose()
    {
        if (_messages is null)
        {
            return;
        }

        RemoveClipboardFormatListener(_messages.Handle);
        _messages.RemoveHook(WndProc);
        _messages.Dispose();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE && Read() is { } copied)
        {
            Changed?.Invoke(copied);
        }

        return IntPtr.Zero;
    }

    /// <summary>A single file copied in Explorer as its path; otherwise the text, if there is any.</summary>
    private static ClipboardContent? Read()
    {
        try
        {
            if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { Count: 1 } files)
            {
                return new ClipboardContent(files[0]!, ClipKinds.Path);
            }

            return Clipboard.ContainsText() ? new ClipboardContent(Clipboard.GetText()) : null;
        }
        catch (COMException)
        {
            // The copying application still holds the clipboard open.
            return null;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
