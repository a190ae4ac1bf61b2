/*
 * Serves the shared desktop code's platform interfaces on Windows, all backed by the one
 * MainWindow. Messages for the page go through _held and are posted on the window's Dispatcher, so
 * Send can be called from any thread and early messages reach the page after PageReady. Calls that
 * change the window are queued to the Dispatcher, while the file dialogs run modally on the
 * calling thread and return completed tasks. Shell actions go through explorer.exe or the shell's
 * file associations, notifications are created on first use, and sign-in start is a value under
 * the current user's Run key.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop;

internal sealed class WindowsPlatform : IPageSink, IAppWindow, IFileDialogs, IDesktopShell,
    INotifier, ISystemProcesses, ISignInStart, ISystemTheme
{
    public event Action<string>? Clicked;
    private Notifications? _notifications;
    private DragPictureWindow? _dragPicture;
    private MainWindow window;
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightTheme = "AppsUseLightTheme";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Braneto background shells";
    private const string Explorer = "explorer.exe";

    public WindowsPlatform(MainWindow window) => this.window = window;

    /// <summary>What the host sent before the page could hear it, sent once the page is ready.</summary>
    private readonly HeldMessages _held = new();

    /// <summary>Hands the page a message, from any thread. Until the page is ready it is held, and sent then.</summary>
    public void Send(string json) => _held.Send(json, Post);

    /// <summary>
    /// InvokeAsync is not awaited, so the sender never waits for the UI thread; messages reach
    /// PostToPage in the order they were queued.
    /// </summary>
    private void Post(string json) => window.Dispatcher.InvokeAsync(() => window.PostToPage(json));

    /// <summary>
    /// A missing key gives null and a missing value gives 0; both read as dark, so only 1 means
    /// light.
    /// </summary>
    public bool PrefersLight => Microsoft.Win32.Registry.GetValue(
        PersonalizeKey, AppsUseLightTheme, 0) is int mode && mode == 1;

    public string StartFolder => App.StartFolder;

    public void BringToFront()
    {
        window.Dispatcher.InvokeAsync(window.BringToFront);
    }

    /// <summary>
    /// Unlike its neighbours, this calls the window directly, with no Dispatcher hop.
    /// </summary>
    public void Act(FromPage.Window action) => window.HandleWindowAction(action);

    /// <summary>
    /// Both are queued on the Dispatcher; CloseNow quits at once, while Quit goes through the
    /// window's quit request.
    /// </summary>
    public void CloseNow() => window.Dispatcher.BeginInvoke(window.QuitNow);
    public void Quit() => window.Dispatcher.BeginInvoke(window.RequestQuit);

    public void ShowBadge(int count) => window.ShowBadge(count);
    public void PageReady()
    {
        // Held messages are released through Post, the same queue that later sends use.
        _held.Release(Post);
        window.RevealPage();
    }

    /// <summary>The page as WebView2 last drew it, a base64 JPEG; empty before there is a page.</summary>
    public async Task<string> CapturePageAsync()
    {
        // CoreWebView2 is null until WebView2 has initialized.
        if (window.Web.CoreWebView2 is not { } page) return "";
        using var image = new MemoryStream();
        await page.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, image);
        return Convert.ToBase64String(image.ToArray());
    }

    /// <summary>
    /// One drag window is created on first use and reused; owning it to the main window keeps it
    /// above that window.
    /// </summary>
    public void ShowDragPicture(FromPage.DragPicture picture) =>
        (_dragPicture ??= new DragPictureWindow { Owner = window }).Show(picture);

    /// <param name="over">Not used: the dialog floats over the one window there is.</param>
    public Task<string?> PickFolderAsync(string title, string initial, string? over = null)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = title,
            InitialDirectory = initial,
        };
        // ShowDialog returns true only when the user confirms, so cancelling or closing yields
        // null.
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FolderName : null);
    }

    public Task<string?> PickLayoutToSaveAsync(string fileName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export workspace layout",
            FileName = fileName,
            Filter = "Braneto layout (*.yml)|*.yml|All files (*.*)|*.*",
            DefaultExt = ".yml",
        };
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FileName : null);
    }

    public Task<string?> PickLayoutToOpenAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import workspace layout",
            Filter = "Braneto layout (*.yml;*.yaml)|*.yml;*.yaml|All files (*.*)|*.*",
        };
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FileName : null);
    }

    public Task<string?> PickZipToSaveAsync(string fileName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export history",
            FileName = fileName,
            Filter = "Zip archive (*.zip)|*.zip",
            DefaultExt = ".zip",
        };
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FileName : null);
    }

    public Task<string?> PickTextToSaveAsync(string fileName, string folder)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save note",
            FileName = fileName,
            InitialDirectory = folder,
            Filter = "Text files (*.txt;*.md)|*.txt;*.md|All files (*.*)|*.*",
        };
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FileName : null);
    }

    public Task<string?> PickTextToOpenAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open in the Notepad",
            Filter = "All files (*.*)|*.*|Text files (*.txt;*.md)|*.txt;*.md",
        };
        return Task.FromResult(dialog.ShowDialog(window) == true ? dialog.FileName : null);
    }

    public Task<IReadOnlyList<string>> PickFilesAsync(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Multiselect = true };
        // Cancelling gives an empty list rather than null.
        return Task.FromResult<IReadOnlyList<string>>(dialog.ShowDialog(window) == true ? dialog.FileNames : []);
    }

    public void OpenFolder(string folder)
    {
        // The folder is quoted so a path with spaces reaches Explorer as one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Explorer,
            "\"" + folder + "\"")
        {
            UseShellExecute = true,
        });
    }

    public void RevealFile(string file)
    {
        // The /select, switch opens the containing folder with the file selected.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Explorer,
            "/select,\"" + file + "\"")
        {
            UseShellExecute = true,
        });
    }

    public void OpenFile(string file)
    {
        // Shell execute opens the file with its associated program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file)
        {
            UseShellExecute = true,
        });
    }

    public void Trash(string path) => WindowsShell.Recycle(path);

    public string DownloadsFolder => WindowsShell.Downloads;

    public void OpenUrl(Uri url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri)
        {
            UseShellExecute = true,
        });
    }

    public void Notify(string terminal, string title, string body)
    {
        // Clicks are forwarded through Clicked, which is read at click time, so handlers added
        // after the first notification still receive them.
        _notifications ??= new Notifications(clicked => Clicked?.Invoke(clicked));
        _notifications.Show(terminal, title, body);
    }

    /// <summary>
    /// Before the first Notify there is nothing to withdraw, so this does nothing.
    /// </summary>
    public void Withdraw(string terminal) => _notifications?.Withdraw(terminal);

    public IReadOnlyDictionary<string, int[]> TerminalPorts(
        IReadOnlyDictionary<string, int> sessionPids)
    {
        // Pairs each listening socket's process id with its port, then groups the pairs by the
        // terminal that owns the process, using the session pids and the process parent ids.
        return ListeningPorts.ByTerminal(
            Ports.Listening().Select(l => (l.Pid, l.Port)),
            ListeningPorts.TerminalOwners(sessionPids, Ports.ParentIds()));
    }

    /// <summary>
    /// Recognises WebView2's own processes by executable name, ignoring case.
    /// </summary>
    public bool IsBrowserEngine(ProcessEntry process) =>
        process.Exe.Equals(BrowserEngine, StringComparison.OrdinalIgnoreCase);

    private const string BrowserEngine = "msedgewebview2.exe";

    /// Removing an absent value is not failure; deleting the whole Run key is forbidden.
    public void Set(bool wanted, string hostExe)
    {
        try
        {
            // Opened writable; if the Run key is absent, key is null and nothing changes.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            var enabled = key?.GetValue(RunValue) is not null;
            // The exe path is quoted so a path with spaces runs as one command. DeleteValue with
            // false does not throw if the value vanished in the meantime.
            if (wanted && !enabled) key?.SetValue(RunValue, "\"" + hostExe + "\"");
            else if (!wanted && enabled) key?.DeleteValue(RunValue, false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }
}
