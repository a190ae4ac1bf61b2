using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using Photino.NET;

namespace Braneto.Linux;

/// <summary>
/// Gives a macOS window what Photino has no hook for: a web view opened by `window.open`, and the rounded corners
/// macOS doesn't give a borderless window. "WKWebView" is in WebKit's framework, which Photino loads already.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacWindows
{
    /// <summary>macOS's own window corner radius,
    /// so a window we round has corners that match the ones macOS gives its own.</summary>
    private const double CornerRadius = 10;

    /// <summary>NSWindow's closable, miniaturizable and resizable style bits
    /// (bits 1, 2 and 3), with no title bar, so that the web view fills the whole window.</summary>
    private const nuint DetachedStyle = 14;

    /// <summary>The web view's autoresizing mask: width and height
    /// (bits 1 and 4) following its window.</summary>
    private const nuint FillParent = 18;

    /// <summary>NSFloatingWindowLevel.</summary>
    private const nint FloatingLevel = 3;

    /// <summary>NSNormalWindowLevel.</summary>
    private const nint NormalLevel = 0;

    /// <summary>The alpha value of a window we fade away for a while (half).</summary>
    private const double FadedAlpha = 0.5;

    /// <summary>The alpha value of a window in full colour.</summary>
    private const double SolidAlpha = 1;
    private const string BlankPage = "about:blank";

    /// <summary>The class of a window macOS has no chrome on - NSWindowBorderless.</summary>
    private const string BorderlessWindowClass = "NSWindowBorderless";

    /// <summary>Telling a window's own web view apart from the chrome around it.</summary>
    private const string WebViewClass = "WKWebView";

    /// <summary>The selector of an Objective-C method added to a class - a reference to one such method.</summary>
    private const string MainClosingSelector = "branetoMainWindowWillClose:";

    /// <summary>"v@:@" - returns nothing, and takes the object we're handed.</summary>
    private const string VoidWithObject = "v@:@";

    /// <summary>The main window's web view.</summary>
    private static nint _mainView;

    /// <summary>A web view's magnification while the zoom is 100%.</summary>
    private const double NotMagnified = 1;

    /// <summary>How to run work on the main window's thread.</summary>
    private static Action<Action>? _onMain;

    /// <summary>The rectangle a screen keeps clear of the menu bar and the Dock.</summary>
    private const string VisibleFrame = "visibleFrame";

    /// <summary>The selector that sets a web view's UI delegate.</summary>
    private const string SetUIDelegate = "setUIDelegate:";
    private static readonly Size DetachedMinSize = new(width: 320, height: 160);
    private static readonly List<Opened> Open = [];

    /// <summary>The frame of a detached window while it's maximized, while we zoom it to fill the screen.</summary>
    private static readonly Dictionary<nint, MacObjC.Rect> Restore = [];
    private static readonly CreateWebView OnCreate = Create;
    private static readonly WebViewClosed OnClose = Closed;
    private static readonly WindowClosing OnMainClosing = MainClosing;

    /// <summary>The zoom level Braneto's own page uses - so that a detached window a script opens later starts at the
    /// same place rather than full size.</summary>
    private static double _zoom = 1;

    /// <summary>The main window (the one holding <see cref="_mainView"/>).</summary>
    public static nint Main { get; private set; }

    /// <summary>Lets the UI know where a detached window ended up, for the next time it's opened.</summary>
    public static Action<string, double, double, double, double>? Placed { get; set; }

    /// <summary>
    /// Finds the window Photino opened - the first one holding a web view - and hooks the web view's popup windows.
    /// </summary>
    public static void Hook(Action<Action> onMain, double zoom)
    {
        _onMain = onMain;
        _zoom = zoom;
        MacObjC.Load();

        var windows = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSApplication"), "sharedApplication"), "windows");
        for (nint index = 0, count = MacObjC.Send(windows, "count"); index < count && Main == nint.Zero; index++)
        {
            var window = MacObjC.Send(windows, "objectAtIndex:", index);
            var view = WebViewIn(window);
            if (view == nint.Zero)
            {
                continue;
            }

            Main = window;
            _mainView = view;
            Zoom(view, _zoom);
            MacWindowDrag.TakeFirstClickOnTitleBar(() => _zoom);
            Round(window, round: true);
            MacPlacement.Restore(window);
            MacObjC.Send(MacObjC.Send(MacObjC.Send(view, "configuration"), "preferences"),
                "setJavaScriptCanOpenWindowsAutomatically:", true);

            var shell = MacObjC.Send(view, "UIDelegate");
            var shellClass = MacObjC.ClassOf(shell);
            if (shellClass == nint.Zero)
            {
                continue;
            }

            MacObjC.AddMethod(shellClass, "webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:",
                OnCreate, "@@:@@@@");
            MacObjC.AddMethod(shellClass, "webViewDidClose:", OnClose, VoidWithObject);
            MacObjC.Send(view, SetUIDelegate, nint.Zero);
            MacObjC.Send(view, SetUIDelegate, shell);
            MacObjC.AddMethod(shellClass, MainClosingSelector, OnMainClosing, VoidWithObject);
            MacObjC.Send(MacObjC.Send(MacObjC.Class("NSNotificationCenter"), "defaultCenter"),
                "addObserver:selector:name:object:", shell, MacObjC.Sel(MainClosingSelector),
                MacObjC.NsString("NSWindowWillCloseNotification"), window);
        }
    }

    /// <summary>Finds a window's own web view - or zero where it has none.</summary>
    private static nint WebViewIn(nint window)
    {
        var content = MacObjC.Send(MacObjC.Send(window, "contentView"), "subviews");
        var webView = MacObjC.Class(WebViewClass);
        for (nint index = 0, count = MacObjC.Send(content, "count"); index < count; index++)
        {
            var view = MacObjC.Send(content, "objectAtIndex:", index);
            if (MacObjC.SendBool(view, "isKindOfClass:", webView))
            {
                return view;
            }
        }

        return nint.Zero;
    }

    /// <summary>Rounds a window's content - and gives the window's own shadow its rounded shape.</summary>
    private static void Round(nint window, bool round)
    {
        var content = MacObjC.Send(window, "contentView");
        MacObjC.Send(content, "setWantsLayer:", true);
        var layer = MacObjC.Send(content, "layer");
        MacObjC.Send(layer, "setCornerRadius:", round ? CornerRadius : 0);
        MacObjC.Send(layer, "setMasksToBounds:", true);
        MacObjC.Send(window, "setOpaque:", false);
        MacObjC.Send(window, "setBackgroundColor:", MacObjC.Send(MacObjC.Class("NSColor"), "clearColor"));
        MacObjC.Send(window, "setHasShadow:", true);
        MacObjC.Send(window, "invalidateShadow");
    }

    /// <summary>
    /// Sets the zoom level for every one of Braneto's own windows - and remembers it, for a detached window opened
    /// after this call.
    /// </summary>
    public static void SetZoom(double factor)
    {
        _zoom = factor;
        Zoom(_mainView, factor);
        foreach (var window in Open)
        {
            Zoom(window.View, factor);
        }
    }

    /// <summary>Sets a web view's zoom level.</summary>
    /// <remarks>
    /// WebKit's own page zoom where the web view offers it, rather than the web view's magnification, which rescales
    /// the whole view instead of reflowing the page.
    /// </remarks>
    private static void Zoom(nint view, double factor)
    {
        if (view == nint.Zero)
        {
            return;
        }

        if (MacObjC.SendBool(view, "respondsToSelector:", MacObjC.Sel("setPageZoom:")))
        {
            MacObjC.Send(view, "setMagnification:", NotMagnified);
            MacObjC.Send(view, "setPageZoom:", factor);
        }
        else
        {
            MacObjC.Send(view, "setMagnification:", factor);
        }
    }

    /// <summary>Whether <paramref name="window"/> is currently maximized.</summary>
    public static bool IsMaximized(nint window) => Restore.ContainsKey(window);

    /// <summary>Fills the screen - or goes back to what it was before Braneto last filled its screen.</summary>
    public static void ToggleMaximized(nint window)
    {
        if (window == nint.Zero)
        {
            return;
        }

        if (Restore.Remove(window, out var restore))
        {
            MacObjC.SetFrame(window, restore);
            Round(window, round: true);
        }
        else
        {
            Restore[window] = MacObjC.SendRect(window, "frame");
            MacObjC.SetFrame(window, UsableArea(window));
            Round(window, round: false);
        }
    }

    /// <summary>Forgets what <paramref name="window"/> was before it was maximized, and rounds it again.</summary>
    public static void Unmaximized(nint window)
    {
        if (!Restore.Remove(window))
        {
            return;
        }

        Round(window, round: true);
    }

    /// <summary>Answers <c>webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:</c> with a new
    /// detached window's web view.</summary>
    /// <remarks>
    /// Only a blank page gets a window; anything else the page asked to open gets nothing.
    /// </remarks>
    private static nint Create(nint self, nint selector, nint webView, nint configuration, nint action, nint features)
    {
        try
        {
            var url = MacObjC.Text(MacObjC.Send(MacObjC.Send(MacObjC.Send(action, "request"), "URL"),
                "absoluteString"));
            if (!string.IsNullOrEmpty(url) && url != BlankPage)
            {
                return nint.Zero;
            }

            var frame = FrameFrom(features);
            var borderless = MacObjC.Class(BorderlessWindowClass);
            var window = MacObjC.InitWindow(
                MacObjC.Send(borderless == nint.Zero ? MacObjC.Class("NSWindow") : borderless, "alloc"),
                frame, DetachedStyle);
            var content = MacObjC.Send(window, "contentView");
            var view = MacObjC.InitWithFrame(MacObjC.Send(MacObjC.Class(WebViewClass), "alloc"),
                MacObjC.SendRect(content, "bounds"), configuration);
            MacObjC.Send(view, "setAutoresizingMask:", (nint)FillParent);
            MacObjC.Send(content, "addSubview:", view);
            MacObjC.Send(view, SetUIDelegate, self);
            MacObjC.Send(view, "setNavigationDelegate:", MacObjC.Send(webView, "navigationDelegate"));
            Zoom(view, _zoom);
            Round(window, round: true);

            Open.Add(new Opened(window, view));
            MacObjC.Send(window, "makeKeyAndOrderFront:", nint.Zero);
            return view;
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException)
        {
            // Not a macOS app after all: return nothing, and WebKit cancels the open rather than crashing on a nil.
            return nint.Zero;
        }
    }

    /// <summary>What the "x", "y", "width" and "height" features the page asked for say.</summary>
    /// <remarks>
    /// A y is measured down from the screen's top edge, the way DOM geometry is - so the y back up the screen is the
    /// screen's height less it, less the window's.
    /// </remarks>
    private static MacObjC.Rect FrameFrom(nint features)
    {
        double Feature(string name, double otherwise)
        {
            var value = MacObjC.Send(features, name);
            return value == nint.Zero ? otherwise : MacObjC.SendDouble(value, "doubleValue");
        }

        var main = MacObjC.SendRect(Main, "frame");
        var primaryScreen = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSScreen"), "screens"), "objectAtIndex:", 0);
        var screenHeight = MacObjC.SendRect(primaryScreen, "frame").Height;

        var width = Feature("width", main.Width);
        var height = Feature("height", main.Height);
        var x = Feature("x", main.X);
        var y = Feature("y", screenHeight - main.Y - main.Height);
        return OnScreen(new MacObjC.Rect(x, screenHeight - y - height, width, height), main);
    }

    /// <summary>Keeps a new window where its title bar shows - or else centres it over the main window.</summary>
    private static MacObjC.Rect OnScreen(MacObjC.Rect frame, MacObjC.Rect main)
    {
        if (MacPlacement.TitleBarShows(frame))
        {
            return frame;
        }

        // A place off the screen - say, the last time the displays moved about - would put a window somewhere there's
        // no title bar to drag it back by, so it goes back over the main window instead.
        var usable = UsableArea(Main);
        var width = System.Math.Min(frame.Width, usable.Width);
        var height = System.Math.Min(frame.Height, usable.Height);
        return new MacObjC.Rect(main.X + (main.Width - width) / 2, main.Y + (main.Height - height) / 2, width, height);
    }

    /// <summary>Where a window's fitted to, zoomed to: its screen's visible frame - the screen less the menu bar and the Dock.</summary>
    /// <remarks>
    /// Zoomed fills the screen - but below the menu bar and beside any Dock rather than behind them, unlike the
    /// screen's whole frame. A window on no screen uses the main screen's.
    /// </remarks>
    private static MacObjC.Rect UsableArea(nint window)
    {
        var screen = MacObjC.Send(window, "screen");
        return MacObjC.SendRect(screen != nint.Zero ? screen : MacObjC.Send(MacObjC.Class("NSScreen"), "mainScreen"),
            VisibleFrame);
    }

    /// <summary>Forgets a detached window whose web view was closed (its own <code>window.close()</code>), and closes it.</summary>
    private static void Closed(nint self, nint selector, nint webView)
    {
        var window = Open.Find(o => o.View == webView);
        if (window == null)
        {
            return;
        }

        Open.Remove(window);
        Restore.Remove(window.Window);
        MacObjC.Send(window.Window, "close");
    }

    /// <summary>Saves the main window's placement as it closes, and closes every detached window with it.</summary>
    private static void MainClosing(nint self, nint selector, nint notification)
    {
        var placement = Restore.TryGetValue(Main, out var frame) ? frame : (MacObjC.Rect?)null;
        MacPlacement.Save(Main, placement);
        CloseAll();
    }

    /// <summary>Gives its name to the first detached window that has none yet, and reports where it is.</summary>
    public static void Named(string name)
    {
        var window = Open.Find(o => o.Name == null);
        if (window == null)
        {
            return;
        }

        window.Name = name;
        Report(window);
    }

    /// <summary>Closes every detached window.</summary>
    public static void CloseAll()
    {
        foreach (var window in Open.ToList())
        {
            MacObjC.Send(window.Window, "close");
        }

        Open.Clear();
    }

    /// <summary>Does what the page's toolbar and dragging and resizing a window ask for on a detached window.</summary>
    public static void Act(string name, string action, string? edge)
    {
        if (action == "opened")
        {
            Named(name);
            return;
        }

        var opened = Open.Find(o => o.Name == name);
        var onMain = _onMain;
        if (opened == null || onMain == null)
        {
            return;
        }

        var window = opened.Window;
        switch (action)
        {
            case "minimize":
                MacObjC.Send(window, "miniaturize:", nint.Zero);
                break;
            case "maximize":
                ToggleMaximized(window);
                break;
            case "drag":
                Unmaximized(window);
                MacWindowDrag.BeginMove(window, onMain, () => onMain(() => Report(opened)));
                break;
            case "resize" when edge != null && !IsMaximized(window):
                MacWindowDrag.BeginResize(window, edge, DetachedMinSize, onMain, () => onMain(() => Report(opened)));
                break;
            case "focus":
                MacObjC.Send(MacObjC.Send(MacObjC.Class("NSApplication"), "sharedApplication"),
                    "activateIgnoringOtherApps:", true);
                MacObjC.Send(window, "makeKeyAndOrderFront:", nint.Zero);
                break;
            case "notOnTop" or "onTop":
                MacObjC.Send(window, "setLevel:", action == "onTop" ? FloatingLevel : NormalLevel);
                break;
            case "fade" or "solid":
                MacObjC.Send(window, "setAlphaValue:", action == "fade" ? FadedAlpha : SolidAlpha);
                break;
        }
    }

    /// <summary>Records where a window is now for next time it's opened - nothing that's since been maximized.</summary>
    private static void Report(Opened opened)
    {
        var name = opened.Name;
        if (name == null || IsMaximized(opened.Window))
        {
            return;
        }

        var frame = MacObjC.SendRect(opened.Window, "frame");
        var primaryScreen = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSScreen"), "screens"), "objectAtIndex:", 0);
        var screenTop = MacObjC.SendRect(primaryScreen, "frame").Height;
        Placed?.Invoke(name, frame.X, screenTop - frame.Y - frame.Height, frame.Width, frame.Height);
    }

    /// <summary>A detached window the page opened, and its own web view.</summary>
    private sealed class Opened(nint window, nint view)
    {
        /// <summary>The NSWindow of this mac window.</summary>
        public nint Window { get; } = window;

        /// <summary>The WKWebView in this mac window.</summary>
        public nint View { get; } = view;

        /// <summary>The window's name, once the page has given it one.</summary>
        public string? Name { get; set; }
    }

    /// <summary>The native signature of <c>webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:</c>.</summary>
    private delegate nint CreateWebView(nint self, nint selector, nint webView, nint configuration, nint action,
        nint features);

    /// <summary>Names of the window features a page may ask for.</summary>
    private static class Features
    {
        public const string Width = "width";
        public const string Height = "height";
        public const string Windows = "windows";
    }

    /// <summary>The native signature of <c>webViewDidClose:</c>.</summary>
    private delegate void WebViewClosed(nint self, nint selector, nint webView);
    private delegate void WindowClosing(nint self, nint selector, nint notification);
}
