using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using Braneto.Shared;

namespace Braneto.Desktop;

/// SSH connection profiles and port-forwards. `ssh`/`sftp` are the real OpenSSH client, so
/// anything typed in a session — passwords included — behaves exactly as usual.
internal static partial class SshConnections
{
    /// <summary>
    /// AskPassProgram is an environment variable name, used as a key in the spawn environment
    /// rather than run as a program.
    /// </summary>
    public const string SshProgram = "ssh", AskPassProgram = "SSH_ASKPASS", SftpProgram = "sftp";
    // OpenSSH (ssh, scp, sftp) ships on modern Windows but is NOT on PATH there — it lives in
    // System32\OpenSSH. Resolving it explicitly keeps `ssh host` and port forwarding working.
    private const string WindowsOpenSshFolder = "OpenSSH";

    public const int DefaultPort = 22, MaxPort = 65535, DefaultListenPort = 8080;
    public const string LocalHost = "localhost"; // default destination host for forwards
    /// <summary>
    /// Normalize applies these caps after filtering, so later valid entries past the limit are
    /// dropped without notice.
    /// </summary>
    private const int MaxConnections = 100, MaxForwards = 50;

    /// `ssh.exe` under System32\OpenSSH when it exists there, otherwise the bare program name.
    public static string OpenSshProgram(string name)
    {
        var p = Path.Combine(Environment.SystemDirectory, WindowsOpenSshFolder, AppPaths.Exe(name));
        // When the System32 copy is missing, the bare name leaves lookup to the normal PATH
        // search.
        return File.Exists(p) ? p : AppPaths.Exe(name);
    }
    /// <summary>
    /// The prefix match in Normalize is ordinal, so it is case-sensitive.
    /// </summary>
    private const string OnePasswordScheme = "op://";

    // Allowlist beats a fragile filter.
    [GeneratedRegex(@"^[A-Za-z0-9._@:\-\[\],%]+$")] private static partial Regex SafeArgument();

    /// <summary>
    /// Null passes because User and Jump are optional, but an empty string fails, since the pattern
    /// needs at least one character.
    /// </summary>
    public static bool IsSafe(string? value) => value == null || SafeArgument().IsMatch(value);

    /// Renders the connection as `ssh`'s argument string (`-p 2222 -J bastion user@host` etc.).
    /// This is shell syntax, not an argv vector: never add user-controlled strings here; route
    /// them through `c.Host`/`c.User`/`c.Jump`, which `Normalize` validates with `IsSafe`.
    public static string Arguments(SshConnection c)
    {
        var parts = new List<string>();
        // A null port or 22 adds nothing; 2222 adds "-p 2222".
        if (c.Port is { } p && p != DefaultPort) parts.Add($"-p {p}");     // 22 is the client's own default
        if (!string.IsNullOrEmpty(c.Jump)) parts.Add("-J " + c.Jump);      // jump host / bastion chain
        // The quotes around KeyPath hold only because Normalize drops any path that contains a
        // double quote.
        if (SshIdentities.UsesKeyFile(c.Identity) && !string.IsNullOrEmpty(c.KeyPath))
            // IdentitiesOnly keeps ssh-agent from also offering every other loaded key first.
            parts.Add("-i \"" + c.KeyPath + "\" -o IdentitiesOnly=yes");
        // Password auth is typed at ssh's own prompt; extra methods this connection doesn't need
        // would just add prompts when the server rejects them, so limit the client to these three.
        if (SshIdentities.UsesPassword(c.Identity))
            parts.Add("-o PreferredAuthentications=keyboard-interactive,password,publickey");
        // The destination goes last so that every option before it is read as an option.
        parts.Add(string.IsNullOrEmpty(c.User) ? c.Host : c.User + "@" + c.Host);
        return string.Join(' ', parts);
    }

    /// A small askpass helper (invoked by OpenSSH when the passphrase or password is needed) is
    /// OpenSSH's sanctioned askpass hook — env vars on the spawn, never ssh state. Unknown
    /// identity values (an older/newer file, or a hand edit) are deliberately "no agent": the
    /// user gets ssh's own prompt instead of a silently-wrong credential.
    public static Dictionary<string, string>? EnvironmentFor(SshConnection c, string agentDirectory) =>
        c.Identity switch
        {
            "wincred" => Askpass(agentDirectory, CredentialReference.For("wincred", c.CredentialTarget)),
            "op" when !string.IsNullOrEmpty(c.SecretRef) =>
                Askpass(agentDirectory, CredentialReference.For("op", c.SecretRef)),
            _ => null,
        };

    /// Shared by both stored-secret identities: 1Password and Windows Credential Manager feed
    /// `braneto-askpass` through the identical env vars, differing only in the reference.
    private static Dictionary<string, string> Askpass(string agentDirectory, string reference) => new()
    {
        [AskPassProgram] = Path.Combine(agentDirectory, AppPaths.Exe("braneto-askpass")),
        ["SSH_ASKPASS_REQUIRE"] = "force",   // ssh uses it even with a terminal
        ["BRANETO_CREDENTIAL"] = reference,
    };

    /// Human summary for connection lists/history ("user@host:port via jump") — hides the
    /// pieces Arguments assembles but users don't need to parse back to know where they'll land.
    public static string Describe(SshConnection c)
    {
        // For example, user "me", host "h", port 2222 and jump "b" give "me@h:2222 via b".
        var port = c.Port is { } p && p != DefaultPort ? $":{p}" : "";
        return (string.IsNullOrEmpty(c.User) ? "" : c.User + "@") + c.Host + port +
               (string.IsNullOrEmpty(c.Jump) ? "" : " via " + c.Jump);
    }

    /// Forward arguments; the destination host falls back to localhost so it can never be
    /// empty (`-L :5432:…` is ssh's syntax error). `-N` (no command) with
    /// `ExitOnForwardFailure` so a port already in use fails loudly instead of the forward
    /// silently not existing.
    public static string ForwardArguments(PortForward f, string destinationArguments, bool batch) =>
        $"-N -o ExitOnForwardFailure=yes -o ServerAliveInterval=30" + (batch ? " -o BatchMode=yes" : "")
        + " " + f.Kind switch
        {
            ForwardKinds.Dynamic => $"-D 127.0.0.1:{f.ListenPort}",
            ForwardKinds.Remote => $"-R {f.ListenPort}:{f.DestHost ?? LocalHost}:{f.DestPort}",
            _ => $"-L 127.0.0.1:{f.ListenPort}:{f.DestHost ?? LocalHost}:{f.DestPort}",
        } + " " + destinationArguments;

    /// One-line label for a forward. Kinds, hosts and ports are validated upstream by
    /// `Normalize`, so no guards here.
    public static string DescribeForward(PortForward f) => f.Kind switch
    {
        ForwardKinds.Dynamic => $"SOCKS proxy on localhost:{f.ListenPort}",
        ForwardKinds.Remote => $"remote :{f.ListenPort} → {f.DestHost}:{f.DestPort}",
        _ => $"localhost:{f.ListenPort} → {f.DestHost}:{f.DestPort}",
    };

    /// Untrusted JSON shapes cross this boundary before they reach Arguments/ssh.
    public static IReadOnlyList<SshConnection> Normalize(IReadOnlyList<SshConnection> connections)
    {
        // Ordinal comparison, so Ids that differ only in case are distinct. Because of the &&
        // short-circuit, an entry rejected before ids.Add does not claim its Id, so a later valid
        // entry with that Id is kept.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A null list yields an empty result. The safety checks run on the trimmed, rewritten
        // values. An out-of-range port or unknown identity is reset rather than dropping the
        // connection. Tag de-duplication is case-sensitive.
        return (connections ?? [])
            .Select(c => c with
            {
                Name = c.Name?.Trim() ?? "", Host = c.Host?.Trim() ?? "",
                User = string.IsNullOrWhiteSpace(c.User) ? null : c.User.Trim(),
                // Jump is a comma-separated hop list; whitespace around ANY hop (e.g. "a, b") would
                // make ssh parse it as an invalid destination — normalise each hop, not just the ends.
                Jump = string.IsNullOrWhiteSpace(c.Jump) ? null
                    : string.Join(',', c.Jump.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                Port = c.Port is > 0 and <= MaxPort ? c.Port : null,
                Identity = SshIdentities.All.Contains(c.Identity) ? c.Identity : "agent",
                KeyPath = string.IsNullOrWhiteSpace(c.KeyPath) || c.KeyPath.Contains('"') ? null : c.KeyPath.Trim(),
                // op:// only; a value that doesn't qualify is dropped so the askpass helper never
                // passes on a reference that would be rejected half way through a login.
                SecretRef = c.SecretRef?.Trim() is { Length: > 0 } ref_
                    && ref_.StartsWith(OnePasswordScheme, StringComparison.Ordinal)
                    && !ref_.Any(char.IsWhiteSpace) ? ref_ : null,
                Tags = c.Tags?.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList(),
            })
            .Where(c => c.Name.Length > 0 && c.Host.Length > 0
                        && !string.IsNullOrWhiteSpace(c.Id) && ids.Add(c.Id)
                        && IsSafe(c.Host) && IsSafe(c.User) && IsSafe(c.Jump))
            .Take(MaxConnections).ToList();
    }

    /// Same normalisation and validation as connections (persisted JSON is the trust boundary).
    public static IReadOnlyList<PortForward> Normalize(IReadOnlyList<PortForward> forwards)
    {
        // Here ids.Add runs before the Target and port checks, so an entry rejected by those
        // checks still claims its Id and blocks later entries with the same Id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // An unknown Kind falls back to Local instead of dropping the forward. DestPort is only
        // required for non-Dynamic kinds. Empty names are allowed here.
        return (forwards ?? [])
            .Select(f => f with
            {
                Name = f.Name?.Trim() ?? "",
                Kind = ForwardKinds.All.Contains(f.Kind) ? f.Kind : ForwardKinds.Local,
                DestHost = string.IsNullOrWhiteSpace(f.DestHost) ? LocalHost : f.DestHost.Trim(),
            })
            .Where(f => !string.IsNullOrWhiteSpace(f.Id) && ids.Add(f.Id)
                        && !string.IsNullOrWhiteSpace(f.Target)
                        && f.ListenPort is > 0 and <= MaxPort
                        && IsSafe(f.DestHost)
                        && (f.Kind == ForwardKinds.Dynamic || f.DestPort is > 0 and <= MaxPort))
            .Take(MaxForwards).ToList();
    }
}
