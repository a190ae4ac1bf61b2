using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Desktop.Updates;
using Braneto.Linux.Internal;

namespace Braneto.Desktop;

/// <summary>The single window hosting the terminal UI.</summary>
public partial class MainWindow : System.Windows.Window
{
    private const string HostName = "braneto.local";

    private readonly ServiceProvider _services;
    private readonly ISettingsStore _settings;
    private readonly PageChannel _channel;
    private readonly PageHost _page;
    private readonly WindowTheme _theme;
    private readonly QuitGate _quit;
    private GlobalHotkeys? _hotkeys;
    private TrayIcon? _tray;
    private int _badgeCount;
    /// <summary>The process-wide hotkey id while its chord is held, so a change can take it away again.</summary>
    private int? _jumpHotkey;
    /// <summary>The chord that brings the window forward and jumps to the next agent.</summary>
    public const string JumpChord = "Ctrl+Alt+J";
    private const string WebViewFolder = "WebView2";

    /// <summary>Solid cover drawn first, so startup reads as an empty window.</summary>
    private readonly StartupLoader _loader;
    /// <summary>The planned placement; cleared once the page has been revealed.</summary>
    private WindowPlacement.Target? _target;
    /// <summary>Shows the real window if the page never announces readiness, so
    /// a WebView2 failure cannot leave the app invisible.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _revealFallback;
    /// <summary>How long the page gets to prove it is alive. Generous, because
    /// its only job is to stop the window staying invisible forever.</summary>
    static readonly TimeSpan RevealTimeout = TimeSpan.FromSeconds(12);
    /// <summary>Long enough to replace a frozen white frame with a readable one.</summary>
    static readonly TimeSpan RevealFade = TimeSpan.FromMilliseconds(160);
    /// <summary>The longest the last layout snapshot may delay exit before the page is abandoned.</summary>
    static readonly TimeSpan SnapshotWait = TimeSpan.FromSeconds(1.5);
    private bool _closing;

    /// <summary>Creates the tray icon, which stands in for the window while it is
    /// hidden and goes away once the window is visible again.</summary>
    private TrayIcon CreateTray()
    {
        var tray = new TrayIcon(BringToFront, RequestQuit);

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) tray.Hide();
        };

        return tray;
    }

    /// <summary>Sends the window to the tray.</summary>
    private void HideToTray()
    {
        Hide();
        _tray?.Show();
    }

    /// <summary>Asks the quit gate and, once it agrees, quits on the dispatcher.</summary>
    internal void RequestQuit() =>
        _quit.Ask(() => Dispatcher.BeginInvoke(QuitNow));

    /// <summary>Allows the quit and closes the window.</summary>
    internal void QuitNow()
    {
        _quit.Allow();
        CloseOnce();
    }

    /// <summary>Lets a later Close go through without asking.</summary>
    internal void AllowQuit() => _quit.Allow();

    /// <summary>Raises the window, whatever state it is in or has drifted to since being sent away.</summary>
    internal void BringToFront()
    {
        var wasHidden = !IsVisible;
        Show();
        WindowInterop.Restore(this);
        // Showing a hidden window can leave WebView2 without a repaint, so it
        // shows its white clear-colour; forcing a resize makes it paint again.
        if (wasHidden) RepaintPage();
        Activate();
        Web.Focus();
    }

    /// <summary>Shrinks the page by a pixel and fits it back in the background,
    /// which forces a resize and so a repaint.</summary>
    private void RepaintPage()
    {
        Web.Width = Math.Max(0, Stage.ActualWidth - 1);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            FitPageToWindow);
    }

    /// <summary>Builds the services, the startup cover and the fallback reveal; the
    /// page is started and WebView2 loaded once the window is.</summary>
    public MainWindow()
    {
        _services = new ServiceCollection()
            .AddBraneto()
            .AddPlatform(new WindowsPlatform(this))
            .AddSingleton<ICredentialStore, WindowsCredentialStore>()
            .AddSingleton<Platform.IFontCatalog, WindowsFonts>()
            .AddSingleton<IUpdateInstaller, WindowsUpdateInstaller>()
            .AddSingleton<IAudioOutputs, WindowsAudio>()
            .AddSingleton<IClipboardWatch, WindowsClipboard>()
            .BuildServiceProvider();
        _settings = _services.GetRequiredService<ISettingsStore>();
        _channel = _services.GetRequiredService<PageChannel>();
        _page = _services.GetRequiredService<PageHost>();
        _theme = _services.GetRequiredService<WindowTheme>();
        _quit = _services.GetRequiredService<QuitGate>();
        OpenFolder.NamePipe(_services);
        _settings.Saved += _ =>
        {
            ApplyTheme();
            UpdateGlobalHotkeys();
        };

        InitializeComponent();
        WindowInterop.UseCustomChrome(this);
        SourceInitialized += (_, _) =>
        {
            WindowPlacement.Restore(this, _target = WindowPlacement.Plan(
                new Size(MinWidth, MinHeight), null));
        };
        Stage.SizeChanged += (_, _) => FitPageToWindow();
        ApplyTheme();
        _loader = new StartupLoader(LoaderMark, LoaderText, LoaderCaret);
        var dpi = VisualTreeHelper.GetDpi(this);
        _loader.ShowMark(dpi.DpiScaleX);
        DpiChanged += (_, e) => _loader.ShowMark(e.NewDpi.DpiScaleX);
        Loader.MouseLeftButtonDown += (_, _) => DragMove();
        _loader.Start();
        _revealFallback = new System.Windows.Threading.DispatcherTimer { Interval = RevealTimeout };
        _revealFallback.Tick += (_, _) => RevealPage();
        _revealFallback.Start();

        Loaded += async (_, _) =>
        {
            _hotkeys = new GlobalHotkeys(this);
            _tray = CreateTray();
            _page.Start();
            // Goes out before the page loads, so it waits in the channel until
            // the page listens.
            UpdateGlobalHotkeys();
            await InitializeWebViewAsync();
        };
    }

    private AppSettings Settings => _settings.Current;

    private void ApplyTheme()
    {
        var colors = _theme.Palette;
        var background = Brush(colors.Background);
        WindowInterop.Background = colors.Background;
        Background = background;
        Loader.Background = background;
        Frame.BorderBrush = Loader.Visibility == Visibility.Visible ? background : Brush(colors.Frame);
        LoaderText.Foreground = Brush(colors.Text);
        LoaderCaret.Fill = Brush(colors.Accent);
        // Keeps a never-painted page on the right canvas rather than clear white.
        Web.DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml(colors.Background);
    }

    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>Fades the startup cover away and hands focus to the page. Runs
    /// once, whether the page or the fallback timer calls it.</summary>
    internal void RevealPage()
    {
        _revealFallback.Stop();
        if (_target is null) return;   // already revealed
        _target = null;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, RevealFade);
        fade.Completed += (_, _) =>
        {
            Canvas.SetLeft(Web, 0);
            Canvas.SetTop(Web, 0);
            Loader.Visibility = Visibility.Collapsed;
            _loader.Stop();
            Frame.BorderBrush = Brush(_theme.Palette.Frame);
            Activate();
            Web.Focus();
        };
        LoaderBox.BeginAnimation(OpacityProperty, fade);
    }

    private void FitPageToWindow()
    {
        Web.Width = Stage.ActualWidth;
        Web.Height = Stage.ActualHeight;
    }
    private async System.Threading.Tasks.Task InitializeWebViewAsync()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Path.Combine(AppPaths.DataDirectory, WebViewFolder));
            await Web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            RevealPage();
            MessageBox.Show(this, "The Microsoft Edge WebView2 Runtime is required.", "Braneto");
            Close();
            return;
        }

        var core = Web.CoreWebView2;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;

        core.SetVirtualHostNameToFolderMapping(
            HostName, AppPaths.WebRoot, CoreWebView2HostResourceAccessKind.Deny);
        core.WebMessageReceived += OnWebMessage;
        core.PermissionRequested += OnPermissionRequested;
        core.NavigationCompleted += (_, _) => PostWindowState();
        core.Navigate($"https://{HostName}/index.html");
    }

    /// <summary>Lets this host's own page read the clipboard. Other requests keep their defaults.</summary>
    private static void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
            && e.Uri.StartsWith($"https://{HostName}/", StringComparison.OrdinalIgnoreCase))
            e.State = CoreWebView2PermissionState.Allow;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only this host's own page may call the native bridge. A stray iframe or
        // an external URL arriving here would otherwise get a terminal to spawn a
        // shell and paste keystrokes into it.
        if (!e.Source.StartsWith($"https://{HostName}/", StringComparison.OrdinalIgnoreCase))
            return;

        using var document = System.Text.Json.JsonDocument.Parse(
            e.WebMessageAsJson);
        var files = e.AdditionalObjects
            ?.OfType<CoreWebView2File>()
            .Select(file => file.Path)
            .ToList();
        _page.OnMessage(document.RootElement, files);
    }

    /// <summary>Posts to the page unless the window is closing.</summary>
    internal void PostToPage(string json)
    {
        if (!_closing) Web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    internal void HandleWindowAction(Messaging.FromPage.Window msg)
    {
        switch (msg.Action)
        {
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "maximize":
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
                break;
            case "close":
                Close();   // OnClosing keeps it in the tray or asks to quit, per the setting
                break;
            case "quit":
                RequestQuit();
                break;

            // Hands the gesture to Windows, so moving and sizing behave like a
            // native frame.
            case "drag":
                WindowInterop.BeginNonClientDrag(this, WindowInterop.HitTest.Caption);
                break;
            case "resize":
                if (WindowState == WindowState.Normal && msg.Edge is { } edge
                    && WindowInterop.EdgeHitTests.TryGetValue(edge, out var test))
                    WindowInterop.BeginNonClientDrag(this, test);
                break;
        }
    }

    /// <inheritdoc />
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // A 1px edge while not maximized; a maximized window fills the screen
        // and needs none.
        Frame.BorderThickness = new Thickness(WindowState == WindowState.Maximized ? 0 : 1);
        PostWindowState();

        if (WindowState == WindowState.Minimized
            && Settings.Interface.MinimizeTo == "tray")
            HideToTray();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        PostWindowState();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        PostWindowState();
    }

    /// <summary>Tells the page whether the window is maximized, minimized and in
    /// the foreground.</summary>
    private void PostWindowState() => _channel.Post(new Messaging.ToPage.WindowState(
        WindowState == WindowState.Maximized,
        WindowState == WindowState.Minimized,
        IsActive && WindowState != WindowState.Minimized));

    /// <summary>Holds the jump chord while its setting is on and frees it once it
    /// is off; tells the page when another app already holds it.</summary>
    private void UpdateGlobalHotkeys()
    {
        if (_hotkeys is null) return;

        if (Settings.Notifications.JumpHotkey)
        {
            if (_jumpHotkey is null)
            {
                _jumpHotkey = _hotkeys.Register(JumpChord, () =>
                {
                    BringToFront();
                    _channel.Post(new Messaging.ToPage.AgentsNext());
                });
                if (_jumpHotkey is null)
                    _channel.Post(new Messaging.ToPage.HotkeyTaken(JumpChord));
            }
        }
        else if (_jumpHotkey is { } held)
        {
            _hotkeys.Unregister(held);
            _jumpHotkey = null;
        }
    }

    /// <summary>Shows the number called for on the taskbar button, so the agent
    /// that needs you is findable without returning to Braneto.</summary>
    internal void ShowBadge(int count)
    {
        if (count == _badgeCount) return;
        _badgeCount = count;

        // Null until something assigns one.
        TaskbarItemInfo ??= new TaskbarItemInfo();
        TaskbarItemInfo.Overlay = count > 0 ? TaskbarBadge.Render(count) : null;
        // The caption reads "Braneto" with no badge, so the button is otherwise
        // anonymous until something needs attention. Name it after the state too.
        TaskbarItemInfo.Description = count > 0
            ? $"Braneto: {count} terminal{(count == 1 ? " needs" : "s need")} you"
            : "Braneto";

        _tray?.SetTip(TaskbarItemInfo.Description);
    }

    /// <summary>Closes the window unless it is already closing.</summary>
    internal void CloseOnce()
    {
        if (_closing) return;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close button and Alt+F4 both land here: a window set to the tray
        // goes there, otherwise quitting is asked for.
        if (!_quit.Quitting)
        {
            e.Cancel = true;

            if (Settings.Interface.CloseAction == "tray")
                HideToTray();
            else
                RequestQuit();
            return;
        }

        // Gives the page a last chance to save its layout; the timer closes
        // anyway if it does not answer in time.
        if (_page.WantsLastSnapshot && Web.CoreWebView2 is not null)
        {
            e.Cancel = true;
            _page.RequestSnapshot();
            var fallback = new System.Windows.Threading.DispatcherTimer { Interval = SnapshotWait };
            fallback.Tick += (_, _) =>
            {
                fallback.Stop();
                CloseOnce();
            };
            fallback.Start();
            return;
        }

        _closing = true;
        WindowPlacement.Save(this, null);

        _hotkeys?.Dispose();
        _tray?.Dispose();
        _services.Dispose();

        base.OnClosing(e);
    }
}

/// <summary>Turns a surfaced agent alert into a Windows toast.</summary>
sealed class Notifications
{
    /// <summary>The toast API rejects a tag longer than this.</summary>
    const int MaxTag = 64;

    const string DisplayNameValue = "DisplayName";

    /// <summary>Explicit because a packaged build has an identity and an unpackaged one does not.</summary>
    public const string AppId = "Braneto.Braneto";

    /// <summary>The group every toast of this app is shown and withdrawn in.</summary>
    const string Group = "agents";

    readonly Dictionary<string, Windows.UI.Notifications.ToastNotification> _shown = [];

    /// <summary>Set by BRANETO_TOAST_LOG: records each toast instead of showing it.</summary>
    readonly string? _log;

    Windows.UI.Notifications.ToastNotifier? _notifier;

    readonly Action<string> _activated;

    /// <param name="activated">Called with the terminal a clicked toast named.</param>
    public Notifications(Action<string> activated)
    {
        var log = Environment.GetEnvironmentVariable("BRANETO_TOAST_LOG");
        _log = log is { Length: > 0 } ? log : null;
        _activated = activated;
    }

    /// <summary>Shows the terminal's toast, in place of the one it showed before; a click on it
    /// names the terminal to <c>activated</c>.</summary>
    public void Show(string terminal, string title, string body)
    {
        if (_log is not null)
        {
            File.AppendAllText(_log, System.Text.Json.JsonSerializer.Serialize(new LoggedToast(terminal, title, body)) + Environment.NewLine);
            return;
        }
        var toast = new Windows.UI.Notifications.ToastNotification(ToastXml(terminal, title, body))
        {
            Tag = Tag(terminal),
            Group = Group,
        };
        toast.Activated += (_, _) => _activated(terminal);
        _shown[terminal] = toast;
        (_notifier ??= CreateNotifier()).Show(toast);
    }

    /// <summary>Takes the toast for a terminal that no longer wants attention away,
    /// so the Notifications center does not offer a call that is already answered.</summary>
    public void Withdraw(string terminal)
    {
        if (_log is not null || !_shown.Remove(terminal)) return;
        try { Windows.UI.Notifications.ToastNotificationManager.History.Remove(Tag(terminal), Group, AppId); }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // The toast may already be gone; there is nothing left to do.
        }
    }

    static string Tag(string terminal) =>
        terminal.Length > MaxTag ? terminal[..MaxTag] : terminal;

    static Windows.UI.Notifications.ToastNotifier CreateNotifier()
    {
        Register(Path.Combine(AppPaths.Assets, "toast.png"));
        return Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(AppId);
    }

    /// <summary>The identity a toast shows. Unpackaged, Windows finds the name
    /// and icon here.</summary>
    static void Register(string icon)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser
            .CreateSubKey($@"Software\Classes\AppUserModelId\{AppId}");
        key.SetValue(DisplayNameValue, "Braneto");
        if (File.Exists(icon)) key.SetValue("IconUri", icon);
    }

    /// <summary>The toast's document: its title and one line saying which
    /// terminal it is about. Nothing else, because nothing else helps pick it out.</summary>
    public static Windows.Data.Xml.Dom.XmlDocument ToastXml(string terminal, string title, string body)
    {
        var document = new Windows.Data.Xml.Dom.XmlDocument();
        document.LoadXml(ToastXmlText(terminal, title, body));
        return document;
    }

    public static string ToastXmlText(string terminal, string title, string body) =>
        $"""
        <toast launch="{Escape($"terminal={terminal}")}">
          <visual><binding template="ToastGeneric"><text hint-maxLines="1">{Escape(title)}</text><text>{Escape(body)}</text></binding></visual>
        </toast>
        """;

    static string Escape(string text) => System.Security.SecurityElement.Escape(text) ?? "";

    private sealed record LoggedToast(string Terminal, string Title, string Body);
}
