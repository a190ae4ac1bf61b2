using System.ComponentModel;
using System.Linq;
using Photino.NET;
using Braneto.Desktop;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Linux;

/// <summary>
///   The Linux desktop: freedesktop tools for files, notifications, theme and autostart, and procfs
///   for the ports terminals listen on.
/// </summary>
sealed class LinuxPlatform(Action<string> send, string startFolder)
    : PhotinoPlatform(send, startFolder), IDesktopShell, INotifier, ISystemProcesses, ISignInStart, ISystemTheme
{
    const string DarkScheme = "dark";
    const string AutostartEntry = "braneto-host.desktop";

    // WebKitWebProcess across the WebKitGTK releases this speaks to.
    const string BrowserEngine = "WebKit";

    const string DownloadDirKey = "XDG_DOWNLOAD_DIR=";
    const string HomePrefix = "$HOME/";
    const string DownloadsName = "Downloads";
    const string XdgOpen = "xdg-open";

    // GNOME's color-scheme key, read through gsettings.
    static readonly string[] ColorSchemeQuery =
        ["get", "org.gnome.desktop.interface", "color-scheme"];

    /// <summary>
    ///   Light unless the color-scheme setting names dark; no answer at all counts as not light.
    /// </summary>
    public bool PrefersLight
    {
        get
        {
            var scheme = Query("gsettings", ColorSchemeQuery);
            // A substring test, ignoring case, so any scheme value that names dark counts as dark.
            return scheme is not null && !scheme.Contains(DarkScheme, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Notifications here carry no action, so nothing is ever clicked.</summary>
    public event Action<string>? Clicked
    {
        add { }
        remove { }
    }

    /// <summary>
    /// An empty XDG_CONFIG_HOME counts as unset and falls back to .config in the home.
    /// </summary>
    static string ConfigHome =>
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is {Length: > 0} value
            ? value
            : Path.Combine(Home, ".config");

    public void OpenFolder(string folder) => Run(XdgOpen, folder);

    /// <summary>Asks the file manager over D-Bus to show the file, and opens its folder when that fails.</summary>
    public void RevealFile(string file)
    {
        // The argument is a quoted string inside the call's syntax, so a quote in the path is escaped.
        var uri = new Uri(file).AbsoluteUri.Replace("'", "%27");
        // ShowItems takes the URI list and a startup id, which is passed empty; a false result
        // falls through to opening the folder.
        if (!Run("gdbus",
                "call", "--session",
                "--dest", "org.freedesktop.FileManager1",
                "--object-path", "/org/freedesktop/FileManager1",
                "--method", "org.freedesktop.FileManager1.ShowItems",
                $"['{uri}']", string.Empty))
        {
            OpenFolder(Path.GetDirectoryName(file)!);
        }
    }

    /// <summary>Opens the file with the desktop's default application.</summary>
    public void OpenFile(string file) => Run(XdgOpen, file);

    /// <summary>Moves the path to the trash through gio.</summary>
    public void Trash(string path)
    {
        try
        {
            // The "--" keeps a path starting with a dash from being read as a gio option.
            PhotinoPlatform.RunToEnd("gio", $"Couldn't move {Path.GetFileName(path)} to the trash.", ["trash", "--", path]);
        }
        catch (Win32Exception)
        {
            // gio itself could not be started.
            throw new IOException("Moving to the trash needs gio (the glib2 tools).");
        }
    }

    /// <summary>
    ///   The download folder named in user-dirs.dirs under the config home; Downloads in the home when
    ///   it is unset, empty or the bare home, and the file can't be read.
    /// </summary>
    public string DownloadsFolder
    {
        get
        {
            var dirs = Path.Combine(ConfigHome, "user-dirs.dirs");
            try
            {
                // A missing file reads as empty text, which gives Downloads in the home.
                return DownloadsIn(File.Exists(dirs) ? File.ReadAllText(dirs) : "", Home);
            }
            catch (Exception ex) when (Storage.IsFileError(ex))
            {
                // An unreadable file gets the same fallback as a missing one.
                return DownloadsIn("", Home);
            }
        }
    }

    /// <summary>The file's own answer, separated from where it was read from.</summary>
    internal static string DownloadsIn(string userDirs, string home)
    {
        // Only the first matching line counts, after trimming; for example,
        // XDG_DOWNLOAD_DIR="$HOME/Dl" gives $HOME/Dl.
        var value = userDirs.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(DownloadDirKey, StringComparison.Ordinal))
            ?[DownloadDirKey.Length..]
            .Trim('"');
        // A value naming the bare home would put downloads straight into the home, so it maps to
        // Downloads there instead.
        if (value is null or "" or "$HOME" or HomePrefix)
        {
            return Path.Combine(home, DownloadsName);
        }

        // Any value without the $HOME/ prefix, such as an absolute path, is returned as written.
        if (!value.StartsWith(HomePrefix, StringComparison.Ordinal))
        {
            return value;
        }

        // For example, with home /home/u, $HOME/Dl becomes /home/u/Dl.
        return Path.Combine(home, value[HomePrefix.Length..]);
    }

    public void OpenUrl(Uri url) => Run(XdgOpen, url.AbsoluteUri);

    /// <summary>Shows the notification through notify-send, under the app's own name and icon.</summary>
    public void Notify(string terminal, string title, string body)
    {
        // Named explicitly; otherwise the notification would carry the host process's name.
        Run("notify-send", "--app-name=Braneto", "--icon=braneto", title, body);
    }

    /// <summary>
    /// Notify keeps no handle to the notification, so there is nothing to withdraw.
    /// </summary>
    public void Withdraw(string terminal)
    {
    }

    /// <summary>
    ///   The listening TCP ports of each terminal, from procfs's socket tables and the process tree.
    /// </summary>
    public IReadOnlyDictionary<string, int[]> TerminalPorts(IReadOnlyDictionary<string, int> sessionPids) =>
        ListeningPorts.ByTerminal(
            LinuxPorts.Listening().Select(l => (l.Pid, l.Port)),
            ListeningPorts.TerminalOwners(sessionPids, LinuxPorts.ParentIds()));

    /// <summary>A process whose executable name starts with WebKit renders pages.</summary>
    public bool IsBrowserEngine(ProcessEntry process) => process.Exe.StartsWith(BrowserEngine, StringComparison.Ordinal);

    /// <summary>Adds or removes an XDG autostart entry that starts the host at sign-in.</summary>
    public void Set(bool wanted, string hostExe)
    {
        var directory = Path.Combine(ConfigHome, "autostart");
        var entry = Path.Combine(directory, AutostartEntry);
        try
        {
            if (wanted)
            {
                // Exec quotes the path so spaces in it survive.
                var file = "[Desktop Entry]\n" +
                           "Type=Application\n" +
                           "Name=Braneto background shells\n" +
                           "Comment=Keeps Braneto's shells running while its window is closed\n" +
                           $"Exec=\"{hostExe}\"\n" +
                           "Icon=braneto\n" +
                           "Terminal=false\n" +
                           "NoDisplay=true\n" +
                           "X-GNOME-Autostart-enabled=true\n";
                // Comparing first means an unchanged entry isn't rewritten on every start.
                if (!File.Exists(entry) || File.ReadAllText(entry) != file)
                {
                    // Written atomically, so the session never sees a half-written entry.
                    AppPaths.WriteAtomically(entry, file);
                }
            }
            else if (File.Exists(entry))
            {
                File.Delete(entry);
            }
        }
        catch (Exception ex) when (Storage.IsFileError(ex))
        {
            // The app still runs without the entry, and the next start tries again.
        }
    }
}
