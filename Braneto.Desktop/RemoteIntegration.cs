using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Braneto.Desktop;

// Sets up shell integration on a remote Unix host reached over SSH. The installer
// writes helper scripts into the ~/.braneto folder and hooks them into the login
// shell's rc files; the SSH command line forwards LC_BRANETO to the host.
internal static partial class RemoteIntegration
{
    // The environment variable forwarded over SSH to the remote shell.
    public const string Variable = "LC_BRANETO";

    // Where the remote scripts reside locally.
    public static string ScriptFolder { get; } =
        Path.Combine(AppPaths.ShellScripts, RemoteFolder);

    private const string RemoteFolder = "remote";
    private const string MainScript = "braneto.sh";
    private const string HookScript = "braneto-hook.sh";
    private const string Uninstaller = "uninstall.sh";

    // Runs the remote uninstaller when it is present.
    public const string RemoveCommand =
        " [ -f \"$HOME/.braneto/uninstall.sh\" ] && sh \"$HOME/.braneto/uninstall.sh\"";

    // The version line in the main script.
    [GeneratedRegex("^BRANETO_REMOTE_VERSION=(\\d+)", RegexOptions.Multiline)]
    private static partial Regex VersionLine();

    // Reads the version recorded in the shell helper at a folder; 0 when absent or
    // unversioned.
    public static int VersionIn(string? folder = null)
    {
        var path = Path.Combine(folder ?? ScriptFolder, MainScript);

        // Multiline lets ^ match at each line start, and Match stops at the first hit, so only the
        // first version line counts.
        return File.Exists(path)
            && VersionLine().Match(File.ReadAllText(path))
                is { Success: true } match
            ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    // The text that persists the helper into the host folder. Line endings are
    // normalised to LF so a CRLF file does not break the remote shell. The quoted
    // heredoc delimiter keeps the file bodies literal.
    public static string Installer(string? folder = null)
    {
        folder ??= ScriptFolder;

        var script = new StringBuilder();

        // set -e stops the script at the first failing command, which is what keeps the closing
        // message from printing after a failure.
        script.Append("set -e\n");
        script.Append("d=\"$HOME/.braneto\"\n");
        script.Append("mkdir -p \"$d\"\n");

        void Add(string name, string contents)
        {
            script.Append(CultureInfo.InvariantCulture,
                $"cat > \"$d/{name}\" <<'BRANETO_FILE_END'\n");
            // Trailing newlines are trimmed and exactly one added back, so the delimiter always
            // starts its own line, as the heredoc needs to end there.
            script.Append(contents.Replace("\r\n", "\n").TrimEnd('\n'));
            script.Append('\n');
            script.Append("BRANETO_FILE_END\n");
        }

        foreach (var name in new[] { MainScript, HookScript, Uninstaller })
        {
            Add(name, File.ReadAllText(Path.Combine(folder, name)));
        }

        Add("claude-settings.json", ClaudeHookSettings.ForRemote());

        // braneto.sh gets no execute bit because it is only ever sourced with '.'.
        script.Append("chmod +x \"$d/braneto-hook.sh\" \"$d/uninstall.sh\"\n");

        // Hooks the main script into the login files: the rc file of the user's own
        // shell is written even if it does not exist yet, the others only when they
        // exist, and a file that already sources the script is left alone. A file
        // without a trailing newline gets one before the line is appended.
        script.Append(
            "line='[ -f \"$HOME/.braneto/braneto.sh\" ] && . \"$HOME/.braneto/braneto.sh\"'\n" +
            "for rc in \"$HOME/.bashrc\" \"$HOME/.bash_profile\" \"$HOME/.zshrc\"; do\n" +
            "  case \"$rc:${SHELL-}\" in\n" +
            "    *.bashrc:*bash) ;;\n" +
            "    *.zshrc:*zsh) ;;\n" +
            "    *) [ -f \"$rc\" ] || continue ;;\n" +
            "  esac\n" +
            "  grep -q '\\.braneto/braneto\\.sh' \"$rc\" 2>/dev/null && continue\n" +
            "  [ -s \"$rc\" ] && [ -n \"$(tail -c 1 \"$rc\")\" ] && printf '\\n' >> \"$rc\"\n" +
            "  printf '%s\\n' \"$line\" >> \"$rc\"\n" +
            "done\n" +
            // Reached only when no earlier step failed.
            "printf 'Braneto is set up on this host.\\n'\n");

        // The whole text is normalised once more so no CR from any part reaches sh.
        return script.ToString().Replace("\r\n", "\n");
    }

    // A single command copying the payload from the local PTY to the remote host
    // under a quiet tty. stty -echo -icanon min 1 keeps the payload bytes from being
    // echoed, and `head -c` reads exactly the payload before the tty is restored.
    public static string InstallCommand(int length)
    {
        // BranetoReady tells the local side to send the payload only after the
        // remote tty is quiet.
        return
            // The tty settings are saved so they can be restored once the payload is read.
            " __braneto_tty=$(stty -g); stty -echo -icanon min 1;" +
            " printf '\\033]633;P;BranetoReady\\007';" +
            // Decoded from base64, run, then removed; the helper is then sourced so
            // the current shell is integrated at once.
            $" head -c {length} | base64 -d > \"$HOME/.braneto-install.sh\";" +
            " stty \"$__braneto_tty\"; unset __braneto_tty;" +
            " sh \"$HOME/.braneto-install.sh\"; rm -f \"$HOME/.braneto-install.sh\";" +
            " export LC_BRANETO=1; [ -f \"$HOME/.braneto/braneto.sh\" ] && . \"$HOME/.braneto/braneto.sh\"";
    }

    // The payload as one line of base64, so the install travels without quotes that
    // the shell could corrupt. Its length tells the remote `head -c` how much to read.
    public static string Payload(string? folder = null) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(Installer(folder)));

    // The command line with the environment variable forwarded when it starts with
    // the SSH command, and left alone otherwise — which is also what keeps a local
    // terminal's line untouched. A line that already names the variable is never
    // given another.
    public static string WithSendEnv(string commandLine)
    {
        var shell = SessionProfiles.SshCommand;

        // The SSH command must be followed by a space, so a bare command with no arguments is left
        // unchanged. The check for the variable is case-sensitive.
        if (!commandLine.StartsWith(shell + " ", StringComparison.OrdinalIgnoreCase) ||
            commandLine.Contains(Variable, StringComparison.Ordinal))
        {
            return commandLine;
        }

        // Everything after the space is kept verbatim, while the prefix takes the casing of
        // SshCommand. With a command named ssh, "ssh host" becomes "ssh -o SendEnv=LC_BRANETO
        // host".
        return shell + " -o SendEnv=" + Variable + " " +
            commandLine[(shell.Length + 1)..];
    }
}
