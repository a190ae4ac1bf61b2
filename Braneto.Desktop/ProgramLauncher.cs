using System.ComponentModel;
using System.Diagnostics;

namespace Braneto.Desktop;

/// <summary>
/// Start a program by name, the way other terminals’ menus do: find it on PATH (PATHEXT
/// included), pass the arguments, and detach — the program runs on with its own window.
///
/// Windowless on Windows: .cmd shims launch through cmd, with CreateNoWindow so no console flashes up.
/// </summary>
internal static class ProgramLauncher
{
    private const string Cmd = "cmd.exe";
    private const string PathVariable = "PATH";
    private const string PathExtVariable = "PATHEXT";
    private const string DefaultPathExt = ".COM;.EXE;.BAT;.CMD";

    /// <summary>Start `program` with `arguments`, in `folder` when given.</summary>
    /// <exception cref="ActionUnavailableException">The program isn’t installed (or its path is bad).</exception>
    public static void Start(string program, IReadOnlyList<string> arguments, string? folder)
    {
        ProcessStartInfo start = OperatingSystem.IsWindows()
            ? WindowsStart(program, arguments)
            : UnixStart(program, arguments);

        if (folder is not null && Directory.Exists(folder)) start.WorkingDirectory = folder;

        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new ActionUnavailableException($"Couldn’t start {program}: {ex.Message}");
        }
    }

    /// <summary>Find the program on PATH with PATHEXT; only batch files go through cmd.exe.</summary>
    private static ProcessStartInfo WindowsStart(string program, IReadOnlyList<string> arguments)
    {
        // Find it ourselves, so it's known whether it's a batch file that needs cmd.
        string[] extensions = (Environment.GetEnvironmentVariable(PathExtVariable) ?? DefaultPathExt)
            .Split(';', StringSplitOptions.RemoveEmptyEntries);

        if (Find(program, extensions) is not { } found)
            // Not on PATH — shell:AppsFolder\… (Microsoft Store apps) and registered aliases still start through here.
            return new ProcessStartInfo(program, string.Join(' ', arguments.Select(SshGitRunner.QuoteArgument))) { UseShellExecute = true };

        // Only batch files need cmd; an .exe runs as-is, its arguments spared from cmd’s rules.
        if (!BatchExtensions.Contains(Path.GetExtension(found), StringComparer.OrdinalIgnoreCase))
            return WithArguments(new ProcessStartInfo(found) { UseShellExecute = false }, arguments);

        // Through cmd, every argument has to be quoted, and cmd has no escape character: a quote inside closes ours, and % and ! expand with the argument still quoted. Such arguments are refused rather than passed.
        if (arguments.Any(argument => argument.IndexOfAny(UnsafeForCmd) >= 0))
            throw new ActionUnavailableException(
                $"{Path.GetFileName(found)} runs through cmd, which can’t be given text with quotes, % or ! safely.");

        // /s /c with the whole line in quotes: cmd strips the outer pair and runs the rest as written.

        List<string> words = [Quote(found)];
        words.AddRange(arguments.Select(Quote));
        string command = string.Join(' ', words);

        return new ProcessStartInfo(Cmd, $"/d /v:off /s /c \"{command}\"") { UseShellExecute = false, CreateNoWindow = true };
    }

    private static ProcessStartInfo UnixStart(string program, IReadOnlyList<string> arguments) =>
        Find(program, ExecutableOnUnix) is { } found
            ? WithArguments(new ProcessStartInfo(found) { UseShellExecute = false }, arguments)
            : throw new ActionUnavailableException($"{program} isn’t installed, or isn’t on PATH.");

    /// <summary>
    /// The full path of `program`: as given when it contains a directory separator, else the first match on PATH with one of `extensions` — or null when there’s none.
    /// </summary>
    private static string? Find(string program, IReadOnlyList<string> extensions)
    {
        if (program.Contains(Path.DirectorySeparatorChar) || program.Contains(Path.AltDirectorySeparatorChar))
            return File.Exists(program) ? Path.GetFullPath(program) : null;

        IReadOnlyList<string> suffixes = Path.HasExtension(program) ? ExecutableOnUnix : extensions;

        // PATH, in order — and never the working directory, so a program of the same name there can’t take over.
        foreach (string directory in (Environment.GetEnvironmentVariable(PathVariable) ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string suffix in suffixes)
            {
                try
                {
                    string path = Path.Combine(directory.Trim('"'), program + suffix);
                    if (File.Exists(path)) return path;
                }
                catch (ArgumentException)
                {
                    // A PATH entry that isn’t a path is skipped, not trusted.
                }
            }
        }

        return null;
    }

    private static ProcessStartInfo WithArguments(ProcessStartInfo start, IReadOnlyList<string> arguments)
    {
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    private static string Quote(string text) => '"' + text + '"';

    private static readonly string[] BatchExtensions = [".cmd", ".bat"];
    private static readonly string[] ExecutableOnUnix = [""];

    // What can’t be passed through cmd.exe, quoted or not: " can’t be escaped, % and ! expand, and a line break ends the command.
    private static readonly char[] UnsafeForCmd = ['"', '%', '!', '\r', '\n'];
}
