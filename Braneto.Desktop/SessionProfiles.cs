using System.Text.RegularExpressions;
using Microsoft.Win32;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// Discovers the terminal profiles available on this machine.
/// </summary>
internal static partial class SessionProfiles
{
    private const string UnixSh = "/bin/sh";

    /// <summary>
    /// Ids of the profiles that launch a coding agent rather than a shell.
    /// </summary>
    public const string ClaudeId = "claude";

    public const string CodexId = "codex";

    // Distribution names from the registry can be garbage, so they're vetted before launch.
    [GeneratedRegex(@"^[A-Za-z0-9._-]+$")]
    private static partial Regex ValidDistroName();

    /// <summary>
    /// Matches "prod" or "production" with no letter on either side, in any case: "db-prod-1" and
    /// "PROD2" match, "product" does not.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])prod(uction)?(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex LooksLikeProduction();

    /// <summary>
    /// Profiles for this machine, in display order: local shells, agents, WSL, custom, SSH, serial.
    /// </summary>
    public static IReadOnlyList<SessionProfile> Detect(AppSettings settings, string? sshConfigPath = null)
    {
        var profiles = new List<SessionProfile>();

        profiles.AddRange(LocalShells());

        // An agent runs not as a shell's guest but in its own place: ssh is outside the local
        // shell entirely, and a WSL terminal is meant to stay inside the distribution.
        var local = profiles.ToList();
        // local is a copy taken before any agent is added, so an agent is only ever hosted by the
        // first local shell. That is never WSL, ssh or another agent, and on Unix it is the login
        // shell when $SHELL points at one that exists.
        foreach (var agent in new[] { Agent(local, ClaudeId, "Claude Code", ClaudeId), Agent(local, CodexId, "Codex", CodexId) })
        {
            if (agent is not null)
                profiles.Add(agent);
        }
        profiles.AddRange(WslShells());
        // Each later source gets the growing list, so its profiles are skipped when an earlier one
        // already took their id.
        profiles.AddRange(CustomShells(settings.Shells.Profiles ?? [], profiles));
        profiles.AddRange(Connections(settings.Ssh.Connections ?? [], profiles));
        profiles.AddRange(SshHosts(sshConfigPath ?? SshConfig.DefaultPath, profiles));
        profiles.AddRange(SerialProfiles(settings));

        return profiles;
    }

    /// <summary>
    /// The shell an agent profile is stood up in: the first local shell there is.
    /// </summary>
    private static SessionProfile? Agent(List<SessionProfile> shells, string id, string name, string icon)
    {
        if (shells.Count == 0)
            return null;
        // No profile when the agent isn't found, so its tab never opens onto a missing command.
        if (FindAgent(id) is null)
            return null;

        var shell = shells[0];

        return new SessionProfile(
            id,
            name,
            id + " in " + shell.Name,
            icon,
            shell.CommandLine,
            "local",
            shell: shell.Shell,
            agent: id);
    }

    /// <summary>
    /// Where an agent is to be found by the machine that will run it.
    /// </summary>
    internal static string? FindAgent(string agent, string? path = null) =>
        AgentLookup.FindReal(agent, path ?? LoginShellPath.Value, Environment.GetEnvironmentVariable("PATHEXT"));

    /// <summary>
    /// Where ssh lives. Bundled with the app rather than found on PATH, so that opening one
    /// never takes the user to a different client to the rest of their shell.
    /// </summary>
    internal static string SshCommand => AppPaths.Exe("ssh");

    private static IEnumerable<SessionProfile> LocalShells()
    {
        if (!OperatingSystem.IsWindows())
        {
            foreach (var profile in UnixShells())
                yield return profile;
            yield break;
        }

        // Only one PowerShell is offered: pwsh when it is on PATH, otherwise Windows PowerShell.
        if (FindOnPath("pwsh.exe") is not null)
            yield return new SessionProfile(Shells.Pwsh, "PowerShell", Shells.PwshExe, "powershell", Shells.PwshExe + " -NoLogo");
        else
            yield return new SessionProfile(Shells.WindowsPowerShell, "Windows PowerShell", Shells.WindowsPowerShellExe, "powershell", Shells.WindowsPowerShellExe + " -NoLogo");

        yield return new SessionProfile(Shells.Cmd, "Command Prompt", Shells.CmdExe, "cmd", Shells.CmdExe);

        var gitBash = FindGitBash();
        if (gitBash is not null)
            yield return new SessionProfile(Shells.GitBash, "Git Bash", "Git for Windows", "bash", $"\"{gitBash}\" --login -i");
    }

    // Two sources, because neither alone is enough: /etc/shells does not catch a shell that
    // was installed afterwards (Homebrew being the obvious case), and probing directories
    // finds things that were never meant to be logged into.
    private static readonly string[] NotForPeople = ["nologin", "false", "rbash", "sh", "dash"];
    private static readonly string[] InstalledShells = ["bash", "zsh", "fish", "nu", "pwsh", "xonsh", "elvish", "ksh", "tcsh"];
    private static readonly string[] NoLoginFlag = ["elvish"];

    private static readonly string[] SystemFolders = ["/bin", "/usr/bin", "/sbin", "/usr/sbin"];
    private static readonly string[] PackageFolders =
    [
        "/opt/homebrew/bin",
        "/usr/local/bin",
        "/opt/local/bin",
        "/home/linuxbrew/.linuxbrew/bin",
        "~/.nix-profile/bin",
        "/run/current-system/sw/bin",
        "/etc/profiles/per-user/{user}/bin",
        "/snap/bin",
        "~/.cargo/bin",
        "~/.local/bin",
    ];

    private static IEnumerable<SessionProfile> UnixShells()
    {
        var listed = new List<string>();
        try
        {
            // Keeping only absolute paths drops comment and blank lines along with anything else
            // that isn't a path.
            listed.AddRange(File.ReadAllLines("/etc/shells").Select(l => l.Trim()).Where(l => l.StartsWith('/')));
        }
        catch (Exception ex) when (Services.Storage.IsFileError(ex))
        {
            // No file, or none this process can read. Linux without the package still gets a shell.
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var installed = PackageFolders
            .Select(f => f.Replace("~", home).Replace("{user}", Environment.UserName))
            .SelectMany(f => InstalledShells.Select(n => f + "/" + n));

        // $SHELL leads, so the user's login shell comes first.
        foreach (var shell in PickUnixShells(Environment.GetEnvironmentVariable("SHELL"), listed, installed, File.Exists))
            yield return shell;
    }

    // Split out from UnixShells so that the reconciling below is testable without having to
    // impersonate a Unix on CI.
    internal static IEnumerable<SessionProfile> PickUnixShells(string? login, IEnumerable<string> listed, IEnumerable<string> installed, Func<string, bool> exists)
    {
        // Order decides which copy of a name wins. With $SHELL=/bin/zsh, /etc/shells listing
        // /bin/bash, and /opt/homebrew/bin/bash and /opt/homebrew/bin/zsh both installed, the
        // result is /bin/zsh and /opt/homebrew/bin/bash.
        var in_sight = (string.IsNullOrEmpty(login) ? [] : new[] { login })
            .Concat(listed)
            .Concat(installed)
            .Where(exists);

        var paths = new List<string>();
        foreach (var p in in_sight)
        {
            var name = Path.GetFileName(p);
            // sh and dash are dropped here even when they are the login shell, so /bin/sh appears
            // only as the fallback.
            if (NotForPeople.Contains(name))
                continue;

            // Two paths to the same name are the same shell. But a path outside the system
            // folders stands for a shell the user installed, which a system copy may not be:
            // the distro's version of a shell is frequently older. A system path therefore
            // only stands in where no other copy is known, and is never allowed to shadow one.
            var seen = paths.FindIndex(c => Path.GetFileName(c) == name);
            if (seen < 0)
            {
                paths.Add(p);
            }
            else if (paths[seen] != login && IsSystemShell(paths[seen]) && !IsSystemShell(p))
            {
                paths[seen] = p;
            }
        }

        // Every candidate was missing or filtered out, sh and dash included, so /bin/sh is offered
        // without checking that it exists.
        if (paths.Count == 0)
        {
            yield return new SessionProfile(Shells.Sh, "sh", UnixSh, "bash", UnixSh);
            yield break;
        }

        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);

            if (name == "pwsh")
            {
                yield return new SessionProfile(name, "PowerShell", path, "powershell", path + " -Login -NoLogo");
            }
            else
            {
                // A login shell, so its profile is read; shells without the flag are started bare.
                yield return new SessionProfile(name, name, path, "bash", NoLoginFlag.Contains(name) ? path : path + " -l");
            }
        }
    }

    /// <summary>
    /// Compares only the directory part: "/bin/bash" gives "/bin". A bare name or "/bash" gives "",
    /// which is never a system folder.
    /// </summary>
    private static bool IsSystemShell(string path) =>
        SystemFolders.Contains(path[..Math.Max(path.LastIndexOf('/'), 0)]);

    private static IEnumerable<SessionProfile> WslShells()
    {
        foreach (var distro in WslDistributions())
        {
            yield return new SessionProfile(
                "wsl-" + distro.ToLowerInvariant(),
                distro,
                "WSL",
                "wsl",
                $"{Shells.WslExe} -d {distro} --cd ~",
                "wsl");
        }
    }

    private static IEnumerable<SessionProfile> CustomShells(IEnumerable<CustomProfile> custom, List<SessionProfile> listed) =>
        custom
            .Where(p => listed.All(l => l.Id != p.Id))
            .Select(p => new SessionProfile(p.Id, p.Name, p.CommandLine, p.Icon, p.CommandLine, "custom", p.WorkingDirectory, p.Environment, p.Tags));

    /// <summary>
    /// An explicitly configured connection that has its own entry, not just a host found in
    /// config.
    /// </summary>
    internal static IEnumerable<SessionProfile> Connections(
        IEnumerable<SshConnection> connections,
        List<SessionProfile> listed,
        string? agentDirectory = null)
    {
        agentDirectory ??= AgentHooks.AgentDirectory;

        foreach (var connection in connections)
        {
            // The "conn-" prefix keeps these ids apart from the "ssh-" ids of ssh config hosts.
            var id = "conn-" + connection.Id;
            if (listed.Any(l => l.Id == id))
                continue;

            var production = LooksLikeProduction().IsMatch(connection.Name) || LooksLikeProduction().IsMatch(connection.Host);
            // Distinct keeps a user's own "prod" tag from being doubled when the name also looks
            // like production.
            var tags = (connection.Tags ?? []).Concat(production ? ["prod"] : []).Distinct().ToList();

            yield return new SessionProfile(
                id,
                connection.Name,
                SshConnections.Describe(connection),
                "ssh",
                SshCommand + " " + SshConnections.Arguments(connection),
                "ssh",
                environment: SshConnections.EnvironmentFor(connection, agentDirectory),
                tags: tags.Count > 0 ? tags : null);
        }
    }

    /// <summary>
    /// Serial ports on this machine, with the last set of settings used on each kept with the
    /// tab, so that reopening one reopens it for the port it was on.
    /// </summary>
    internal static IEnumerable<SessionProfile> SerialProfiles(
        AppSettings settings,
        IReadOnlyList<(string Port, string Description)>? ports = null)
    {
        foreach (var (port, desc) in ports ?? SerialPorts.Detect())
        {
            var saved = settings.Shells.SerialPorts?
                .FirstOrDefault(s => s.Port.Equals(port, StringComparison.OrdinalIgnoreCase));
            // Defaults used until the port has saved settings of its own.
            var settingsFor = saved ?? new SerialSettings(port, 115200, 8, "none", "1", "none", "CR");

            // Drops the port from the description so it isn't shown twice: "USB Serial Device
            // (COM3)" on COM3 becomes "USB Serial Device · " followed by the settings.
            var detail = desc == port
                ? SerialPorts.Describe(settingsFor)
                : desc.Replace(" (" + port + ")", "") + " · " + SerialPorts.Describe(settingsFor);

            yield return new SessionProfile(
                "serial-" + port.ToLowerInvariant(),
                port,
                detail,
                "serial",
                "serial:" + port,
                "serial");
        }

        // TCP outlets: a serial port reachable over the network. They keep the same id the
        // console was saved with, so a tab reopened from state finds it again.
        foreach (var net in settings.Shells.NetworkConsoles ?? [])
        {
            yield return new SessionProfile(
                "netcon-" + net.Id,
                net.Name,
                $"{net.Host}:{net.Port} · {NetworkProtocols.Describe(net.Protocol)}",
                "serial",
                "net:" + net.Id,
                "serial",
                tags: net.Tags is { Count: > 0 } ? net.Tags : null);
        }
    }

    /// <summary>
    /// Bare hosts named in the user's ssh config. Skipped when ssh isn't installed, since the
    /// profile would open a tab just to fail.
    /// </summary>
    internal static IEnumerable<SessionProfile> SshHosts(string configPath, List<SessionProfile> listed)
    {
        if (FindOnPath(SshCommand) is null)
            yield break;

        foreach (var host in SshConfig.Read(configPath))
        {
            var id = "ssh-" + host.Alias.ToLowerInvariant();
            if (listed.Any(l => l.Id == id))
                continue;

            // Without a HostName the alias itself is what ssh connects to.
            var where = host.HostName ?? host.Alias;
            var detail = (host.User is null ? where : host.User + "@" + where) +
                         (host.ProxyJump is null ? "" : " via " + host.ProxyJump);
            var production = LooksLikeProduction().IsMatch(host.Alias) || LooksLikeProduction().IsMatch(where);

            yield return new SessionProfile(
                id,
                host.Alias,
                detail,
                "ssh",
                SshCommand + " " + host.Alias,
                "ssh",
                tags: production ? ["prod"] : null);
        }
    }

    /// <summary>
    /// A null PATH finds nothing. Entries are trimmed and empty ones skipped, and the first
    /// directory in PATH order that has the file wins.
    /// </summary>
    private static string? FindOnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(dir => Path.Combine(dir, exe))
        .FirstOrDefault(File.Exists);

    // Git for Windows doesn't always put itself on PATH, so its registry keys get a look too.
    private static string? FindGitBash()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // HKLM is the well-known key; per-user installs don't leave an install path to read.
        var install = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GitForWindows", "InstallPath", null) as string;

        // Tried in order: the registry's install path, then the machine-wide and per-user default
        // folders.
        return new[]
        {
            install,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git"),
        }
        .Where(dir => !string.IsNullOrEmpty(dir))
        .Select(dir => Path.Combine(dir!, "bin", "bash.exe"))
        .FirstOrDefault(File.Exists);
    }

    /// <summary>WSL distributions registered under the current user's registry.</summary>
    private static IEnumerable<string> WslDistributions()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
        // No Lxss key means WSL was never set up for this user; without wsl.exe the profiles
        // couldn't launch.
        if (lxss is null || FindOnPath(Shells.WslExe) is null)
            yield break;

        foreach (var subKeyName in lxss.GetSubKeyNames())
        {
            using var distro = lxss.OpenSubKey(subKeyName);
            // Subkeys with no string DistributionName are skipped rather than failing the whole
            // list.
            if (distro?.GetValue("DistributionName") is not string name)
                continue;

            if (!ValidDistroName().IsMatch(name) || name.StartsWith("docker-desktop", StringComparison.OrdinalIgnoreCase))
                continue; // Docker's plumbing distros aren't useful shells.

            yield return name;
        }
    }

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
}
