using System.Collections.Concurrent;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Recording a terminal as an asciicast (<see cref="Recording"/>): started and marked from the page, fed with what the
/// terminal prints and each resize, and stopped by the page, by the terminal closing, or at the size cap in
/// <see cref="RecordingSettings.MaxMb"/>. The page lists the saved casts, loads one into its player and shows one in its folder.
/// </summary>
internal sealed class RecordingHandler(PageChannel page, ISettingsStore settings, TerminalSessions terminals, IDesktopShell shell)
    : IMessageHandler, IStartable, IDisposable
{
    private const long Megabyte = 1024 * 1024;
    private const string CastExtension = ".cast";

    private readonly ConcurrentDictionary<string, Recording> _recordings = new();

    /// <summary>Where casts go: the folder the settings name, or the app's own.</summary>
    private string Folder => settings.Current.Recording.Folder is { Length: > 0 } folder ? folder : AppPaths.RecordingsFolder;

    public void Register(MessageRouter router)
    {
        router.On<FromPage.RecStart>(Begin);
        router.On<FromPage.RecStop>(m => Stop(m.Id));
        router.On<FromPage.RecMark>(m =>
        {
            if (_recordings.TryGetValue(m.Id, out var recording))
            {
                recording.Mark(m.Label ?? "");
            }
        });
        router.On<FromPage.RecList>(_ => page.Post(new ToPage.Recordings(Folder, Recording.List(Folder))));
        router.On<FromPage.RecLoad>(Load);
        router.On<FromPage.RecReveal>(Reveal);
    }

    public void Start()
    {
        terminals.Output += Printed;
        terminals.Resized += Resized;
        terminals.Closed += Stop;
    }

    public void Dispose()
    {
        terminals.Output -= Printed;
        terminals.Resized -= Resized;
        terminals.Closed -= Stop;

        foreach (var recording in _recordings.Values)
        {
            recording.Dispose();
        }

        _recordings.Clear();
    }

    /// <summary>A new cast for the terminal, opening with what its screen shows now (<see cref="FromPage.RecStart.Seed"/>).</summary>
    private void Begin(FromPage.RecStart m)
    {
        if (_recordings.TryGetValue(m.Id, out var running))
        {
            page.Post(new ToPage.RecStatus(m.Id, true, running.Path));
            return;
        }

        var options = settings.Current.Recording;
        Recording recording;

        try
        {
            recording = new Recording(Recording.PathFor(Folder, m.Title, DateTime.Now), m.Cols, m.Rows, m.Title ?? "",
                options.Redact, options.MaxMb * Megabyte);
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is ArgumentException or NotSupportedException)
        {
            page.Post(new ToPage.RecFailed(m.Id, e.Message));
            return;
        }

        if (!string.IsNullOrEmpty(m.Seed))
        {
            recording.Output(m.Seed);
        }

        _recordings[m.Id] = recording;
        page.Post(new ToPage.RecStatus(m.Id, true, recording.Path));
    }

    private void Printed(string id, string data)
    {
        if (!_recordings.TryGetValue(id, out var recording))
        {
            return;
        }

        recording.Output(data);

        // The cast closed itself at the cap; the page hears it stopped.
        if (recording.Full)
        {
            Stop(id);
        }
    }

    private void Resized(string id, int columns, int rows)
    {
        if (_recordings.TryGetValue(id, out var recording))
        {
            recording.Resize(columns, rows);
        }
    }

    private void Stop(string id)
    {
        if (!_recordings.TryRemove(id, out var recording))
        {
            return;
        }

        recording.Dispose();
        page.Post(new ToPage.RecStatus(id, false, recording.Path, recording.Full));
    }

    /// <summary>A cast's text for the page's player — a cast only, and one still being written as far as it got.</summary>
    private void Load(FromPage.RecLoad m)
    {
        var path = m.Path ?? "";

        if (!string.Equals(Path.GetExtension(path), CastExtension, StringComparison.OrdinalIgnoreCase))
        {
            page.Post(new ToPage.RecLoaded(path, null, "That isn’t a recording."));
            return;
        }

        try
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            page.Post(new ToPage.RecLoaded(path, reader.ReadToEnd()));
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is ArgumentException or NotSupportedException)
        {
            page.Post(new ToPage.RecLoaded(path, null, e.Message));
        }
    }

    /// <summary>The cast shown in its folder, or the recordings folder when there's no such cast.</summary>
    private void Reveal(FromPage.RecReveal m)
    {
        if (m.Path is { Length: > 0 } path && File.Exists(path))
        {
            shell.RevealFile(path);
        }
        else if (Directory.Exists(Folder))
        {
            shell.OpenFolder(Folder);
        }
    }
}
