using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>git exited with an error: its first error line as the message, its output as the detail.</summary>
sealed class GitFailedException(int exitCode, string message, string? detail = null) : IOException(message)
{
    public int ExitCode { get; } = exitCode;

    /// <summary>Git's output, trimmed, or the message when there was none.</summary>
    public string Detail { get; } = detail ?? message;
}

/// <summary>The repository on this machine, or git in a container.</summary>
abstract partial class GitRunner
{
    readonly IProcessRunner _runner;

    /// <summary>
    /// Characters of stderr kept as detail, so a noisy failure doesn't carry all its output.
    /// </summary>
    const int MaxDetail = 4000;

    protected GitRunner(IProcessRunner runner) => _runner = runner;

    /// <summary>stdout, waited for, and judged — exit 0, or says why not.</summary>
    public abstract byte[] Run(string root, IReadOnlyList<string> args);

    /// <summary>Runs git with stdin and extra environment variables, where the runner can.</summary>
    public virtual byte[] WithInput(
        string root,
        IReadOnlyList<string> args,
        string? input = null,
        IReadOnlyDictionary<string, string>? variables = null,
        byte[]? bytes = null)
        => throw new NotSupportedException("This runner cannot supply input.");

    /// <summary>Whether the repository has a pre-push hook.</summary>
    public abstract bool HasPrePushHook(string root);

    /// <summary>Writes a file inside the repository, where the runner can.</summary>
    public virtual void WriteFile(string root, string path, byte[] bytes) =>
        throw new NotSupportedException("This runner cannot write files.");

    /// <summary>Runs git with a timeout: stdout and stderr together, or GitFailedException when it fails.</summary>
    public abstract string Write(string root, IReadOnlyList<string> args, TimeSpan timeout);

    public abstract Blob ReadFile(string root, string path, long maxBytes, bool keepBytes = false);

    public abstract void AppendLine(string root, string path, string line);

    /// <summary>The repository <paramref name="folder"/> is in, or null.</summary>
    public abstract string? RootOf(string folder);

    /// <summary>The normalized <paramref name="root"/>, or ArgumentException when it isn't a repository root.</summary>
    public abstract string? CheckRoot(string root);

    /// <summary>Options on every call: no optional locks, raw paths, no colour, no signatures.</summary>
    protected static readonly string[] Options = ["--no-optional-locks", "-c", "core.quotepath=off",
                                                  "-c", "color.ui=false", "-c", "log.showSignature=false"];

    /// <summary>LC_ALL: git translates its own messages by default, our matching is done in English.</summary>
    protected static readonly IReadOnlyDictionary<string, string> Environment = new Dictionary<string, string>
        { ["LC_ALL"] = "C", ["GIT_PAGER"] = "cat", ["GIT_TERMINAL_PROMPT"] = "0", ["GIT_OPTIONAL_LOCKS"] = "0" };

    static readonly string[] OutsideParts = ["..", ".", ""];

    /// <summary>Tells runners apart.</summary>
    public virtual string Identity => GetType().FullName!;

    /// <summary>stdout and stderr together; on failure the first error line, with all output as detail.</summary>
    protected string CollectWrite(ProcessRequest request)
    {
        ProcessResult result = _runner.Run(request);
        // stdout then stderr, appended whole rather than interleaved in the order git wrote them.
        string output = result.Text + result.Error;
        if (!result.Succeeded)
        {
            string message = result.FirstErrorLine ?? "Git failed.";
            // Whitespace-only output would make an empty detail, so the message stands in for it.
            throw new GitFailedException(result.ExitCode, message, string.IsNullOrWhiteSpace(output) ? message : output);
        }

        return output;
    }

    /// <summary>stdout on success; otherwise the first error line, with stderr (capped) as detail.</summary>
    protected byte[] Collect(ProcessRequest request, string what)
    {
        ProcessResult result = _runner.Run(request);
        if (result.Succeeded)
            return result.Output;

        // Line endings are normalized before trimming, and the detail is cut to MaxDetail
        // characters; empty stderr gives null, so Detail falls back to the message.
        string error = result.Error.Replace("\r\n", "\n").Trim();
        throw new GitFailedException(result.ExitCode, result.FirstErrorLine ?? $"{what} failed ({result.ExitCode}).",
                                     error.Length > 0 ? error[..Math.Min(error.Length, MaxDetail)] : null);
    }
}

/// <summary>git on this machine, run in the repository folder.</summary>
sealed class LocalGitRunner(IProcessRunner runner) : GitRunner(runner)
{
    public override byte[] Run(string root, IReadOnlyList<string> args) =>
        Collect(new("git", [.. Options, .. args]) { WorkingDirectory = root, Environment = Environment }, "git");

    public override byte[] WithInput(
        string root,
        IReadOnlyList<string> args,
        string? input = null,
        IReadOnlyDictionary<string, string>? variables = null,
        byte[]? bytes = null)
    {
        // A copy, so the caller's variables override the defaults for this call only and the
        // shared dictionary stays unchanged; null variables means the defaults alone.
        var environment = GitRunner.Environment.ToDictionary(p => p.Key, p => p.Value);
        foreach (var pair in variables ?? new Dictionary<string, string>())
            environment[pair.Key] = pair.Value;

        return Collect(
            new("git", [.. Options, .. args])
            {
                WorkingDirectory = root,
                Environment = environment,
                Input = input,
                InputBytes = bytes,
            },
            "git");
    }

    public override void WriteFile(string root, string path, byte[] bytes) =>
        AppPaths.WriteAtomically(Path.Combine(root, path), bytes);

    public override bool HasPrePushHook(string root) =>
        File.Exists(Path.GetFullPath(
            System.Text.Encoding.UTF8.GetString(Run(root, ["rev-parse", "--git-path", "hooks/pre-push"])).Trim(),
            root));

    public override string Write(string root, IReadOnlyList<string> args, TimeSpan timeout) =>
        CollectWrite(new("git", [.. Options, .. args]) { WorkingDirectory = root, Environment = Environment, Timeout = timeout });

    public override Blob ReadFile(string root, string path, long maxBytes, bool keepBytes = false) =>
        Blob.Read(Path.Combine(root, path), maxBytes, keepBytes);

    /// <summary>Appends <paramref name="line"/> on a line of its own, first ending the file's last line if it isn't.</summary>
    public override void AppendLine(string root, string path, string line)
    {
        string full = Path.Combine(root, path);
        // A missing or empty file takes no leading newline; a file ending "a" without a newline
        // gets "\n" + line + "\n".
        string current = File.Exists(full) ? File.ReadAllText(full) : "";
        File.AppendAllText(full, (current.Length > 0 && !current.EndsWith('\n') ? "\n" : "") + line + "\n");
    }

    public override string? RootOf(string folder) => GitStatus.RootOf(folder);

    public override string? CheckRoot(string root)
    {
        // Relative paths are refused here, since GetFullPath would otherwise resolve them against
        // the process's current directory.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new ArgumentException("Not a repository folder.");

        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string? found = GitStatus.RootOf(full);
        // found must be the repository top itself, not just contain root, so a subfolder of a
        // repository is rejected; case is ignored only on Windows.
        if (found == null || !string.Equals(Path.TrimEndingDirectorySeparator(found), full,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new ArgumentException("Not in a git repository.");

        return full;
    }

    public override string CheckPath(string root, string path)
    {
        // The shared check runs first; the resolved full path is then tested so ".." segments
        // can't climb out of root.
        string relative = base.CheckPath(root, path);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a sibling folder such as "/repo2" from passing as inside
        // "/repo"; a bare prefix match would let it through.
        string prefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;

        return !full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? throw new ArgumentException("That path isn't in the repository.")
            : relative;
    }
}
