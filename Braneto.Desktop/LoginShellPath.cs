using System.ComponentModel;
using System.Diagnostics;
namespace Braneto.Desktop;

/// <summary>The PATH a login shell sees, where the process's own may be shorter — on macOS an app
/// starts with launchd's short list, so commands installed under home or by Homebrew wouldn't be
/// found. On Windows <see cref="Value"/> just reads the process's PATH.</summary>
internal static class LoginShellPath
{
    private const string ShellVariable = "SHELL";
    private const string FallbackShell = "/bin/sh";
    private const string PrintEnvironment = "/usr/bin/env";
    private const string PathLine = "PATH=";
    private const int TimeoutMs = 3000;

    /// <summary>Home-relative folders that installers and version managers use, in the order they
    /// are added after the PATHs that were found.</summary>
    private static readonly string[] HomeFolders =
    [
        ".local/bin",
        ".claude/local",
        ".npm-global/bin",
        ".bun/bin",
        ".volta/bin",
        "bin",
    ];

    private static readonly string[] SystemFolders =
    [
        "/opt/homebrew/bin",
        "/usr/local/bin",
        "/home/linuxbrew/.linuxbrew/bin",
    ];

    /// <summary>
    /// The shell is asked at most once per process; later changes to the shell's profile aren't
    /// seen.
    /// </summary>
    private static readonly Lazy<string> Found = new(() => Combine(
        Environment.GetEnvironmentVariable("PATH"), AskShell(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));

    /// <summary>The process's PATH on Windows; elsewhere the combined PATH, asked of the login shell once.</summary>
    public static string Value =>
        OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("PATH") ?? "" : Found.Value;

    /// <param name="own">The launching process's own PATH</param>
    /// <param name="login">The PATH the login shell printed, or nothing at all</param>
    /// <param name="home">The home folder; null or empty leaves the home-relative folders out</param>
    internal static string Combine(string? own, string? login, string? home)
    {
        // The process's own entries come first, then the login shell's, then the fallbacks.
        // Distinct keeps the first occurrence, so an entry keeps its earliest place.
        IEnumerable<string> preferred = Split(own).Concat(Split(login));
        IEnumerable<string> fallback = string.IsNullOrEmpty(home)
            ? SystemFolders
            : HomeFolders.Select(folder => Path.Combine(home, folder)).Concat(SystemFolders);
        // Ordinal comparison keeps "/usr/bin" and "/usr/bin/" as two entries.
        return string.Join(Path.PathSeparator, preferred.Concat(fallback).Distinct(StringComparer.Ordinal));
    }

    /// <summary>The value of the last <c>PATH=</c> line in the printed environment.</summary>
    internal static string? PathIn(string environment) =>
        environment.Split('\n').Select(line => line.TrimEnd('\r')).LastOrDefault(line => line.StartsWith(PathLine, StringComparison.Ordinal)) is { } line
            ? line[PathLine.Length..]
            : null;

    private static string[] Split(string? path) =>
        (path ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string? AskShell()
    {
        // -l without -i, never interactive: nothing waits on a prompt.
        string shell = Environment.GetEnvironmentVariable(ShellVariable) ?? "";
        // An unset SHELL, or one naming a missing file, falls back to /bin/sh.
        ProcessStartInfo started = new(string.IsNullOrEmpty(shell) || !File.Exists(shell) ? FallbackShell : shell)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        // -l makes the shell read the login profiles, where PATH is usually extended.
        started.ArgumentList.Add("-l");
        started.ArgumentList.Add("-c");
        // env is given by full path, so the shell doesn't need a PATH to find it.
        started.ArgumentList.Add(PrintEnvironment);
        try
        {
            using Process? process = Process.Start(started);
            if (process is null)
            {
                return null;
            }
            // Closing stdin gives any profile that reads input an end of file instead of a wait.
            process.StandardInput.Close();
            // Standard error is drained so a noisy profile can't fill its buffer.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!output.Wait(TimeoutMs))
            {
                // The whole tree is killed, so anything the profile started doesn't outlive the
                // timeout.
                process.Kill(true);
                return null;
            }
            return PathIn(output.Result);
        }
        catch (Exception problem) when (problem is Win32Exception or InvalidOperationException or IOException or AggregateException)
        {
            // Failing to ask isn't fatal: a null login PATH just leaves that part out of Combine.
            return null;
        }
    }
}
