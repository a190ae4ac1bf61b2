using System.Drawing;
using Photino.NET;

namespace Braneto.Linux;

/// <summary>
///   Keeps the window's normal frame across runs on Linux. A saved frame whose title bar would show
///   on no monitor is dropped in favour of the fallback.
/// </summary>
sealed class LinuxPlacement
{
    const int TitleBarDepth = 20;

    PhotinoWindow? _window;
    Rectangle? _normal;

    Seen? _latest;
    bool _closed;

    static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);

    readonly TimeProvider _clock;
    readonly SavedPlacement.Saved? _saved = SavedPlacement.Read();

    public LinuxPlacement(TimeProvider clock)
    {
        _clock = clock;
        _normal = _saved is { } w
            ? new Rectangle((int) w.X, (int) w.Y, (int) w.Width, (int) w.Height)
            : null;
    }

    /// <summary>The saved frame, at its saved place only where the window manager honours placement.</summary>
    public Rectangle Start(Rectangle fallback) => _normal is { } frame
        ? new Rectangle(GtkWindow.PlacesWindows ? frame.Location : fallback.Location, frame.Size)
        : fallback;

    public void Restore(PhotinoWindow window, Rectangle fallback)
    {
        _window = window;

        if (_normal is { } frame && GtkWindow.PlacesWindows && !TitleBarShows(window, frame))
        {
            _normal = null;
            window.SetLocation(fallback.Location);
            window.SetSize(fallback.Size);
        }

        _normal ??= new Rectangle(window.Location, window.Size);
        if (_saved is {Maximized: true})
        {
            window.SetMaximized(true);
        }
    }

    /// <summary>Records the free window's frame; it becomes the normal frame once it has settled.</summary>
    public void Moved()
    {
        if (_window is not {Maximized: false, Minimized: false} window || _closed)
        {
            return;
        }

        SettleLatest();
        _latest = new Seen(new Rectangle(window.Location, window.Size), _clock.GetTimestamp());
    }

    public void StateChanged()
    {
        if (_window is {} shown && (shown.Maximized || shown.Minimized) && _latest is { } latest && !HasSettled(latest))
        {
            _latest = null;
        }

        SettleLatest();
    }

    /// <summary>
    ///   Writes the placement once, on close: the window's own frame when it is free, otherwise the
    ///   last settled one, along with whether it is maximized.
    /// </summary>
    public void Save()
    {
        if (_window is not { } window || _closed)
        {
            return;
        }

        _closed = true;
        var maximized = window.Maximized;
        var frame = maximized || window.Minimized
            ? _latest is { } latest && HasSettled(latest) ? latest.Frame : _normal
            : new Rectangle(window.Location, window.Size);
        if (frame is not {} saved)
        {
            return;
        }

        var corner = GtkWindow.PlacesWindows || _saved is null ? saved.Location : new Point((int) _saved.X, (int) _saved.Y);
        SavedPlacement.Write(
            new SavedPlacement.Saved(corner.X, corner.Y, saved.Width, saved.Height, maximized));
    }

    /// <summary>A seen frame counts once the settle time has passed since it was seen.</summary>
    bool HasSettled(Seen seen) => _clock.GetElapsedTime(seen.At) >= Settle;

    void SettleLatest()
    {
        if (_latest is { } latest && HasSettled(latest))
        {
            _normal = latest.Frame;
            _latest = null;
        }
    }

    readonly record struct Seen(Rectangle Frame, long At);

    /// <summary>Whether the point just below the middle of the frame's top edge lies in some monitor's work area.</summary>
    static bool TitleBarShows(PhotinoWindow window, Rectangle frame)
    {
        var grab = new Point(frame.X + frame.Width / 2, frame.Y + TitleBarDepth);
        return window.Monitors.Any(m => m.WorkArea.Contains(grab));
    }
}
