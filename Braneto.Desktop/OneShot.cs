using System.Text;
namespace Braneto.Desktop;

/// <summary>One-off commands run through a session profile's own shell, as a single command line.</summary>
internal static class OneShot
{
    private const string ShellCommandOption = "-c";
    private const string CmdLineBreak = " & ";
    private const int SshConnectSeconds = 10;
    private const string PowerShellExit = "\nif (-not $?) { if ($LASTEXITCODE) { exit $LASTEXITCODE }; exit 1 }";

    /// <summary>Local powershell, bash and cmd, and every wsl and ssh profile.</summary>
    public static bool Supports(SessionProfile profile) => profile.Source switch
    {
        "local" => profile.Shell is "powershell" or "bash" or "cmd",
        "wsl" or "ssh" => true,
        _ => false,
    };

    /// <summary>The command line that runs <paramref name="command"/> once: ssh runs it on the server,
    /// first changing to <paramref name="serverFolder"/> when one is given; wsl through a login bash;
    /// powershell as an encoded command that exits with the failing code; cmd with its lines joined
    /// by <c>&amp;</c>; any other shell with <c>-c</c>.</summary>
    public static string CommandLine(SessionProfile profile, string command, string? serverFolder = null)
    {
        return profile.Source switch
        {
            "ssh" => Ssh(profile, string.IsNullOrEmpty(serverFolder) ? command : "cd " + SshGitRunner.Quote(serverFolder) + " && " + command),
            "wsl" => profile.CommandLine + " -e bash -l " + ShellCommandOption + " " + Argument(command),
            _ when profile.Shell == "powershell" => profile.CommandLine + " -NoLogo -NonInteractive -EncodedCommand "
                + Encoded(command + PowerShellExit),
            _ when profile.Shell == "cmd" => profile.CommandLine + " /s /c \"" + string.Join(CmdLineBreak, Lines(command)) + "\"",
            _ => $"{profile.CommandLine} {ShellCommandOption} {Argument(command)}",
        };
    }

    /// <summary>The ssh command with no terminal and a connect timeout; batch mode unless the
    /// profile supplies an askpass helper for passwords.</summary>
    private static string Ssh(SessionProfile profile, string remoteCommand)
    {
        bool hasAskpass = profile.Environment?.ContainsKey("SSH_ASKPASS") ?? false;
        string batchMode = hasAskpass ? "" : " -o BatchMode=yes";
        string destination = profile.CommandLine[SessionProfiles.SshCommand.Length..].TrimStart();
        return $"{SessionProfiles.SshCommand} -T -o ConnectTimeout={SshConnectSeconds}{batchMode} {destination} {Argument(remoteCommand)}";
    }

    private static string Encoded(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>The command's non-empty lines, trimmed.</summary>
    private static string[] Lines(string command) => command.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static string Argument(string word) => OperatingSystem.IsWindows() ? SshGitRunner.QuoteArgument(word) : SshGitRunner.Quote(word);
}
