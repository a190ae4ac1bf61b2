using System.Collections;
using System.Collections.Concurrent;
using System.Text;

namespace Braneto.Desktop;

/// <summary>
/// Runs git on a remote repository by handing the command line to the system SSH
/// client: the app never sees the credential, so any key, any agent and any ssh
/// config host keep working. Every file is read or written through ssh, at its
/// absolute path on the server.
/// </summary>
internal sealed class SshGitRunner : GitRunner
{
    public SshGitRunner(Services.IProcessRunner runner, string sshArguments, IReadOnlyDictionary<string, string>? environment) : base(runner)
    {
        // Target goes onto the ssh command line unquoted, so it can carry options as well as the
        // host.
        Target = sshArguments;
        Environment = environment;
    }

    public override string Identity => Target;
    private readonly string Target;

    /// <summary>The environment the ssh client is started with, if any.</summary>
    private readonly IReadOnlyDictionary<string, string>? Environment;

    /// <summary>
    /// What ssh puts in front of the command: without an environment of its own,
    /// BatchMode has ssh fail rather than ask.
    /// </summary>
    public string Arguments(string remoteCommand)
    {
        var options = Environment == null ? "-o BatchMode=yes " : "";
        // With -T no terminal is allocated on the server, so output bytes come back unaltered.
        // ConnectTimeout gives up on an unreachable host after ten seconds.
        return $"-T -o ConnectTimeout=10 {options}{Target} {QuoteArgument(remoteCommand)}";
    }

    private byte[] Remote(string command)
    {
        try
        {
            return Collect(new(SessionProfiles.SshCommand, []) { CommandLine = Arguments(command), Environment = Environment }, SessionProfiles.SshCommand);
        }
        catch (GitFailedException failure) when (failure.ExitCode == SshFailed)
        {
            // 255 exit means ssh failed itself, and git's message is just what both surfaced.
            throw new IOException("Couldn't connect to the server: " + failure.Message);
        }
    }

    /// <summary>
    /// One remote command line: git run in the given folder, with the runner's
    /// environment entries as assignments in front of it.
    /// </summary>
    public static string GitCommand(string root, IEnumerable<string> args)
    {
        var variables = string.Concat(GitRunner.Environment.Select(v => v.Key + "=" + v.Value + " "));
        return variables + "git -C " + Quote(root) + " " + string.Join(' ', GitRunner.Options.Concat(args).Select(Quote));
    }

    /// <summary>One POSIX shell word: everything literal, the only character to escape a quote.</summary>
    public static string Quote(string word) => "'" + word.Replace("'", "'\\''") + "'";

    /// <summary>
    /// One word of the ssh client's command line, so the whole remote command
    /// reaches ssh as a single argument. Inside double quotes only backslash and
    /// the quote itself take meaning.
    /// </summary>
    public static string QuoteArgument(string argument)
    {
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
                slashes++;
            else
            {
                // A run of backslashes stays literal unless a quote follows. Then each backslash
                // is doubled and one more escapes the quote, so a\"b becomes a\\\"b.
                quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                quoted.Append(character);
            }
        }
        // Trailing backslashes are doubled so the closing quote still ends the word: a\ becomes
        // "a\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    public override byte[] Run(string root, IReadOnlyList<string> args) => Remote(GitCommand(root, args));

    /// <summary>
    /// The variables ride the same command line as assignments before git itself:
    /// an environment of our own would belong to ssh itself rather than to the
    /// command it runs on the server.
    /// </summary>
    public override byte[] WithInput(string root, IReadOnlyList<string> args, string? input = null, IReadOnlyDictionary<string, string>? variables = null, byte[]? bytes = null)
    {
        // Keys go in unquoted, so each must already be a plain shell variable name.
        var assignments = string.Concat((variables ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + Quote(p.Value) + " "));
        return Collect(new(SessionProfiles.SshCommand, []) { CommandLine = Arguments(assignments + GitCommand(root, args)), Environment = Environment, Input = input, InputBytes = bytes }, SessionProfiles.SshCommand);
    }

    /// <summary>Writes the bytes to the file on the server through cat.</summary>
    public override void WriteFile(string root, string path, byte[] bytes) =>
        Collect(new(SessionProfiles.SshCommand, []) { CommandLine = Arguments("cat > " + Quote(root.TrimEnd('/') + "/" + path)), Environment = Environment, InputBytes = bytes }, SessionProfiles.SshCommand);

    /// <summary>
    /// Whether the repository has a pre-push hook, at the path git itself reports
    /// for it on the server.
    /// </summary>
    public override bool HasPrePushHook(string root)
    {
        // The reported path is relative to the repository unless it is absolute.
        var reported = Encoding.UTF8.GetString(Run(root, ["rev-parse", "--git-path", "hooks/pre-push"])).Trim();
        // A root of /srv/repo/ and a reported .git/hooks/pre-push give
        // /srv/repo/.git/hooks/pre-push.
        var hook = reported.StartsWith('/') ? reported : root.TrimEnd('/') + "/" + reported;
        // Only an existing regular file prints 1. Otherwise the command prints nothing and still
        // exits successfully.
        return Encoding.UTF8.GetString(Remote("if [ -f " + Quote(hook) + " ]; then printf 1; fi")) == "1";
    }

    /// <summary>Through the client, so a dead server times the writer out instead of stalling it.</summary>
    public override string Write(string root, IReadOnlyList<string> args, TimeSpan timeout) =>
        CollectWrite(new(SessionProfiles.SshCommand, []) { CommandLine = Arguments(GitCommand(root, args)), Environment = Environment, Timeout = timeout });

    /// <returns>maxBytes+1 bytes at most, so an oversized blob is told from an exact-size one.</returns>
    public override Blob ReadFile(string root, string path, long maxBytes, bool keepBytes = false)
    {
        var target = Quote(root.TrimEnd('/') + "/" + path);
        byte[] bytes;
        try
        {
            // Reading one byte past the limit tells an oversized file apart: with maxBytes 1000,
            // getting 1001 bytes back means too large. Exit 3 marks a path that is not a regular
            // file.
            bytes = Remote("if [ -f " + target + " ]; then head -c " + (maxBytes + 1) + " " + target + "; else exit " + NoSuchFile + "; fi");
        }
        catch (GitFailedException failure) when (failure.ExitCode == NoSuchFile)
        {
            return Blob.Missing;
        }
        // The length recorded here is what was read, at most maxBytes+1, not the file's real size.
        return bytes.Length <= maxBytes ? Blob.From(bytes, maxBytes, keepBytes) : new(true, null, false, true, bytes.Length);
    }

    /// <summary>A missing final line ending is added first, so two snippets never run together.</summary>
    public override void AppendLine(string root, string path, string line)
    {
        var target = Quote(root.TrimEnd('/') + "/" + path);
        // $() drops a trailing newline, so tail's output is non-empty only when the last byte is
        // something else. The '%s' format keeps any % and backslashes in the line literal.
        Remote("if [ -s " + target + " ] && [ -n \"$(tail -c 1 " + target + ")\" ]; then printf '\\n' >> " + target + "; fi; printf '%s\\n' " + Quote(line) + " >> " + target);
    }

    /// <summary>
    /// The top-level folder of the repository the folder is in on the server, or
    /// null when it isn't in one.
    /// </summary>
    public override string? RootOf(string folder)
    {
        // Rejected paths never reach ssh and count as no repository.
        if (!IsServerPath(folder))
            return null;
        try
        {
            var top = Encoding.UTF8.GetString(Run(folder, TopLevel)).Trim();
            if (top.Length == 0)
                return null;
            // Recording the answer lets CheckRoot skip the round trip for the next two minutes.
            Checked[(Target, top)] = DateTime.UtcNow;
            return top;
        }
        catch (GitFailedException failure) when (failure.ExitCode != SshFailed)
        {
            // Any git failure but a failed connection means no repository here.
            return null;
        }
    }

    /// <summary>Checks that the folder is a repository root on the server, trusting a recent answer.</summary>
    public override string CheckRoot(string root)
    {
        if (!IsServerPath(root))
            throw new ArgumentException("Not a repository folder.");
        // A lone / is kept rather than trimmed to empty. /srv/repo/ becomes /srv/repo, the form
        // git reports for the top level.
        var trimmed = root.Length > 1 ? root.TrimEnd('/') : root;
        if (Checked.TryGetValue((Target, trimmed), out var checkedAt) && DateTime.UtcNow - checkedAt < CheckedFor)
            return trimmed;
        // A subfolder yields its repository's top level, which differs from it, so only the root
        // itself passes.
        if (RootOf(trimmed) != trimmed)
            throw new ArgumentException("Not in a git repository.");
        return trimmed;
    }

    /// <summary>Only absolute server paths without NUL or line breaks are taken.</summary>
    private static bool IsServerPath(string path) =>
        !string.IsNullOrEmpty(path) && path.StartsWith('/') && !path.Contains('\0') && !path.Contains('\n') && !path.Contains('\r');

    /// <summary>
    /// Static, so every runner in the process shares it. Keying by target keeps identical paths on
    /// two servers apart.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Target, string Root), DateTime> Checked = new();
    private static readonly TimeSpan CheckedFor = TimeSpan.FromMinutes(2);

    /// <summary>ssh answers 255 when it failed the connection itself, before any command ran.</summary>
    private const int SshFailed = 255;
    /// <summary>The exit code the read command uses when the path is no file.</summary>
    private const int NoSuchFile = 3;

    private static readonly string[] TopLevel = ["rev-parse", "--show-toplevel"];
}
