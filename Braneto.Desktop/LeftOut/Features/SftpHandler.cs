using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Messages for the terminal popover's SFTP tab - listings, file operations, uploads, and a
/// native file picker for upload's button.
/// </summary>
/// <remarks>
/// Results travel back to the page with the request's own requestId.
/// </remarks>
internal sealed class SftpHandler : IMessageHandler
{
    private const string NotSsh = "This terminal isn't an SSH host or connection.";

    private readonly PageChannel _page;
    private readonly Sftp _sftp;
    private readonly TerminalSessions _terminals;
    private readonly IFileDialogs _dialogs;

    public SftpHandler(PageChannel page, Sftp sftp, TerminalSessions terminals, IFileDialogs dialogs)
    {
        _page = page;
        _sftp = sftp;
        _terminals = terminals;
        _dialogs = dialogs;

    }

    public void Register(MessageRouter router)
    {
        router.On<SftpList>(async m => await Task.Run(() => List(m.Id, m.RequestId, m.Path)).ConfigureAwait(false));
        router.On<SftpOp>(async m => await Task.Run(() => Operate(m)).ConfigureAwait(false));
        router.On<SftpPut>((m, files) =>
            _ = Task.Run(() => Upload(m.Id, m.RequestId, m.Dir, files ?? m.Paths ?? []))
        );
        router.On<SftpPick>(m => PickAndUploadAsync(m.Id, m.RequestId, m.Dir));
    }

    private string ArgumentsOf(string terminal)
    {
        var profile = _terminals.ProfileOf(terminal);
        return profile == null ? null : Sftp.ArgumentsFor(profile.CommandLine);
    }

    private void List(string terminal, string requestId, string path)
    {
        try
        {
            var (resolved, entries) = _sftp.List(ArgumentsOf(terminal) ?? throw new IOException(NotSsh), path);
            _page.Post(new SftpListing(requestId, resolved, entries));
        }
        catch (IOException error)
        {
            _page.Post(new SftpListingFailed(requestId, error.Message));
        }
    }

    private void Operate(SftpOp m)
    {
        try
        {
            var arguments = ArgumentsOf(m.Id) ?? throw new IOException(NotSsh);
            var savedTo = Run(arguments, m.Op, m.Path ?? throw new IOException("No file given."), m.To);
            _page.Post(new SftpDone(m.RequestId, savedTo));
        }
        catch (IOException error)
        {
            _page.Post(new SftpFailed(m.RequestId, error.Message));
        }
    }

    /// <summary>
    /// Download's local path (null for rm/rmdir/mkdir/rename) - surfaced as ToPage's SftpDone.savedTo
    /// so the popover can show it.
    /// </summary>
    private string Run(string arguments, string op, string remote, string to)
    {
        switch (op)
        {
            case "get":
                Directory.CreateDirectory(Sftp.DownloadDirectory);
                var local = FreeLocalName(Path.Combine(Sftp.DownloadDirectory, Path.GetFileName(remote)));
                _sftp.Run(arguments, [$"get {Sftp.Quote(remote)} {Sftp.Quote(local)}"]);
                return local;
            case "rm": case "rmdir": case "mkdir":
                _sftp.Run(arguments, [$"{op} {Sftp.Quote(remote)}"]);
                return null;
            case "rename":
                _sftp.Run(arguments, [$"rename {Sftp.Quote(remote)} {Sftp.Quote(to ?? remote)}"]);
                return null;
            default:
                throw new IOException("Unknown file operation.");
        }
    }

    /// <summary>
    /// Uploads the named paths into the given remote directory, one batch - shared by the put
    /// message and the picker path below, so both reach exactly the same Sftp.Run mechanics.
    /// </summary>
    private void Upload(string terminal, string requestId, string directory, IReadOnlyList<string> files)
    {
        var arguments = ArgumentsOf(terminal);
        foreach (var local in files)
        {
            try
            {
                if (arguments == null || directory == null) throw new IOException(NotSsh);
                if (!File.Exists(local)) throw new IOException("Only files can be uploaded, not folders.");
                _sftp.Run(arguments, [$"put {Sftp.Quote(local)} {Sftp.Quote(Sftp.Join(directory, Path.GetFileName(local)))}"]);
                _page.Post(new SftpUploaded(requestId, Path.GetFileName(local)));
            }
            catch (IOException error)
            {
                _page.Post(new SftpUploadFailed(requestId, Path.GetFileName(local), error.Message));
            }
        }
    }

    /// <summary>
    /// The picker's own part - posts a queue summary the moment the user has actually picked,
    /// before Upload's own transfer starts, so the page shows what is uploading right away.
    /// </summary>
    private async Task PickAndUploadAsync(string terminal, string requestId, string directory)
    {
        var files = await _dialogs.PickFilesAsync("Upload files").ConfigureAwait(false);
        if (files.Count > 0)
        {
            _page.Post(new SftpQueued(requestId, files.Select(Path.GetFileName)));
            _ = Task.Run(() => Upload(terminal, requestId, directory, files));
        }
    }

    private static string FreeLocalName(string path)
    {
        var folder = Path.GetDirectoryName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 1; File.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{stem} ({n}){extension}");
        }

        return path;
    }
}
