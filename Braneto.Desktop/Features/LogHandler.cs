using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// A terminal's session log: a file in <see cref="LoggingSettings.Folder"/> (the app's logs folder when none is set) that
/// the terminal's text is written to while the page has it on, as <see cref="LoggingSettings"/> says. In the plain format
/// the page sends the lines as they scroll past; in the raw one the host writes what the terminal prints, escapes and
/// all, and <see cref="ToPage.LogStatus.Raw"/> tells the page not to send them. Logs older than
/// <see cref="LoggingSettings.KeepDays"/> are removed when a new one starts.
/// </summary>
internal sealed class LogHandler(PageChannel page, ISettingsStore settings, TerminalSessions terminals, IDesktopShell shell)
    : IMessageHandler, IStartable, IDisposable
{
    private const string RawFormat = "raw";
    private const string Extension = ".log";
    private const string SearchPattern = "*" + Extension;
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private const string NameJoin = " - ";

    private readonly ConcurrentDictionary<string, SessionLog> _logs = new();

    // The last file each terminal logged to, so Reveal still finds it once the log is stopped.
    private readonly ConcurrentDictionary<string, string> _files = new();

    private string Folder => settings.Current.Logging.Folder is { Length: > 0 } folder ? folder : AppPaths.LogsFolder;

    public void Register(MessageRouter router)
    {
        router.On<FromPage.LogStart>(Begin);
        router.On<FromPage.LogLines>(m =>
        {
            if (_logs.TryGetValue(m.Id, out var log) && !log.Raw)
            {
                Write(m.Id, log, () => log.Lines(m.Lines ?? []));
            }
        });
        router.On<FromPage.LogStop>(m => Stop(m.Id));
        router.On<FromPage.LogReveal>(m => Reveal(m.Id));
    }

    public void Start()
    {
        terminals.Output += Printed;
        terminals.Closed += Stop;
    }

    public void Dispose()
    {
        terminals.Output -= Printed;
        terminals.Closed -= Stop;

        foreach (var log in _logs.Values)
        {
            log.Dispose();
        }

        _logs.Clear();
    }

    private void Begin(FromPage.LogStart m)
    {
        if (_logs.TryGetValue(m.Id, out var running))
        {
            page.Post(new ToPage.LogStatus(m.Id, running.Path, running.Raw));
            return;
        }

        var options = settings.Current.Logging;
        var folder = Folder;
        SessionLog log;

        try
        {
            Directory.CreateDirectory(folder);
            RemoveOld(folder, options.KeepDays);

            var title = string.Join(NameJoin, new[] { m.Workspace, m.Name }.Where(part => !string.IsNullOrWhiteSpace(part)));
            var path = Path.ChangeExtension(Recording.PathFor(folder, title, DateTime.Now), Extension);

            log = new SessionLog(path, options.Format == RawFormat, options.Timestamps, options.Redact);
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is ArgumentException or NotSupportedException)
        {
            page.Post(new ToPage.LogFailed(m.Id, e.Message));
            return;
        }

        _logs[m.Id] = log;
        _files[m.Id] = log.Path;
        page.Post(new ToPage.LogStatus(m.Id, log.Path, log.Raw));
    }

    private void Printed(string id, string data)
    {
        if (_logs.TryGetValue(id, out var log) && log.Raw)
        {
            Write(id, log, () => log.Text(data));
        }
    }

    /// <summary>A write that fails ends the log, and the page is told why.</summary>
    private void Write(string id, SessionLog log, Action write)
    {
        try
        {
            write();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is ObjectDisposedException)
        {
            if (_logs.TryRemove(new(id, log)))
            {
                log.Dispose();
                page.Post(new ToPage.LogFailed(id, e.Message));
            }
        }
    }

    private void Stop(string id)
    {
        if (!_logs.TryRemove(id, out var log))
        {
            return;
        }

        log.Dispose();
        page.Post(new ToPage.LogStopped(id));
    }

    /// <summary>The terminal's log shown in its folder, or the logs folder when it has none.</summary>
    private void Reveal(string id)
    {
        if (_files.TryGetValue(id, out var file) && File.Exists(file))
        {
            shell.RevealFile(file);
        }
        else if (Directory.Exists(Folder))
        {
            shell.OpenFolder(Folder);
        }
    }

    /// <summary>Removes the folder's logs last written more than <paramref name="keepDays"/> ago; 0 keeps them all.</summary>
    private static void RemoveOld(string folder, int keepDays)
    {
        if (keepDays <= 0)
        {
            return;
        }

        var cutoff = DateTime.UtcNow.AddDays(-keepDays);

        foreach (var file in new DirectoryInfo(folder).EnumerateFiles(SearchPattern).Where(f => f.LastWriteTimeUtc < cutoff))
        {
            Storage.Try(file.Delete);
        }
    }

    /// <summary>One open log file. Writes come from the message loop and from the terminal's output, so they take turns.</summary>
    private sealed class SessionLog(string path, bool raw, bool timestamps, bool redact) : IDisposable
    {
        private readonly Lock _gate = new();
        private readonly StreamWriter _writer = new(path, append: true, new UTF8Encoding(false)) { AutoFlush = true };

        public string Path { get; } = path;

        public bool Raw { get; } = raw;

        /// <summary>Lines as the page read them off the screen, each stamped with the time when the settings ask.</summary>
        public void Lines(IReadOnlyList<string> lines)
        {
            if (lines.Count == 0)
            {
                return;
            }

            var kept = redact ? SecretRedactor.Redact(lines) : lines;
            var stamp = timestamps ? DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture) + " " : "";
            var text = new StringBuilder();

            foreach (var line in kept)
            {
                text.Append(stamp).Append(line).Append('\n');
            }

            Text(text.ToString());
        }

        /// <summary>Text as it is; in the raw format, what the terminal printed.</summary>
        public void Text(string text)
        {
            using (_gate.EnterScope())
            {
                _writer.Write(Raw && redact ? SecretRedactor.Redact(text) : text);
            }
        }

        public void Dispose()
        {
            using (_gate.EnterScope())
            {
                _writer.Dispose();
            }
        }
    }
}
