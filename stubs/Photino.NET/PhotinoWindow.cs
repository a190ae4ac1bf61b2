// A STAND-IN for the Photino.NET package, for machines where Photino's native library can't load (it needs
// glibc 2.38). It is no window: the page is this process's standard input and output. Each line read from standard
// input is one web message from the page, raised through the web-message handler on the window's thread; each
// SendWebMessage is written as one line to standard output; at the end of the input the window closes (its closing
// handlers run and WaitForClose returns, whatever they answer, since no page is left to answer a question).
// It has only the members of PhotinoWindow that Braneto calls. With no screen, it has no monitors and never has the
// focus, its file dialogs answer as dialogs the user closed, and the page is not fetched through the custom scheme.
// Build with -p:PhotinoStandIn=true to use it; the normal build takes the real package.
using System.Collections.Concurrent;
using System.Drawing;

namespace Photino.NET;

/// <summary>The stand-in window: its thread runs the work posted to it until it closes.</summary>
public sealed class PhotinoWindow
{
    public delegate bool NetClosingDelegate(object sender, EventArgs e);

    public delegate Stream? NetCustomSchemeDelegate(object sender, string scheme, string url, out string contentType);

    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly BlockingCollection<Action> _work = new();
    private readonly ManualResetEventSlim _ended = new();
    private volatile bool _created;
    private volatile bool _closed;
    private bool _maximized;
    private bool _minimized;
    private Point _location;
    private Size _size;

    public event EventHandler<string>? WebMessageReceived;
    public event EventHandler? WindowCreated;
    public event NetClosingDelegate? WindowClosing;
    public event EventHandler? WindowMaximized;
    public event EventHandler? WindowRestored;
    public event EventHandler? WindowMinimized;
    public event EventHandler<Point>? WindowLocationChanged;
    public event EventHandler<Size>? WindowSizeChanged;
    public event EventHandler? WindowFocusIn;
    public event EventHandler? WindowFocusOut;

    /// <summary>No screen, so no monitors.</summary>
    public IReadOnlyList<Monitor> Monitors { get; } = [];

    public Point Location => _location;

    public Size Size => _size;

    public bool Maximized => _maximized;

    public bool Minimized => _minimized;

    // What only a screen would show, Photino's own log, and the page fetched from the app scheme: nothing here shows,
    // writes or fetches them.
    public PhotinoWindow SetLogVerbosity(int verbosity) => this;

    public PhotinoWindow SetTitle(string title) => this;

    public PhotinoWindow SetChromeless(bool chromeless) => this;

    public PhotinoWindow SetTransparent(bool enabled) => this;

    public PhotinoWindow SetMinSize(int minWidth, int minHeight) => this;

    public PhotinoWindow SetZoom(int zoom) => this;

    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;

    public PhotinoWindow SetUseOsDefaultLocation(bool useOsDefault) => this;

    public PhotinoWindow Center() => this;

    public PhotinoWindow Load(Uri uri) => this;

    public PhotinoWindow RegisterCustomSchemeHandler(string scheme, NetCustomSchemeDelegate handler) => this;

    public PhotinoWindow SetLocation(Point location)
    {
        if (_location != location)
        {
            _location = location;
            Raise(() => WindowLocationChanged?.Invoke(this, location));
        }

        return this;
    }

    public PhotinoWindow SetSize(Size size)
    {
        if (_size != size)
        {
            _size = size;
            Raise(() => WindowSizeChanged?.Invoke(this, size));
        }

        return this;
    }

    public PhotinoWindow SetMaximized(bool maximized)
    {
        if (_maximized != maximized)
        {
            _maximized = maximized;
            Raise(() => (maximized ? WindowMaximized : WindowRestored)?.Invoke(this, EventArgs.Empty));
        }

        return this;
    }

    public PhotinoWindow SetMinimized(bool minimized)
    {
        if (_minimized != minimized)
        {
            _minimized = minimized;
            Raise(() => (minimized ? WindowMinimized : WindowRestored)?.Invoke(this, EventArgs.Empty));
        }

        return this;
    }

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        WebMessageReceived += handler;
        return this;
    }

    public PhotinoWindow RegisterWindowCreatedHandler(EventHandler handler)
    {
        WindowCreated += handler;
        return this;
    }

    public PhotinoWindow RegisterWindowClosingHandler(NetClosingDelegate handler)
    {
        WindowClosing += handler;
        return this;
    }

    public PhotinoWindow RegisterMaximizedHandler(EventHandler handler)
    {
        WindowMaximized += handler;
        return this;
    }

    public PhotinoWindow RegisterRestoredHandler(EventHandler handler)
    {
        WindowRestored += handler;
        return this;
    }

    public PhotinoWindow RegisterMinimizedHandler(EventHandler handler)
    {
        WindowMinimized += handler;
        return this;
    }

    public PhotinoWindow RegisterLocationChangedHandler(EventHandler<Point> handler)
    {
        WindowLocationChanged += handler;
        return this;
    }

    public PhotinoWindow RegisterSizeChangedHandler(EventHandler<Size> handler)
    {
        WindowSizeChanged += handler;
        return this;
    }

    public PhotinoWindow RegisterFocusInHandler(EventHandler handler)
    {
        WindowFocusIn += handler;
        return this;
    }

    public PhotinoWindow RegisterFocusOutHandler(EventHandler handler)
    {
        WindowFocusOut += handler;
        return this;
    }

    /// <summary>Runs the action on the window's thread and waits for it; on that thread, at once. Once the window has
    /// closed, nothing runs it.</summary>
    public PhotinoWindow Invoke(Action workItem)
    {
        if (Environment.CurrentManagedThreadId == _thread)
        {
            workItem();
            return this;
        }

        using var done = new ManualResetEventSlim();
        if (Post(() =>
            {
                try
                {
                    workItem();
                }
                finally
                {
                    done.Set();
                }
            }))
        {
            WaitHandle.WaitAny([done.WaitHandle, _ended.WaitHandle]);
        }

        return this;
    }

    /// <summary>One line on standard output, written on the window's thread.</summary>
    public void SendWebMessage(string message)
    {
        if (!_created)
        {
            throw new ApplicationException("SendWebMessage cannot be called until after the Photino window is initialized.");
        }

        Invoke(() =>
        {
            if (!_closed)
            {
                Console.Out.WriteLine(message);
            }
        });
    }

    /// <summary>Asks the window to close: its closing handlers run on its thread, and any one of them can keep it open.</summary>
    public void Close()
    {
        if (!_created)
        {
            throw new ApplicationException("Close cannot be called until after the Photino window is initialized.");
        }

        Post(() => _closed = WindowClosing?.Invoke(this, EventArgs.Empty) != true);
    }

    /// <summary>"Creates" the window, then reads the page from standard input and runs the window's work on this
    /// thread until the window closes.</summary>
    public void WaitForClose()
    {
        _created = true;
        WindowCreated?.Invoke(this, EventArgs.Empty);
        new Thread(ReadPage) { IsBackground = true, Name = "Photino stand-in: the page" }.Start();
        foreach (var work in _work.GetConsumingEnumerable())
        {
            work();
            if (_closed)
            {
                break;
            }
        }

        _closed = true;
        _work.CompleteAdding();
        _ended.Set();
    }

    /// <summary>Each line is one message from the page; the end of the input closes the window.</summary>
    private void ReadPage()
    {
        while (Console.In.ReadLine() is { } line)
        {
            var message = line;
            Post(() => WebMessageReceived?.Invoke(this, message));
        }

        Post(() =>
        {
            WindowClosing?.Invoke(this, EventArgs.Empty);
            _closed = true;
        });
    }

    /// <summary>A change of state is told as the native window tells it: later, on the window's thread. Before the
    /// window is created, the value is only kept.</summary>
    private void Raise(Action raise)
    {
        if (_created)
        {
            Post(raise);
        }
    }

    private bool Post(Action work)
    {
        try
        {
            _work.Add(work);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Closed: nothing runs any more.
            return false;
        }
    }

    // The file dialogs: with no screen to show one on, each answers as a dialog the user closed.
    public Task<string[]> ShowOpenFileAsync(string title = "Choose file", string? defaultPath = null, bool multiSelect = false,
        (string Name, string[] Extensions)[]? filters = null) => Task.FromResult<string[]>([]);

    public Task<string[]> ShowOpenFolderAsync(string title = "Choose file", string? defaultPath = null, bool multiSelect = false) =>
        Task.FromResult<string[]>([]);

    public Task<string?> ShowSaveFileAsync(string title = "Choose file", string? defaultPath = null,
        (string Name, string[] Extensions)[]? filters = null) => Task.FromResult<string?>(null);
}

/// <summary>A monitor: the part of it windows may use.</summary>
public readonly struct Monitor
{
    public readonly Rectangle WorkArea;
}
