global using Photino.NET;
using System.Drawing;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braneto.Desktop;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Linux.Internal;

namespace Braneto.Linux;

/// <summary>
/// The app's window on Linux and macOS: Photino's window on the page, which it serves from the app scheme. The page's
/// messages go to the page host, the host's messages to the page, and what the page asks of the window is done natively.
/// </summary>
internal sealed class LinuxWindow
{
    private const string Title = "Braneto";
    private const double Percent = 100;

    /// <summary>The frame a first start opens at, centred, and the one that replaces a saved frame no screen shows.</summary>
    private static readonly Rectangle Fallback = new(Point.Empty, new Size(1280, 800));

    /// <summary>The smallest a resize makes the window: the page's own title bar and a terminal still fit.</summary>
    private static readonly Size MinimumSize = new(480, 300);

    /// <summary>The longest the last layout snapshot may delay the close before the page is abandoned.</summary>
    private static readonly TimeSpan SnapshotWait = TimeSpan.FromSeconds(1.5);

    /// <summary>What the host sent before the page could hear it, sent once the page is ready.</summary>
    private readonly HeldMessages _held = new();

    private PhotinoWindow _window;
    private PhotinoPlatform _platform;
    private PageChannel _channel;
    private PageHost _page;
    private QuitGate _quit;
    private LinuxPlacement? _placement;
    private Timer? _snapshotWait;
    private int _zoom = (int)Percent;
    private bool _active;
    private volatile bool _created;
    private volatile bool _closed;

    /// <summary>Hands the page a message, from any thread. Until the page is ready it is held, and sent then.</summary>
    public void Send(string json) => _held.Send(json, SendNow);

    private void SendNow(string json)
    {
        if (!_closed)
        {
            _window.SendWebMessage(json);
        }
    }

    /// <summary>The page's zoom, in percent; before the window is there, the zoom it opens at.</summary>
    public void SetZoom(int percent)
    {
        _zoom = percent;
        OnWindow(() =>
        {
            if (OperatingSystem.IsMacOS())
            {
                MacWindows.SetZoom(percent / Percent);
            }
            else
            {
                _window.SetZoom(percent);
                DetachedWindows.SetZoom(percent / Percent);
            }
        });
    }

    /// <summary>Starts the page host, opens the window on the page and blocks until the window has closed.</summary>
    public void Run(PhotinoPlatform platform, WindowTheme theme, PageChannel channel, PageHost page, QuitGate quit)
    {
        _platform = platform;
        _channel = channel;
        _page = page;
        _quit = quit;
        _placement = OperatingSystem.IsLinux() ? new LinuxPlacement(TimeProvider.System) : null;

        platform.WindowActionRequested += action => OnWindow(() => Act(action));
        platform.Activate += () => OnWindow(() => _window.SetMinimized(false));
        platform.CloseRequested += () => OnWindow(QuitNow);
        platform.QuitRequested += RequestQuit;
        platform.Loaded += () => OnWindow(() =>
        {
            _held.Release(SendNow);
            PostState();
        });
        page.Start();

        var start = _placement?.Start(Fallback) ?? Fallback;
        _window = new PhotinoWindow()
            // Photino would otherwise write every call, each message to the page whole, on standard output.
            .SetLogVerbosity(0)
            .SetTitle(Title)
            .SetChromeless(true)
            // Linux rounds the page's corners in the page itself, over a window that draws nothing of its own.
            .SetTransparent(OperatingSystem.IsLinux())
            .SetMinSize(MinimumSize.Width, MinimumSize.Height)
            .SetUseOsDefaultSize(false)
            .SetSize(start.Size)
            // On macOS the page is zoomed by WebKit's own page zoom, in MacWindows.
            .SetZoom(OperatingSystem.IsMacOS() ? (int)Percent : _zoom)
            .RegisterCustomSchemeHandler(AppScheme.Scheme,
                (object _, string _, string url, out string contentType) => AppScheme.Serve(url, theme.Palette, out contentType))
            .RegisterWebMessageReceivedHandler((_, message) => Received(message))
            .RegisterWindowCreatedHandler((_, _) => Created())
            .RegisterWindowClosingHandler((_, _) => Closing())
            .RegisterMaximizedHandler((_, _) => StateChanged())
            .RegisterRestoredHandler((_, _) => StateChanged())
            .RegisterMinimizedHandler((_, _) => StateChanged())
            .RegisterLocationChangedHandler((_, _) => _placement?.Moved())
            .RegisterSizeChangedHandler((_, _) => _placement?.Moved())
            .RegisterFocusInHandler((_, _) => Focused(true))
            .RegisterFocusOutHandler((_, _) => Focused(false))
            .Load(new Uri($"{AppScheme.Scheme}://localhost/{AppScheme.IndexPage}"));
        if (start.Location == Fallback.Location)
        {
            _window.Center();
        }
        else
        {
            _window.SetUseOsDefaultLocation(false).SetLocation(start.Location);
        }

        _window.WaitForClose();
        _closed = true;
    }

    /// <summary>The native window is there: the platform takes it, the saved frame comes back, and the windows the
    /// page opens are hooked.</summary>
    private void Created()
    {
        _created = true;
        _platform.Attach(_window);
        if (OperatingSystem.IsLinux())
        {
            _placement!.Restore(_window, Fallback);
            DetachedWindows.Placed = Placed;
            DetachedWindows.SetZoom(_zoom / Percent);
            if (GtkWindow.Find() is { } window)
            {
                DetachedWindows.Hook(window);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            MacWindows.Placed = Placed;
            MacWindows.Hook(_platform.OnWindowThread, _zoom / Percent);
        }
    }

    /// <summary>Runs an action on the window's thread; before the native window is there, and once it has closed,
    /// there is nothing to act on.</summary>
    private void OnWindow(Action action)
    {
        if (_created && !_closed)
        {
            _window.Invoke(action);
        }
    }

    private void Placed(string name, double x, double y, double width, double height) =>
        _channel.Post(new ToPage.WindowPlaced(name, x, y, width, height));

    /// <summary>One message from the page; one that isn't JSON is reported and dropped.</summary>
    private void Received(string message)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(message);
        }
        catch (JsonException e)
        {
            Console.Error.WriteLine($"braneto: the page's message doesn't read: {e.Message}");
            return;
        }

        using (document)
        {
            _page.OnMessage(document.RootElement, null);
        }
    }

    /// <summary>What the page asked of a window: a detached one is named, the main window is not.</summary>
    private void Act(FromPage.Window action)
    {
        if (action.Name is { Length: > 0 } name)
        {
            if (OperatingSystem.IsMacOS())
            {
                MacWindows.Act(name, action.Action ?? "", action.Edge);
            }
            else
            {
                DetachedWindows.Act(name, action.Action ?? "", action.Edge);
            }

            return;
        }

        switch (action.Action)
        {
            case WindowActions.Minimize:
                _window.SetMinimized(true);
                break;
            case WindowActions.Maximize when OperatingSystem.IsMacOS():
                MacWindows.ToggleMaximized(MacWindows.Main);
                PostState();
                break;
            case WindowActions.Maximize:
                _window.SetMaximized(!_window.Maximized);
                break;
            case WindowActions.Close:
                // The closing handler asks whether to quit.
                _window.Close();
                break;
            case WindowActions.Quit:
                RequestQuit();
                break;
            case WindowActions.Drag when OperatingSystem.IsMacOS():
                MacWindows.Unmaximized(MacWindows.Main);
                PostState();
                MacWindowDrag.BeginMove(MacWindows.Main, _platform.OnWindowThread, () => { });
                break;
            case WindowActions.Drag:
                if (GtkWindow.Find() is { } moved)
                {
                    GtkWindow.BeginMove(moved);
                }

                break;
            case WindowActions.Resize when action.Edge is { } edge && OperatingSystem.IsMacOS():
                if (!MacWindows.IsMaximized(MacWindows.Main))
                {
                    MacWindowDrag.BeginResize(MacWindows.Main, edge, MinimumSize, _platform.OnWindowThread, () => { });
                }

                break;
            case WindowActions.Resize when action.Edge is { } edge && !_window.Maximized:
                if (GtkWindow.Find() is { } resized)
                {
                    GtkWindow.BeginResize(edge, resized);
                }

                break;
        }
    }

    /// <summary>Asks the quit gate, and quits on the window's thread once it agrees.</summary>
    private void RequestQuit() => _quit.Ask(() => OnWindow(QuitNow));

    /// <summary>Lets the close through without asking, and closes.</summary>
    private void QuitNow()
    {
        _quit.Allow();
        if (!_closed)
        {
            _window.Close();
        }
    }

    /// <summary>Whether the window stays open: a close asks the quit gate first, and where the page has a last
    /// layout to save it is given until <see cref="SnapshotWait"/> to do so. A close that goes ahead saves the frame.</summary>
    private bool Closing()
    {
        if (!_quit.Quitting)
        {
            RequestQuit();
            return true;
        }

        if (_page.WantsLastSnapshot)
        {
            _page.RequestSnapshot();
            _snapshotWait = new Timer(_ => OnWindow(QuitNow), null, SnapshotWait, Timeout.InfiniteTimeSpan);
            return true;
        }

        _snapshotWait?.Dispose();
        _closed = true;
        _placement?.Save();
        if (OperatingSystem.IsLinux())
        {
            DetachedWindows.CloseAll();
        }

        return false;
    }

    private void StateChanged()
    {
        _placement?.StateChanged();
        PostState();
    }

    private void Focused(bool active)
    {
        _active = active;
        PostState();
    }

    /// <summary>Tells the page whether the window is maximized, minimized and in the foreground.</summary>
    private void PostState()
    {
        var minimized = _window.Minimized;
        var maximized = OperatingSystem.IsMacOS() ? MacWindows.IsMaximized(MacWindows.Main) : _window.Maximized;
        _channel.Post(new ToPage.WindowState(maximized, minimized, _active && !minimized));
    }
}

/// <summary>
/// Remembered size and position of the window, so the app opens where it was left.
/// </summary>
internal static class SavedPlacement
{
    // A window restored below this is one the user killed off screen in an earlier session,
    // not one they sized small on purpose.
    private const double MinSavedWidth = 200;
    private const double MinSavedHeight = 150;

    internal sealed record Saved(double X, double Y, double Width, double Height, bool Maximized);

    private static string File => AppPaths.WindowFile;

    public static Saved? Read()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(File));
            return saved is { Width: >= MinSavedWidth, Height: >= MinSavedHeight } ? saved : null;
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is JsonException) { return null; }
    }

    public static void Write(Saved saved)
    {
        try { AppPaths.WriteAtomically(File, JsonSerializer.Serialize(saved)); }
        catch (Exception e) when (Storage.IsFileError(e)) { /* placement is a convenience */ }
    }
}
