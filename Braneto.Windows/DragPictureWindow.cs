using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop;

/// <summary>
/// The picture the page drags, drawn by the host so it goes on following the mouse past the page's edge:
/// a window that is never focused and lets every click through, held under the cursor at the point the
/// picture was grabbed, until the page says the drag has no picture any more.
/// </summary>
internal sealed class DragPictureWindow : Window
{
    private const string Base64 = "base64,";

    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private Point _grab;

    public DragPictureWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        IsHitTestVisible = false;
        Content = _image;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLongPtr(handle, GWL_EXSTYLE,
                GetWindowLongPtr(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    /// <summary>Shows the picture held at its grab point, or hides it when the message carries none.</summary>
    public void Show(FromPage.DragPicture picture)
    {
        if (Decode(picture.Image) is not { } bitmap)
        {
            CompositionTarget.Rendering -= Follow;
            Hide();
            return;
        }

        _image.Source = bitmap;
        Width = picture.Width > 0 ? picture.Width : bitmap.Width;
        Height = picture.Height > 0 ? picture.Height : bitmap.Height;
        _grab = new Point(picture.X, picture.Y);
        Follow(this, EventArgs.Empty);
        if (!IsVisible)
        {
            Show();
            CompositionTarget.Rendering += Follow;
        }
    }

    /// <summary>Every frame, the picture moves to where the mouse now is.</summary>
    private void Follow(object? sender, EventArgs e)
    {
        if (!GetCursorPos(out var cursor)) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        SetWindowPos(new WindowInteropHelper(this).EnsureHandle(), 0,
            cursor.X - (int)Math.Round(_grab.X * dpi.DpiScaleX),
            cursor.Y - (int)Math.Round(_grab.Y * dpi.DpiScaleY),
            0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>The picture from its data URL (or bare base64); null when there is none or it doesn't read.</summary>
    private static BitmapImage? Decode(string? image)
    {
        if (string.IsNullOrEmpty(image)) return null;
        var start = image.IndexOf(Base64, StringComparison.Ordinal);
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(start < 0 ? image : image[(start + Base64.Length)..]));
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }

    private const int GWL_EXSTYLE = -20;
    private const nint WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}
