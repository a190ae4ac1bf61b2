namespace Braneto.Desktop;

// The `Terminal.Icon` values the app itself writes, and the two agent icons Hooks.cs matches a
// profile by. Icons are the page's picture for a pane, so none of these are checked anywhere.
internal static class ProfileIcons
{
    public const string PowerShell = "powershell";
    public const string Cmd = "cmd";
    public const string Bash = "bash";
    public const string Wsl = "wsl";
    public const string Ssh = "ssh";
    public const string Serial = "serial";
    public const string Docker = "docker";
    /// <summary>
    /// The value is k8s, not kubernetes.
    /// </summary>
    public const string Kubernetes = "k8s";
    public const string Custom = "custom";

    // Reserved for the agents (ProfileSeed.WithCustomProfile).
    public const string Claude = "claude";
    /// <summary>
    /// Like Claude, Hooks.cs matches a profile by this, so renaming either breaks that match.
    /// </summary>
    public const string Codex = "codex";
}
