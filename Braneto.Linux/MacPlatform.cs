using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using Braneto.Desktop;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Linux;

/// <summary>
/// The macOS desktop: <c>open</c> for files, folders and links, AppleScript for the trash and for notifications,
/// a launch agent for starting at sign-in, the global appearance setting for the theme, and lsof with the kernel's
/// process table for the ports terminals listen on.
/// </summary>
/// <param name="processes">Runs the tools whose output is read.</param>
[SupportedOSPlatform("macos")]
internal sealed class MacPlatform(Action<string> send, string startFolder, IProcessRunner processes)
    : PhotinoPlatform(send, startFolder), IDesktopShell, INotifier, ISystemProcesses, ISignInStart, ISystemTheme
{
    private const string Open = "open";
    private const string OsaScript = "osascript";

    /// <summary>The launch agent that starts the host at sign-in, in the user's LaunchAgents.</summary>
    private const string AgentLabel = "com.braneto.host";

    /// <summary>The WebKit processes that draw pages: com.apple.WebKit.WebContent and its kin, whose names the process
    /// table cuts to these 16 characters.</summary>
    private const string BrowserEngine = "com.apple.WebKit";

    /// <summary>The field letters lsof's -F output starts its lines with.</summary>
    private const char ProcessField = 'p', NameField = 'n';

    /// <summary>Light unless the global appearance is Dark; with no appearance set at all, macOS is light.</summary>
    public bool PrefersLight =>
        Query("defaults", "read", "-g", "AppleInterfaceStyle") is { } style
        && !style.Contains("Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>Notifications here carry no action, so nothing is ever clicked.</summary>
    public event Action<string>? Clicked
    {
        add { }
        remove { }
    }

    public string DownloadsFolder => Path.Combine(Home, "Downloads");

    public void OpenFolder(string folder) => Run(Open, folder);

    /// <summary>Shows the file selected in a Finder window.</summary>
    public void RevealFile(string file) => Run(Open, "-R", file);

    public void OpenFile(string file) => Run(Open, file);

    public void OpenUrl(Uri url) => Run(Open, url.AbsoluteUri);

    /// <summary>Moves the path to the trash through the Finder, which keeps it restorable.</summary>
    public void Trash(string path)
    {
        try
        {
            RunToEnd(OsaScript, $"Couldn't move {Path.GetFileName(path)} to the trash.",
                "-e", "on run argv", "-e", "tell application \"Finder\" to delete POSIX file (item 1 of argv)",
                "-e", "end run", path);
        }
        catch (Win32Exception)
        {
            throw new IOException("Moving to the trash needs osascript.");
        }
    }

    /// <summary>Shows the notification through AppleScript; the texts go in as arguments, never into the script.</summary>
    public void Notify(string terminal, string title, string body) =>
        Run(OsaScript, "-e", "on run argv", "-e", "display notification (item 2 of argv) with title (item 1 of argv)",
            "-e", "end run", title, body);

    public void Withdraw(string terminal)
    {
    }

    /// <summary>The listening TCP ports of each terminal, from lsof and the process tree.</summary>
    public IReadOnlyDictionary<string, int[]> TerminalPorts(IReadOnlyDictionary<string, int> sessionPids) =>
        ListeningPorts.ByTerminal(Listening(),
            ListeningPorts.TerminalOwners(sessionPids, MacProcesses.Snapshot().ToDictionary(p => p.Id, p => p.ParentId)));

    public bool IsBrowserEngine(ProcessEntry process) => process.Exe.StartsWith(BrowserEngine, StringComparison.Ordinal);

    /// <summary>Adds or removes a launch agent that starts the host at sign-in.</summary>
    public void Set(bool wanted, string hostExe)
    {
        var entry = Path.Combine(Home, "Library", "LaunchAgents", AgentLabel + ".plist");
        try
        {
            if (wanted)
            {
                var file = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                           "<!DOCTYPE plist PUBLIC \"-//Apple//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">\n" +
                           "<plist version=\"1.0\">\n<dict>\n" +
                           $"  <key>Label</key>\n  <string>{AgentLabel}</string>\n" +
                           $"  <key>ProgramArguments</key>\n  <array>\n    <string>{SecurityElement.Escape(hostExe)}</string>\n  </array>\n" +
                           "  <key>RunAtLoad</key>\n  <true/>\n" +
                           "</dict>\n</plist>\n";
                if (!File.Exists(entry) || File.ReadAllText(entry) != file)
                {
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
            // The app still runs without the agent, and the next start tries again.
        }
    }

    /// <summary>
    /// Every listening TCP socket's process and port, from <c>lsof -F pn</c>: a line of the process id, then one line
    /// for each of its sockets' addresses, the port last.
    /// </summary>
    private IEnumerable<(int Pid, int Port)> Listening()
    {
        ProcessResult listed;
        try
        {
            listed = processes.Run(new ProcessRequest("lsof", ["-nP", "-iTCP", "-sTCP:LISTEN", "-Fpn"]));
        }
        catch (IOException)
        {
            // No lsof, or it took too long: no ports this time.
            yield break;
        }

        var pid = 0;
        foreach (var line in listed.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line[0] == ProcessField)
            {
                int.TryParse(line.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
            }
            else if (line[0] == NameField
                     && int.TryParse(line.AsSpan(line.LastIndexOf(':') + 1), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out var port))
            {
                yield return (pid, port);
            }
        }
    }
}
