using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// Browses a host over SFTP. It shells out to OpenSSH's sftp client instead of speaking SSH natively, so it
/// shares the app's SSH stack (keys, agent, host keys,
/// ProxyJump) and adds no SSH dependency. OpenSSH for Windows ships both binaries.
///
/// sftp has no machine-readable output, so listings are parsed from `ls -la`. Three details matter:
/// - a batch stops at the first command that fails, so `cd` and `pwd` come back with a probe instead of
///   trusting that the requested folder still exists;
/// - the `ls -l` format has no field separator (the size column grows to fit), hence a pattern that pins
///   the date and keeps the name to the end of the line;
/// - a home listing resolves `~`, which is what lets the tree name its root and find its way back up.
/// </summary>
internal sealed partial class Sftp(IProcessRunner runner)
{
    private const string WorkingDirectoryLine = "Remote working directory: ";
    private const string Prompt = "sftp>";

    /// <summary>
    /// An upload or download is bounded by its size, which the app cannot know, and sftp reconnects from
    /// cold every call. Ten minutes is far more than any realistic transfer and keeps a dead network from
    /// pinning the app forever.
    /// </summary>
    private static readonly TimeSpan BatchTimeout = TimeSpan.FromMinutes(10);

    /// <summary>A listing is small, so a stall here is a connection that died.</summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromMinutes(1);

    private readonly IProcessRunner runner = runner;

    private static readonly string Exe = SshConnections.OpenSshProgram("sftp");

    private static readonly string[] DotEntries = [".", ".."];

    /// <summary>
    /// sftp's destination syntax has no room for a port or a jump host, so the arguments are borrowed from
    /// the ssh command line of the profile that reaches the host. That is why a host you can open in a
    /// terminal you can also browse.
    /// </summary>
    public static string? ArgumentsFor(string sshCommandLine)
    {
        var prefix = SessionProfiles.SshCommand + " ";
        if (!sshCommandLine.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;

        var arguments = sshCommandLine[prefix.Length..].Trim();

        // ssh takes the port as `-p`, sftp only as `-P`.
        return SshPort().Replace(arguments, "-P $1");
    }

    [GeneratedRegex(@"(?<![\w-])-p (\d+)")]
    private static partial Regex SshPort();

    /// <summary>Double-quotes a path for a batch line, escaping the separators that would otherwise close it.</summary>
    public static string Quote(string path) => "\"" + path.Replace("\\", @"\\").Replace("\"", @"\""") + "\"";

    /// <summary>Runs sftp's batch language against one host. Public so it can be covered for real, without a server.</summary>
    public string Run(string arguments, IEnumerable<string> commands, TimeSpan? timeout = null)
    {
        var script = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(script, commands, new UTF8Encoding(false));
            var result = runner.Run(new ProcessRequest(Exe, [])
            {
                CommandLine = "-o BatchMode=yes -o ConnectTimeout=15 -b " + "\"" + script + "\" " + arguments,
                Timeout = timeout ?? BatchTimeout
            });

            if (!result.Succeeded)
                throw new IOException(result.ErrorLines.LastOrDefault(l => !l.StartsWith(Prompt, StringComparison.Ordinal))
                    ?? $"sftp failed ({result.ExitCode}).");

            return result.Text;
        }
        finally
        {
            File.Delete(script);
        }
    }

    /// <summary>Runs one batch command against one host.</summary>
    public string Run(string arguments, string command) => Run(arguments, [command]);

    /// <summary>
    /// What is in a directory, and the directory the server actually resolved it to. Leaving it blank - the
    /// browser's landing place, since the stored one is usually a Windows folder - is the home listing that
    /// reports its own absolute path.
    /// </summary>
    public FolderListing List(string arguments, string? directory)
    {
        var commands = new List<string>();
        if (!string.IsNullOrEmpty(directory) && directory != "~")
            commands.Add("cd " + Quote(directory.StartsWith("~/", StringComparison.Ordinal) ? directory[2..] : directory));
        commands.Add("pwd");
        commands.Add("ls -la");

        var output = Run(arguments, commands, ListTimeout);
        return new FolderListing(ParsePwd(output) ?? directory ?? "~", ParseListing(output));
    }

    /// <summary>
    /// The directory a listing was taken in, as the server resolved it. pwd never fails, so unlike the
    /// batch this is taken from wherever it lands rather than trusted.
    /// </summary>
    public static string? ParsePwd(string output) =>
        output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(WorkingDirectoryLine, StringComparison.Ordinal))
            is { } line ? line[WorkingDirectoryLine.Length..] : null;

    /// <summary>
    /// What is in a directory. Symlinks to a directory count as one, since that is where a home directory
    /// usually keeps things a user expects to browse.
    /// </summary>
    public static List<FolderEntry> ParseListing(string output)
    {
        var entries = new List<FolderEntry>();
        foreach (var line in output.Split('\n'))
        {
            var match = LongListing().Match(line.TrimEnd('\r'));
            if (!match.Success) continue;

            var name = match.Groups[Parts.Name].Value;
            var permissions = match.Groups[Parts.Permissions].Value[0];
            if (DotEntries.Contains(name)) continue;

            // A link is `name -> target`, and the target is not part of the name.
            if (permissions == 'l' && name.Contains(" -> ")) name = name[..name.IndexOf(" -> ", StringComparison.Ordinal)];

            entries.Add(new FolderEntry(
                Name: name,
                IsDirectory: permissions == 'd',
                Size: long.TryParse(match.Groups[Parts.Size].Value, CultureInfo.InvariantCulture, out var size) ? size : 0,
                Modified: match.Groups[Parts.Date].Value,
                Permissions: match.Groups[Parts.Permissions].Value));
        }
        return [.. entries.OrderBy(e => !e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>`perm… links owner group size month day time-or-year name`; a value too big for the column comes back as `?`.</summary>
    [GeneratedRegex(@"^(?<" + Parts.Permissions + @">[dlcbps-][rwxsStT*-]{9}[.+@]?)\s+(?:\d+|\?)\s+\S+\s+\S+\s+(?<" + Parts.Size + @">\d+)\s+(?<" + Parts.Date + @">\w{3}\s+\d{1,2}\s+(?:\d{1,2}:\d{2}|\d{4}))\s(?<" + Parts.Name + @">.+)$")]
    private static partial Regex LongListing();

    /// <summary>The final component of a remote path, which a server writes with single slashes whatever the local OS.</summary>
    public static string NameOf(string path)
    {
        return path.TrimEnd('/').Split('/')[^1];
    }

    public static string Join(string directory, string name) => directory.EndsWith('/') ? directory + name : directory + "/" + name;

    private static class Parts
    {
        public const string Name = "name";
        public const string Permissions = "perm";
        public const string Size = "size";
        public const string Date = "date";
    }
}
