using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>Handles the page's file messages. It covers a session's folder listing and
/// the folder trees for the send and move dialogs. It runs the new/delete/rename/get/open/
/// reveal operations. It copies files in from the page, either dropped paths or the
/// system's open dialog, and saves files to a folder the user picks. It copies items
/// between places from the move dialog and searches by name. A session may be on this
/// computer, over ssh, or on a linked computer.</summary>
internal sealed class FilesHandler(PageChannel page, Sftp sftp, FileCopies copies, FolderTree tree,
    FileSearch search, TerminalSessions terminals, IFileDialogs dialogs, IDesktopShell desktop,
    RemotePcFiles remotes) : IMessageHandler
{
    private CancellationTokenSource? searching;

    /// <summary>The message field carrying the id the page gave a request.</summary>
    private const string RequestIdField = "requestId";

    public void Register(MessageRouter router)
    {
        // Listing and tree answer over the session's own path, so a failure there is
        // the page's to handle. An operation answers an id instead and says what went
        // wrong, which the page raises.
        //
        // A session on a linked computer is asked through that computer's own
        // endpoints, which answer with the same JSON as the handlers below. A session
        // on this computer or over ssh keeps the in-process handlers.
        router.On<FilesList>(m => RemotePcFiles.Is(m.Id)
            ? FromComputerAsync(m.Id, m.RequestId, "/api/files/list", new JsonObject { ["path"] = m.Path })
            : Task.Run(() => page.PostJson(ListingJson(m.Id, m.RequestId, m.Path))));

        router.On<Messaging.FromPage.FilesTree>(m => RemotePcFiles.Is(m.Id)
            ? FromComputerAsync(m.Id, m.RequestId, "/api/files/tree", new JsonObject
            {
                ["paths"] = new JsonArray((m.Paths ?? []).Select(p => JsonValue.Create(p)!).ToArray()),
                ["files"] = m.Files
            })
            : Task.Run(() => page.PostJson(TreeJson(m.Id, m.RequestId, m.Paths ?? [], m.Files))));

        router.On<FilesOp>(m => RemotePcFiles.Is(m.Id)
            ? MakeFolderThereAsync(m)
            : Task.Run(() => Operate(m)));

        // Dragging files onto the file browser copies them into the folder it is
        // showing. The copying runs off the calling thread.
        router.On<FilesPut>((m, files) =>
        {
            _ = Task.Run(() => CopyIn(m.Id, m.RequestId, m.Dir, files ?? m.Paths ?? []));
        });

        // Answer an upload request with the files the user picks in the system's open
        // dialog, then copy them in exactly as a drop would.
        router.On<FilesPick>(m => PickAndCopyInAsync(m.Id, m.RequestId, m.Dir));

        // Ask where to save the files the user picked and copy them there.
        router.On<FilesGetTo>(m => PickAndDownloadAsync(m.Id, m.RequestId, m.Paths ?? []));

        // Copy items picked in the move dialog from this session's place to the
        // dialog's: another session's folder, or a linked computer's. The copying
        // runs off the calling thread, one file at a time.
        router.On<FilesCopyTo>(m => Task.Run(() => CopyTo(m)));

        // Search the current folder, recursively, for the name the user typed, and
        // post the matches back. Only one search runs at a time: a new one cancels
        // the last.
        router.On<FilesSearch>(Search);
    }

    /// <summary>The folder transfers save into: the <c>BRANETO_DOWNLOAD_DIR</c>
    /// override, else the shell's standard downloads folder.</summary>
    private string Downloads => Environment.GetEnvironmentVariable("BRANETO_DOWNLOAD_DIR")
        is { Length: > 0 } overridden ? overridden : desktop.DownloadsFolder;

    /// <summary>The server a session's files are on when it runs over ssh. Null when
    /// the session runs on this computer.</summary>
    private FileServer? PlaceOf(string terminal)
    {
        SessionProfile? profile = terminals.ProfileOf(terminal);
        if (profile is not null && Sftp.ArgumentsFor(profile.CommandLine) is { } sftpArgs)
            return new FileServer(sftpArgs, profile.CommandLine.Substring(SessionProfiles.SshCommand.Length + 1));

        return null;
    }

    public bool IsLocal(string terminal) => PlaceOf(terminal) == null;

    /// <summary>The server the session runs on, or null when it runs on the computer.</summary>
    private string? ServerOf(string terminal) => PlaceOf(terminal)?.Sftp;

    // A folder that cannot be listed answers as a listing failure naming the cause.
    public string ListingJson(string terminal, string requestId, string path)
    {
        try
        {
            string? server = ServerOf(terminal);
            string folder;
            IReadOnlyList<FolderEntry> entries;
            if (server is null) (folder, entries) = LocalFiles.List(path);
            else (folder, entries) = sftp.List(server, path);
            return HostMessage.Json(new FilesListing(requestId, folder, entries), PageChannel.Json);
        }
        catch (IOException error)
        {
            return HostMessage.Json(new FilesListingFailed(requestId, error.Message), PageChannel.Json);
        }
    }

    /// <summary>The answer to a tree request: the folders under each path (and their
    /// files, when asked), for the send dialog and the move dialog's browser. It works
    /// over ssh as well as on this computer.</summary>
    public string TreeJson(string terminal, string requestId, IReadOnlyList<string> paths, bool files)
    {
        try
        {
            List<TreeBranch> branches = PlaceOf(terminal) is { } server
                ? tree.OnServer(server, paths, files)
                : FolderTree.Here(paths, files);
            return HostMessage.Json(new Messaging.ToPage.FilesTree(requestId, branches, null), PageChannel.Json);
        }
        catch (IOException error)
        {
            return HostMessage.Json(new Messaging.ToPage.FilesTree(requestId, [], error.Message), PageChannel.Json);
        }
    }

    /// <summary>Makes a folder where the current session's files are.</summary>
    public string? MakeFolder(string terminal, string path)
    {
        try
        {
            if (ServerOf(terminal) is { } server)
                OnServer(server, "mkdir", path, null);
            else
                Here("mkdir", path, null);
            return null;
        }
        catch (Exception error) when (error is IOException or Win32Exception or UnauthorizedAccessException)
        {
            return error.Message;
        }
    }

    /// <summary>Copies a file picked on this computer into the folder the session is
    /// showing, wherever that is. It returns null on success, else why it failed.</summary>
    public string? CopyHere(string local, string terminal, string dir, string name)
    {
        try
        {
            FileServer? to = PlaceOf(terminal);
            copies.Copy(null, local, to,
                to == null ? Path.Combine(dir, name) : Sftp.Join(dir, name));
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return error.Message;
        }
    }

    /// <summary>A bare file name only: no directory part, and neither <c>.</c> nor <c>..</c>.</summary>
    public static bool IsFileName(string name) =>
        name.Length > 0 && name.IndexOfAny(['/', '\\']) < 0 && name is not ("." or "..");

    /// <summary>Answers a request that runs on another computer (see <see cref="RemotePcFiles"/>)
    /// with that computer's own JSON, carrying the id the page sent along with the request.
    /// If the link fails, the answer takes the form the page expects for a failure: a
    /// listing failure naming the cause, or an empty tree naming it.</summary>
    private async Task FromComputerAsync(string terminal, string requestId, string path, JsonObject body)
    {
        JsonObject answer;
        try { answer = await remotes.AskAsync(terminal, path, body).ConfigureAwait(false); }
        catch (IOException error)
        {
            string asJson = path == "/api/files/tree"
                ? HostMessage.Json(new Messaging.ToPage.FilesTree(null, [], error.Message), PageChannel.Json)
                : HostMessage.Json(new FilesListingFailed(null, error.Message), PageChannel.Json);
            answer = JsonNode.Parse(asJson)!.AsObject();
        }

        answer[RequestIdField] = requestId;
        page.PostJson(answer.ToJsonString());
    }

    /// <summary>Makes a folder on a linked computer, and answers the same
    /// <c>fileOpDone</c>/<c>fileOpFailed</c> a local folder's session would.</summary>
    private async Task MakeFolderThereAsync(FilesOp m)
    {
        try
        {
            if (m.Op is not "mkdir") throw new IOException("Only a new folder can be made there.");
            await remotes.AskAsync(m.Id, "/api/files/mkdir", new JsonObject { ["path"] = m.Path }).ConfigureAwait(false);
            page.Post(new FilesDone(m.RequestId, null));
        }
        catch (IOException error)
        {
            page.Post(new FilesFailed(m.RequestId, error.Message));
        }
    }

    /// <summary>Puts a file into a linked computer's folder. A file on this computer
    /// goes as it is. A file on a server goes by way of a temporary folder here.</summary>
    private void ToComputer(FileServer? from, string path, string terminal, string dir, string name)
    {
        if (from == null)
        {
            // On this computer already: send it as it is.
            remotes.PutAsync(terminal, path, dir, name).GetAwaiter().GetResult();
            return;
        }

        string temp = Directory.CreateTempSubdirectory("braneto-fetch-").FullName;
        try
        {
            string copy = Path.Combine(temp, name);
            copies.Copy(from, path, null, copy);
            remotes.PutAsync(terminal, copy, dir, name).GetAwaiter().GetResult();
        }
        finally { Storage.Try(() => Directory.Delete(temp, true)); }
    }

    /// <summary>Searches the folder for the typed name and posts the matches back to
    /// the page, then a final batch saying it is done. A cancelled search posts nothing
    /// more. The search runs off the calling thread, so messages keep being taken
    /// meanwhile.</summary>
    private void Search(FilesSearch m)
    {
        CancellationTokenSource cancel = new();
        Interlocked.Exchange(ref searching, cancel)?.Cancel();

        if (string.IsNullOrWhiteSpace(m.Text) || m.Dir is null) return;
        string searchId = m.SearchId, dir = m.Dir, text = m.Text.Trim();
        FileServer? server = PlaceOf(m.Id);
        _ = Task.Run(() =>
        {
            try
            {
                bool limited;
                if (server is null)
                    limited = FileSearch.Here(dir, text,
                        found => page.Post(new FilesFound(searchId, found, false, false)), cancel.Token);
                else
                {
                    (List<FoundEntry> found, limited) = search.OnServer(server, dir, text, cancel.Token);
                    page.Post(new FilesFound(searchId, found, false, false));
                }

                page.Post(new FilesFound(searchId, [], true, limited));
            }

            // Cancelled: this search has been superseded, and another is (or will
            // be) telling about itself - a final batch here would be heard as this
            // one's own answer and stop the results panel at it.
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                page.Post(new FilesFound(searchId, [], true, false, error.Message));
            }
        }, CancellationToken.None);
    }

    private void Operate(FilesOp m)
    {
        try
        {
            // Rename is two paths - where the file is and where it goes - so the
            // destination travels as `to` and `path` stays the file it moves.
            string path = m.Path ?? throw new IOException("No file given.");

            string? result = ServerOf(m.Id) is { } server
                ? OnServer(server, m.Op, path, m.To)
                : Here(m.Op, path, m.To);
            page.Post(new FilesDone(m.RequestId, result));
        }
        catch (Exception error) when (error is IOException or Win32Exception or UnauthorizedAccessException)
        {
            page.Post(new FilesFailed(m.RequestId, error.Message));
        }
    }

    /// <summary>The remote operations, each one an <c>sftp</c> command run on the server
    /// with its paths <see cref="Sftp.Quote">quoted</see>.
    ///
    /// <c>get</c> saves the file into the picked folder, else the downloads folder,
    /// under a free name, and answers where it went. <c>rm</c> deletes a file,
    /// <c>rmdir</c> deletes an empty folder, <c>mkdir</c> makes one, and <c>rename</c>
    /// moves or renames.</summary>
    private string? OnServer(string server, string op, string remote, string? to)
    {
        switch (op)
        {
            case "get":
                {
                    string folder = to ?? Downloads;    // the picked folder, else the override or the standard downloads folder
                    Directory.CreateDirectory(folder);
                    string local = LocalFiles.FreeName(Path.Combine(folder, Path.GetFileName(remote)));
                    sftp.Run(server, $"get -r {Sftp.Quote(remote)} {Sftp.Quote(local)}");
                    return local;
                }
            case "rm":
            case "rmdir":
            case "mkdir":
                sftp.Run(server, $"{op} {Sftp.Quote(remote)}");
                return null;
            case "rename":
                sftp.Run(server, $"rename {Sftp.Quote(remote)} {Sftp.Quote(to ?? remote)}");
                return null;
            default:
                throw new IOException("Unknown file operation.");
        }
    }

    /// <summary>The same operations on this computer's own files.</summary>
    private string? Here(string op, string path, string? to)
    {
        switch (op)
        {
            case "rename": LocalFiles.Rename(path, to ?? path); break;
            case "mkdir": LocalFiles.MakeDirectory(path); break;
            case "rm":
            case "rmdir": desktop.Trash(path); break;
            case "open": desktop.OpenFile(path); break;
            case "reveal": desktop.ShowPath(path); break;
            default: throw new IOException("Unknown file operation.");
        }
        return null;
    }

    /// <summary>Copies the given files into <paramref name="directory"/>, either locally
    /// or into the remote session's own folder over its SFTP connection. Each file is
    /// answered as it goes (copied, or why not), so the page can show every copy landing.</summary>
    private void CopyIn(string terminal, string requestId, string? directory, IReadOnlyList<string> files)
    {
        string? server = ServerOf(terminal);
        foreach (string file in files)
            try
            {
                if (directory is null) throw new IOException("No folder to copy to.");
                // A folder can come here too - only a file is copied.
                if (!File.Exists(file)) throw new IOException("Only files can be copied, not folders.");

                if (server is null) LocalFiles.CopyInto(file, directory);
                else sftp.Run(server, $"put {Sftp.Quote(file)} {Sftp.Quote(Sftp.Join(directory, Path.GetFileName(file)))}");

                page.Post(new FilesCopied(requestId, Path.GetFileName(file)));
            }
            catch (IOException error)
            {
                page.Post(new FilesCopyFailed(requestId, Path.GetFileName(file), error.Message));
            }
    }

    /// <summary>Lets the user pick files in the system's open dialog, tells the page
    /// which are queued, then copies them in as a drop would.</summary>
    private async Task PickAndCopyInAsync(string terminal, string requestId, string? directory)
    {
        IReadOnlyList<string> files = await dialogs.PickFilesAsync("Upload files").ConfigureAwait(false);
        if (files.Count > 0)
        {
            page.Post(new FilesQueued(requestId, files.Select(Path.GetFileName)!));
            _ = Task.Run(() => CopyIn(terminal, requestId, directory, files));
        }
    }

    /// <summary>Asks for a folder and saves the session's given server files there,
    /// answering each as it goes.</summary>
    private async Task PickAndDownloadAsync(string terminal, string requestId, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0 || ServerOf(terminal) is not { } server) return;
        string? folder = await dialogs.PickFolderAsync("Download to", Downloads).ConfigureAwait(false);
        if (folder is null) return;
        page.Post(new FilesQueued(requestId, paths.Select(Sftp.NameOf)));
        _ = Task.Run(() =>
        {
            foreach (string path in paths)
                try { page.Post(new FilesSaved(requestId, Sftp.NameOf(path), OnServer(server, "get", path, folder))); }
                catch (IOException error) { page.Post(new FilesCopyFailed(requestId, Sftp.NameOf(path), error.Message)); }
        });
    }

    /// <summary>Copies the move dialog's items from this session's place into the
    /// dialog's folder, which is another session's or a linked computer's. Each item
    /// is answered as it goes.</summary>
    private void CopyTo(FilesCopyTo m)
    {
        bool toComputer = RemotePcFiles.Is(m.To);
        FileServer? from = PlaceOf(m.Id);
        FileServer? to = toComputer ? null : PlaceOf(m.To);
        foreach (FileCopy item in m.Items ?? [])
            try
            {
                string dir = m.Dir ?? throw new IOException("No folder to copy to.");
                if (!IsFileName(item.Name)) throw new IOException("Not a file name.");

                if (toComputer) ToComputer(from, item.Path, m.To, dir, item.Name);
                else copies.Copy(from, item.Path, to, to == null ? Path.Combine(dir, item.Name) : Sftp.Join(dir, item.Name));

                page.Post(new FilesCopied(m.RequestId, item.Name));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                page.Post(new FilesCopyFailed(m.RequestId, item.Name, error.Message));
            }
    }
}
