/*
 * A hidden message-only window, built as an HwndSource, receives the notification icon's callback
 * messages and the shell's TaskbarCreated broadcast. Show adds the icon with a freshly loaded
 * small-icon handle and switches it to version 4 callbacks. Hide deletes the icon and frees the
 * handle, and SetTip changes the tooltip only while the icon is shown. WndProc re-adds the icon
 * after a taskbar restart, opens the Show/Quit menu on a context-menu event, and runs the show
 * action on select. Every shell call builds its struct through Data, so add, modify and delete all
 * name the same window and icon id, while _shown gates each of them.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Braneto.Desktop;

/// <summary>
/// The notification-area icon and its menu, raw shell32/user32 — an
/// invisible window of our own catches the icon's messages and TaskbarCreated, which
/// Shell_NotifyIcon forgets when explorer restarts, so the icon is re-added
/// when it comes back.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The shell posts icon events to the hidden window under this id, which lies in the
    /// application-private WM_APP range.
    /// </summary>
    private const int CallbackMessage = WM_APP + 1;
    /// <summary>
    /// Together with the window handle, this id identifies the icon in every Shell_NotifyIcon call.
    /// </summary>
    private const uint IconId = 1;
    private const uint ShowCommand = 1;
    private const uint QuitCommand = 2;
    private const string ShowLabel = "Show Braneto";
    private const string QuitLabel = "Quit Braneto";

    private readonly Action _show;
    private readonly Action _quit;
    private readonly HwndSource _messages;
    /// <summary>
    /// Registered once at construction; the same name returns the same id in every process, so
    /// WndProc can match the shell's broadcast against it.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private string _tip = "Braneto";
    private IntPtr _icon;
    /// <summary>
    /// True only after a successful NIM_ADD, which is why repeated Show or Hide calls do nothing.
    /// </summary>
    private bool _shown;

    public TrayIcon(Action show, Action quit)
    {
        _show = show;
        _quit = quit;
        _messages = new HwndSource(new HwndSourceParameters("TrayIcon")
        {
            ParentWindow = HWND_MESSAGE,  // message-only: no taskbar presence
            WindowStyle = 0,
        });
        _messages.AddHook(WndProc);
    }

    public void Show()
    {
        if (_shown)
        {
            return;
        }

        // The icon is loaded before Data runs, because Data copies _icon into the struct.
        _icon = LoadIcon();
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        // If the add fails, _shown stays false, so SetTip and Hide leave the shell alone.
        _shown = Shell_NotifyIcon(NIM_ADD, ref data);
        if (_shown)
        {
            // Version 4 puts the event in lParam's low word and the anchor point in wParam, which
            // is the layout WndProc decodes.
            data.uVersion = NOTIFYICON_VERSION_4;
            Shell_NotifyIcon(NIM_SETVERSION, ref data);
        }
    }

    public void Hide()
    {
        if (!_shown)
        {
            return;
        }

        // Deleting needs only the window handle and id, so no flags are set.
        var data = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
        _shown = false;
        // The handle is freed only after the icon is deleted, since the shell held it until then.
        if (_icon != IntPtr.Zero)
        {
            DestroyIcon(_icon);
            _icon = IntPtr.Zero;
        }
    }

    public void SetTip(string tip)
    {
        // The tip is stored even while hidden, so the next Show picks it up.
        _tip = tip;
        if (_shown)
        {
            var data = Data(NIF_TIP | NIF_SHOWTIP);
            Shell_NotifyIcon(NIM_MODIFY, ref data);
        }
    }

    public void Dispose()
    {
        Hide();
        // The hook is removed before the source is disposed, so no message reaches WndProc during
        // teardown.
        _messages.RemoveHook(WndProc);
        _messages.Dispose();
    }

    private NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _messages.Handle,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _tip.Length < MaxTip ? _tip : _tip[..(MaxTip - 1)],
    };

    private static IntPtr LoadIcon()
    {
        // Requests the small-icon width for the system DPI and loads the icon file as a square of
        // that size.
        var dpi = GetDpiForSystem();
        var size = GetSystemMetricsForDpi(SM_CXSMICON, dpi);
        return LoadImage(IntPtr.Zero, AppPaths.IconFile,
            IMAGE_ICON, size, size, LR_LOADFROMFILE);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
        ref bool handled)
    {
        // The re-add happens only if the icon was showing; _shown is cleared first because Show
        // would otherwise return early.
        if (msg == _taskbarCreated && _shown)
        {
            _shown = false;  // the old one is gone with explorer
            Show();
        }
        else if (msg == CallbackMessage)
        {
            var mouse = lParam.ToInt32() & LowWord;
            if (mouse == WM_CONTEXTMENU)
            {
                // x sits in wParam's low word and y in its high word; casting to short keeps
                // negative coordinates on monitors left of or above the primary, so 0xFFF6 becomes
                // -10.
                ShowMenu(hwnd, unchecked((short)((int)wParam.ToInt64() & LowWord)),
                    unchecked((short)((int)wParam.ToInt64() >> HighWordShift)));
            }
            else if (mouse is NIN_SELECT or NIN_KEYSELECT)
            {
                _show();
            }

            // Only the icon's own messages are marked handled; TaskbarCreated and everything else
            // fall through to default processing.
            handled = true;
        }

        return IntPtr.Zero;
    }

    private void ShowMenu(IntPtr hwnd, int x, int y)
    {
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, MF_STRING, ShowCommand, ShowLabel);
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING, QuitCommand, QuitLabel);
            SetMenuDefaultItem(menu, ShowCommand, 0);
            SetForegroundWindow(hwnd);  // so the menu dismisses with a click away
            // With TPM_RETURNCMD the chosen id comes back directly instead of being posted as
            // WM_COMMAND; a dismissed menu returns 0, which matches neither command.
            var chosen = TrackPopupMenuEx(menu,
                TPM_RIGHTBUTTON | TPM_BOTTOMALIGN | TPM_RETURNCMD,
                x, y, hwnd, IntPtr.Zero);
            if (chosen == ShowCommand)
            {
                _show();
            }
            else if (chosen == QuitCommand)
            {
                _quit();
            }
        }
        finally
        {
            // The menu is destroyed even if the show or quit action throws.
            DestroyMenu(menu);
        }
    }

    // Raw shell32/user32 — WPF has no notification-area icon.
    private const int WM_APP = 0x8000;
    private const int WM_CONTEXTMENU = 0x7B;
    private const int NIN_SELECT = 0x400;      // WM_USER
    private const int NIN_KEYSELECT = 0x401;   // WM_USER + 1
    private const int LowWord = 0xFFFF;
    private const int HighWordShift = 16;

    private const uint NIM_ADD = 0;
    private const uint NIM_MODIFY = 1;
    private const uint NIM_DELETE = 2;
    private const uint NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 0x1;
    private const uint NIF_ICON = 0x2;
    private const uint NIF_TIP = 0x4;
    private const uint NIF_SHOWTIP = 0x80;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const int MaxTip = 128;

    private const uint MF_STRING = 0x0;
    private const uint MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const uint TPM_BOTTOMALIGN = 0x0020;
    private const uint TPM_RETURNCMD = 0x0100;

    private const int SM_CXSMICON = 49;
    private static readonly IntPtr HWND_MESSAGE = new(-3);
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;

    /// <summary>
    /// The field order and fixed buffer sizes have to match the shell's wide NOTIFYICONDATA, and
    /// cbSize reports that size to it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;

        /// <summary>
        /// This buffer uses the same MaxTip length that Data truncates to.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxTip)]
        public string szTip;

        public uint dwState;
        public uint dwStateMask;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;

        public uint uVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;

        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(
        uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(
        IntPtr menu, uint flags, uint id, string? text);

    [DllImport("user32.dll", EntryPoint = "SetMenuDefaultItem")]
    private static extern bool SetMenuDefaultItem(
        IntPtr menu, uint item, uint byPosition);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
    private static extern uint TrackPopupMenuEx(
        IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr parameters);

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll", EntryPoint = "GetSystemMetricsForDpi")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(
        IntPtr instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr icon);
}
