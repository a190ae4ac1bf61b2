namespace Braneto.Linux;

/// <summary>
///   The commands around installing a downloaded update package (a .deb): what pkexec runs, what to run by hand
///   where it can't, and the script that starts the new version once this process has exited.
/// </summary>
static class PackageCommands
{
    const string Apt = "apt-get";
    const string PollSeconds = "0.2";

    /// <summary>apt-get's words for installing <paramref name="file"/> without asking.</summary>
    public static IReadOnlyList<string> Install(string file) => [Apt, "install", "-y", Path.GetFullPath(file)];

    /// <summary>The command a person runs in a terminal to install <paramref name="file"/>.</summary>
    public static string ByHand(string file) => $"sudo {Apt} install -y {Quote(Path.GetFullPath(file))}";

    /// <summary>A shell script that waits for process <paramref name="pid"/> to end, then starts this program again.</summary>
    public static string RestartScript(int pid) =>
        $"while kill -0 {pid} 2>/dev/null; do sleep {PollSeconds}; done; exec {Quote(Environment.ProcessPath!)}";

    /// <summary>Single quotes for the shell, with a quote inside closed, escaped and reopened.</summary>
    static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
