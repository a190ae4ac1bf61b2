using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>What a profile's shell is started with: its command line and the environment laid over this process's own.</summary>
internal static class SessionLaunch
{
    private const string TermProgram = "TERM_PROGRAM";
    private const string TermProgramVersion = "TERM_PROGRAM_VERSION";
    private const string ColorTerm = "COLORTERM";
    private const string TrueColor = "truecolor";
    private const string KeepAlive = "-o ServerAliveInterval=30";

    /// <summary>
    /// The environment every session of the profile opens with, a terminal's or a scheduled run's: the terminal's name,
    /// version and colours, PATH with the agent folder first, then the profile's own variables.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EnvironmentFor(SessionProfile profile, string version)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [TermProgram] = Product.Name,
            [TermProgramVersion] = version,
            [ColorTerm] = TrueColor,
            [SystemVariables.Path] = AgentHooks.AgentDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable(SystemVariables.Path),
        };
        foreach (var (name, value) in profile.Environment ?? new Dictionary<string, string>())
            environment[name] = value;
        return environment;
    }

    /// <summary>
    /// The command line and environment a terminal's shell starts with. With shell integration on, ssh forwards
    /// <see cref="RemoteIntegration.Variable"/> so the remote helper takes over; with keep-alive on, ssh asks the server
    /// for a sign of life every half minute, so an idle session through a NAT isn't dropped.
    /// </summary>
    public static (string CommandLine, IReadOnlyDictionary<string, string?> Environment) Launch(
        SessionProfile profile, IReadOnlyDictionary<string, string> environment, AppSettings settings)
    {
        var commandLine = profile.CommandLine;
        var variables = environment.ToDictionary(v => v.Key, v => (string?)v.Value, StringComparer.OrdinalIgnoreCase);
        var ssh = SessionProfiles.SshCommand + " ";
        if (profile.Source == ProfileSources.Ssh && settings.Ssh.KeepAlive && commandLine.StartsWith(ssh, StringComparison.OrdinalIgnoreCase))
            commandLine = ssh + KeepAlive + " " + commandLine[ssh.Length..];
        if (settings.Shells.Integration)
        {
            commandLine = RemoteIntegration.WithSendEnv(commandLine);
            variables[RemoteIntegration.Variable] = "1";
        }
        return (commandLine, variables);
    }
}
