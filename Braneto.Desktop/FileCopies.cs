namespace Braneto.Desktop;

// A server as sftp and ssh each address it.
internal sealed record FileServer(string Sftp, string Ssh);

internal sealed class FileCopies(Sftp sftp, Services.IProcessRunner runner)
{
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromHours(2);
    private const string TempPrefix = "braneto-copy-";
    private const string WindowsFolderMode = "0707";

    // A folder uploaded from Windows can arrive with WindowsFolderMode, which its owner can't
    // enter; such folders get the mode the server's own umask gives a new folder.
    public static string FolderModeCommand(string target) =>
        $"find {SshGitRunner.Quote(target)} -type d -perm {WindowsFolderMode} -exec chmod \"$(printf %o $((0777 & ~$(umask))))\" {{}} +";

    public void Copy(FileServer? from, string source, FileServer? to, string target)
    {
        if (from is null && to is null)
        {
            LocalFiles.CopyTree(source, target);
            return;
        }
        if (from is null)
        {
            Upload(to!, source, target);
            return;
        }
        if (to is null)
        {
            sftp.Run(from.Sftp, ["get -r " + Sftp.Quote(source) + " " + Sftp.Quote(target)], CopyTimeout);
            return;
        }
        // With the same sftp address, the copy runs on that server and no data passes through this
        // machine.
        if (from.Sftp == to.Sftp)
        {
            OnServer(from, source, target);
            return;
        }
        ThroughHere(from, source, to, target);
    }

    public static string CopyCommand(string source, string target)
    {
        // The trailing slash is trimmed so "/." is added once: "a/" becomes "a/.", which copies
        // a's contents, hidden entries included, rather than a itself.
        string origin = SshGitRunner.Quote(source);
        string destination = SshGitRunner.Quote(target);
        // A folder's contents go into the target folder, which is created if missing;
        // a file copies onto the target path itself.
        return $"if [ -d {origin} ]; then mkdir -p {destination} && cp -R {SshGitRunner.Quote(source.TrimEnd('/') + "/.")} {destination}; else cp -f {origin} {destination}; fi";
    }

    private void Upload(FileServer server, string source, string target)
    {
        sftp.Run(server.Sftp, ["put -r " + Sftp.Quote(source) + " " + Sftp.Quote(target)], CopyTimeout);
        // Only folders uploaded from Windows can carry WindowsFolderMode, so only they get the
        // fix-up.
        if (OperatingSystem.IsWindows() && Directory.Exists(source))
        {
            OnServer(server, FolderModeCommand(target));
        }
    }

    private void OnServer(FileServer server, string source, string target)
    {
        // cp -R into its own subtree would keep copying its own output.
        if (LocalFiles.IsInside(target, source, '/'))
        {
            throw new IOException("A folder can't be copied into itself.");
        }
        OnServer(server, CopyCommand(source, target));
    }

    private void OnServer(FileServer server, string command)
    {
        // BatchMode makes ssh fail instead of prompting, and the command goes as one quoted
        // argument for the remote shell.
        Services.ProcessResult result = runner.Run(new Services.ProcessRequest(SessionProfiles.SshCommand, [])
        {
            CommandLine = "-T -o BatchMode=yes -o ConnectTimeout=15 " + server.Ssh + " " + SshGitRunner.QuoteArgument(command),
            Timeout = CopyTimeout
        });
        if (!result.Succeeded)
        {
            throw new IOException(result.ErrorLines.LastOrDefault() ?? $"ssh failed ({result.ExitCode}).");
        }
    }

    // Source and target are on different servers, so the files travel through a temporary
    // folder on this machine, removed once the upload has finished.
    private void ThroughHere(FileServer from, string source, FileServer to, string target)
    {
        string directory = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string held = Path.Combine(directory, Path.GetFileName(target));
            sftp.Run(from.Sftp, ["get -r " + Sftp.Quote(source) + " " + Sftp.Quote(held)], CopyTimeout);
            // Upload sees the local held copy, so folders routed through here also get the mode
            // fix-up on Windows.
            Upload(to, held, target);
        }
        finally
        {
            // This runs even when the download or upload throws, so the temporary copy isn't left
            // behind.
            Directory.Delete(directory, true);
        }
    }
}
