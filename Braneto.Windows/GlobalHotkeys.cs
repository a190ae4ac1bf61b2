using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Braneto.Desktop;

/// <summary>
/// Chords held for the whole system, raw user32: RegisterHotKey on the window, whose WM_HOTKEY
/// runs the chord's action. A chord another app already holds isn't taken.
/// </summary>
internal sealed class GlobalHotkeys : IDisposable
{
    private readonly HwndSource _window;
    private readonly Dictionary<int, Action> _held = [];
    private int _lastId;

    /// <param name="window">The window that receives the chords; its handle must exist.</param>
    public GlobalHotkeys(Window window)
    {
        _window = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        _window.AddHook(WndProc);
    }

    /// <summary>Holds a chord such as <c>Ctrl+Alt+J</c> and runs <paramref name="pressed"/> when it is
    /// pressed anywhere.</summary>
    /// <returns>The chord's id, to give it up with; null when another app holds it or it doesn't read.</returns>
    public int? Register(string chord, Action pressed)
    {
        if (Parse(chord) is not { } keys) return null;
        var id = ++_lastId;
        if (!RegisterHotKey(_window.Handle, id, keys.Modifiers | MOD_NOREPEAT, keys.Key)) return null;
        _held[id] = pressed;
        return id;
    }

    /// <summary>Gives a held chord back to the system.</summary>
    public void Unregister(int id)
    {
        if (_held.Remove(id)) UnregisterHotKey(_window.Handle, id);
    }

    public void Dispose()
    {
        foreach (var id in _held.Keys.ToList()) Unregister(id);
        _window.RemoveHook(WndProc);
    }

    /// <summary>"Ctrl+Alt+J" as RegisterHotKey's modifiers and virtual key.</summary>
    private static (uint Modifiers, uint Key)? Parse(string chord)
    {
        uint modifiers = 0;
        var parts = chord.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= MOD_CONTROL; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                case "win": modifiers |= MOD_WIN; break;
                default: return null;
            }
        }
        return Enum.TryParse<Key>(parts[^1] is [>= '0' and <= '9'] ? "D" + parts[^1] : parts[^1], ignoreCase: true, out var key)
            && KeyInterop.VirtualKeyFromKey(key) is var virtualKey and > 0
            ? (modifiers, (uint)virtualKey)
            : null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _held.TryGetValue(wParam.ToInt32(), out var pressed))
        {
            pressed();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1;
    private const uint MOD_CONTROL = 0x2;
    private const uint MOD_SHIFT = 0x4;
    private const uint MOD_WIN = 0x8;
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
