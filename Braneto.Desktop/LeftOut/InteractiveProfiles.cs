using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// The icon a built-in profile is shown with, and the one a profile handed in
/// by its JSON contributes. Anything unrecognised is drawn as
/// <see cref="Custom"/>.
/// </summary>
/// <remarks>
/// Held in a JSON profile file, so the spellings are the contract; renaming
/// one would silently empty the icon of every profile already written.
/// </remarks>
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
    /// Spelled k8s, not kubernetes. The stored spelling is what profile files hold.
    /// </summary>
    public const string Kubernetes = "k8s";
    public const string Custom = "custom";
}

/// <summary>
/// The keys of a terminal record: its id and its lines.
/// </summary>
internal static class TerminalRecordFields
{
    /// <summary>
    /// Keys of the JSON record, so their spelling is the format.
    /// </summary>
    public const string Id = "id";
    public const string Lines = "lines";
}

/// <inheritdoc cref="ProfileTags.Production"/>
internal static class ProfileTags
{
    /// <remarks>
    /// Reserved because it names the environment rather than a group: a profile
    /// carrying it is one someone was told to be careful with, and what the
    /// settings surface draws attention to.
    /// </remarks>
    public const string Production = "prod";
}

/// <summary>
/// The <see cref="Profile.Source"/> strings.
/// </summary>
internal static class ProfileSources
{
    public const string Local = "local";
    public const string Wsl = "wsl";
    public const string Custom = "custom";
    public const string Ssh = "ssh";
    public const string Serial = "serial";
    public const string Docker = "docker";
    public const string Kubernetes = "k8s";
}

/// <summary>
/// The <see cref="Profile.Id"/> prefixes the manager hands out, which is what
/// lets a profile find the settings entry it was built from.
/// </summary>
internal static class ProfileIds
{
    /// <summary>
    /// Built from the source strings, so Wsl gives "wsl-" and Kubernetes gives "k8s-". Renaming a
    /// source also renames its id prefix. Connection and NetworkConsole are tied to no source.
    /// </summary>
    public const string Wsl = ProfileSources.Wsl + "-";
    public const string Connection = "conn-";
    public const string SshHost = ProfileSources.Ssh + "-";
    public const string SerialPort = ProfileSources.Serial + "-";
    public const string NetworkConsole = "netcon-";
    public const string Docker = ProfileSources.Docker + "-";
    public const string Kubernetes = ProfileSources.Kubernetes + "-";
}
