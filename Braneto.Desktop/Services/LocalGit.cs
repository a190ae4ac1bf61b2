namespace Braneto.Desktop.Services;

// Runs `git` through the shared process runner.
internal sealed class LocalGit
{
    // `Raw` has its own, shorter bound; everything else keeps `Timeout`.
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Only `Raw` uses this shorter bound; every `Text` call waits up to two minutes.
    /// </summary>
    private static readonly TimeSpan RawTimeout = TimeSpan.FromSeconds(10);
    private const string Git = "git";

    private readonly IProcessRunner _runner;

    public LocalGit(IProcessRunner runner)
    {
        _runner = runner;
    }

    // The command's text with trailing whitespace removed; when git failed, throws
    // with its first error line, or the exit code when it printed none.
    public string Text(string directory, params string[] args)
    {
        // Unlike `Raw`, this does not catch `IOException` from the runner, so a git that cannot
        // start reaches the caller.
        var result = _runner.Run(new ProcessRequest(Git, args)
        {
            WorkingDirectory = directory,
            Timeout = Timeout,
        });
        if (result.Succeeded is false)
        {
            throw new IOException(
                result.FirstErrorLine ?? $"git failed ({result.ExitCode}).");
        }
        // Dropping trailing whitespace removes the newline git ends its output with.
        return result.Text.TrimEnd();
    }

    // `null` unless the command ran to completion *and* the answer is whole: output
    // cut off at `maxBytes` is not handed back as if it were complete.
    public byte[] Raw(string directory, int maxBytes, params string[] args)
    {
        // Only `IOException` becomes `null`; any other exception from the runner still reaches the
        // caller.
        try
        {
            var result = _runner.Run(new ProcessRequest(Git, args)
            {
                WorkingDirectory = directory,
                Timeout = RawTimeout,
                MaxOutputBytes = maxBytes,
            });
            return result is { Succeeded: true, Truncated: false } ? result.Output : null;
        }
        catch (IOException)
        {
            // The command could not be run.
            return null;
        }
    }
}
