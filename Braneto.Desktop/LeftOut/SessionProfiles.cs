using System.Text.RegularExpressions;
using Microsoft.Win32;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// What can be opened in a tab — the shells found on this machine, WSL distributions,
/// custom profiles, the saved SSH connections, the hosts in ~/.ssh/config and the serial
/// ports and network consoles — merged into one list; a profile whose id is already
/// listed is skipped.
/// </summary>
internal static partial class SessionProfiles
{
    /// <summary>
    /// Compared against the file name only, so both /usr/sbin/nologin and /bin/false are skipped;
    /// sh and dash return only through the fallback when no other shell is found.
    /// </summary>
    private static readonly string[] NotForPeople = ["nologin", "false", "rbash", "sh", "dash"];
    private const string UnixSh = "/bin/sh";

    /// <summary>Distribution names accepted for a wsl.exe command line.</summary>
    [GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex ValidDistroName();

    /// <summary>Recognised "production" marker in a host/connection name — a pattern,
    /// made from what users actually write (prod, Prod, PRODUCTION) without matching
    /// nouns that merely contain the letters (product, reproduce).</summary>
    [GeneratedRegex(@"(?<![a-z])prod(uction)?(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex LooksLikeProduction();

    /// <summary>Ids, icons and executable names of the built-in shell profiles.</summary>
    private static class Shells
    {
        public const string Pwsh = "pwsh";
        public const string WindowsPowerShell = "powershell";
        public const string Cmd = "cmd";
        public const string GitBash = "git-bash";
        public const string Sh = "sh";
        public const string PwshExe = "pwsh.exe";
        public const string WindowsPowerShellExe = "powershell.exe";
        public const string CmdExe = "cmd.exe";
        public const string WslExe = "wsl.exe";
        public const string PowerShellName = "PowerShell";
    }

    public static IReadOnlyList<SessionProfile> Detect(AppSettings settings, string? sshConfigPath = null)
    {
        var profiles = new List<SessionProfile>();

        // Local shells and serial ports are machine-specific (a COM port that isn't
        // here is not a helpful tab) and always come from this machine.
        profiles.AddRange(LocalShells());
        profiles.AddRange(WslShells());
        // Each later source is checked against everything already added, so on a shared id the
        // earlier source wins: built-ins over custom, custom over saved connections, and those
        // over config hosts.
        profiles.AddRange(CustomShells(settings.Shells.Profiles ?? [], profiles));
        profiles.AddRange(Connections(settings.Ssh.Connections ?? [], profiles));
        profiles.AddRange(SshHosts(sshConfigPath ?? SshConfig.DefaultPath, profiles));
        // Serial profiles are not checked against the list; their ids carry their own prefixes.
        profiles.AddRange(SerialProfiles(settings));

        return profiles;
    }

    private static IEnumerable<SessionProfile> LocalShells()
    {
        if (OperatingSystem.IsWindows())
        {
            // PowerShell 7 if installed, the inbox one otherwise; cmd; Git Bash if present.
            yield return FindOnPath(Shells.PwshExe) is { }
                ? new SessionProfile(Shells.Pwsh, "PowerShell", Shells.PwshExe, Shells.WindowsPowerShell, "pwsh.exe -NoLogo", "local")
                : new SessionProfile(Shells.WindowsPowerShell, "Windows PowerShell", Shells.WindowsPowerShellExe, Shells.WindowsPowerShell, "powershell.exe -NoLogo", "local");
            yield return new SessionProfile(Shells.Cmd, "Command Prompt", Shells.CmdExe, Shells.Cmd, "cmd.exe", "local");

            var gitBash = FindGitBash();
            if (gitBash is not null)
                yield return new SessionProfile(Shells.GitBash, "Git Bash", "Git for Windows", "bash", $"\"{gitBash}\" --login -i", "local");
            yield break;
        }

        foreach (var s in UnixShells()) yield return s;
    }

    private static IEnumerable<SessionProfile> UnixShells()
    {
        // $SHELL goes first so the user's own shell wins the name check below over the /etc/shells
        // entry.
        var candidates = new List<string>();
        var env = Environment.GetEnvironmentVariable("SHELL");
        if (!string.IsNullOrEmpty(env))
            candidates.Add(env);
        try
        {
            candidates.AddRange(File.ReadAllLines("/etc/shells")
                .Select(l => l.Trim())
                .Where(l => l.StartsWith('/')));
        }
        catch (Exception e) when (Storage.IsFileError(e))
        { /* no /etc/shells: $SHELL, or the sh fallback, still gives a tab */ }

        // Deduplicated by file name, so /bin/bash and /usr/bin/bash give one tab, with the first
        // existing path kept.
        var seen = new HashSet<string>();
        foreach (var path in candidates.Where(File.Exists))
        {
            var name = Path.GetFileName(path);
            if (NotForPeople.Contains(name) || !seen.Add(name)) continue;
            // pwsh on Unix takes PowerShell's switches rather than the -l used for POSIX shells.
            yield return name == Shells.Pwsh
                ? new SessionProfile(name, Shells.PowerShellName, path, Shells.WindowsPowerShell, $"{path} -Login -NoLogo", "local")
                : new SessionProfile(name, name, path, "bash", path + " -l", "local");
        }

        // Only when no candidate survived, so there is always at least one local tab.
        if (seen.Count == 0) yield return new SessionProfile(Shells.Sh, "sh", UnixSh, "bash", UnixSh, "local");
    }

    private static IEnumerable<SessionProfile> WslShells()
    {
        // Names are already restricted to letters, digits, '.', '_' and '-', which is why one can
        // go unquoted after -d; "Ubuntu-22.04" gives the id "wsl-ubuntu-22.04".
        foreach (var distro in WslDistributions())
            yield return new SessionProfile($"wsl-{distro.ToLowerInvariant()}", distro, "WSL",
                "wsl", $"wsl.exe -d {distro} --cd ~", "wsl");
    }

    /// <summary>
    /// Checked item by item as Detect adds them, so a custom profile repeating an earlier custom id
    /// is dropped as well.
    /// </summary>
    private static IEnumerable<SessionProfile> CustomShells(IEnumerable<CustomProfile> custom, List<SessionProfile> listed)
        => custom
            .Where(p => listed.All(l => l.Id != p.Id))   // built-ins win on id
            .Select(p => new SessionProfile(p.Id, p.Name, p.CommandLine, p.Icon, p.CommandLine,
                "custom", p.WorkingDirectory, p.Environment, p.Tags));

    /// <param name="agentDirectory">
    /// Where the agent binaries live, for the connection's environment; null for
    /// <see cref="AgentHooks.AgentDirectory"/>.
    /// </param>
    internal static IEnumerable<SessionProfile> Connections(
        IEnumerable<SshConnection> connections, List<SessionProfile> listed,
        string? agentDirectory = null)
    {
        agentDirectory ??= Desktop.AgentHooks.AgentDirectory;
        foreach (var connection in connections)
        {
            var id = $"conn-{connection.Id}";
            if (listed.Any(l => l.Id == id)) continue;
            // Name or host may carry the marker: "db-prod" and "prod_eu" match, "product-api" does
            // not.
            var production = LooksLikeProduction().IsMatch(connection.Name) || LooksLikeProduction().IsMatch(connection.Host);
            // Distinct keeps a user's own "prod" tag from being doubled; an empty list is passed
            // on as null.
            var tags = (connection.Tags ?? []).Concat(production ? ["prod"] : Array.Empty<string>()).Distinct().ToList();
            yield return new SessionProfile(id, connection.Name,
                SshConnections.Describe(connection), "ssh",
                $"{SshCommand} {SshConnections.Arguments(connection)}", "ssh", null,
                SshConnections.EnvironmentFor(connection, agentDirectory),
                tags.Count > 0 ? tags : null);
        }
    }

    // Port detection is injectable: null detects the ports of this machine.
    internal static IEnumerable<SessionProfile> SerialProfiles(
        AppSettings settings, IReadOnlyList<(string Port, string Description)>? ports = null)
    {
        foreach (var (port, description) in ports ?? SerialPorts.Detect())
        {
            // Saved settings are matched to the port case-insensitively; a port with none saved
            // gets defaults.
            var s = settings.Shells.SerialPorts?.FirstOrDefault(s => s.Port.Equals(port, StringComparison.OrdinalIgnoreCase))
                    ?? new SerialSettings(port);
            // The port is already the title, so " (COM3)" is stripped: "USB Serial Device (COM3)"
            // becomes "USB Serial Device · " plus the settings summary.
            var detail = description == port ? SerialPorts.Describe(s) : description.Replace($" ({port})", "") + " · " + SerialPorts.Describe(s);
            yield return new SessionProfile($"serial-{port.ToLowerInvariant()}", port, detail, "serial", $"serial:{port}", "serial");
        }
        // Network consoles (raw TCP / telnet) are not hardware — they're always
        // listed alongside the detected ports.
        foreach (var c in settings.Shells.NetworkConsoles ?? Array.Empty<NetworkConsole>())
            yield return new SessionProfile($"netcon-{c.Id}", c.Name,
                $"{c.Host}:{c.Port} · {NetworkProtocols.Describe(c.Protocol)}",
                "serial", $"net:{c.Id}", "serial", null, null, c.Tags is { Count: > 0 } ? c.Tags : null);
    }

    internal static string SshCommand => AppPaths.Exe("ssh");

    // Hosts from the ssh config, only when an ssh client is on PATH; an id already
    // listed is skipped.
    internal static IEnumerable<SessionProfile> SshHosts(string configPath, List<SessionProfile> listed)
    {
        // The same command string is both checked and placed in the command line.
        if (FindOnPath(SshCommand) is null) yield break;

        foreach (var host in SshConfig.Read(configPath))
        {
            // The "ssh-" prefix keeps config hosts apart from "conn-" ids; the check catches
            // custom or earlier ids.
            var id = $"ssh-{host.Alias.ToLowerInvariant()}";
            if (listed.Any(l => l.Id == id)) continue;

            var target = host.HostName ?? host.Alias;
            var how = (host.User is null ? target : $"{host.User}@{target}") + (host.ProxyJump is null ? "" : $" via {host.ProxyJump}");
            // Launched by alias so ssh applies that host's own config block.
            yield return new SessionProfile(id, host.Alias, how, "ssh", $"{SshCommand} {host.Alias}", "ssh",
                Tags: LooksLikeProduction().IsMatch(host.Alias) || LooksLikeProduction().IsMatch(target) ? ["prod"] : null);
        }
    }

    /// <summary>
    /// The first PATH directory holding exactly this file name; empty entries are skipped and
    /// PATHEXT is not tried.
    /// </summary>
    private static string? FindOnPath(string exe)
        => (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(dir => Path.Combine(dir, exe))
            .FirstOrDefault(File.Exists);

    private static string? FindGitBash()
    {
        if (!OperatingSystem.IsWindows()) return null;

        // Tried in order: the registry's install path, then Program Files, then the per-user
        // install.
        var candidates = new[]
        {
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GitForWindows", "InstallPath", null) as string,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git"),
        };
        return candidates.Where(dir => !string.IsNullOrEmpty(dir))
                         .Select(dir => Path.Combine(dir!, "bin", "bash.exe"))
                         .FirstOrDefault(File.Exists);
    }

    /// <summary>WSL distributions, read from the registry (fast, no process spawn).</summary>
    private static IEnumerable<string> WslDistributions()
    {
        if (!OperatingSystem.IsWindows()) yield break;

        using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
        // Both the registry key and wsl.exe on PATH are needed; either alone yields no
        // distributions.
        if (root is null || FindOnPath(Shells.WslExe) is null) yield break; // WSL not installed

        foreach (var subKeyName in root.GetSubKeyNames())
        {
            using var subkey = root.OpenSubKey(subKeyName);
            if (subkey?.GetValue("DistributionName") is not string name || !ValidDistroName().IsMatch(name))
                continue;
            if (name.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase)) continue; // a distro, but not one anyone opens a tab on
            yield return name;
        }
    }
}
