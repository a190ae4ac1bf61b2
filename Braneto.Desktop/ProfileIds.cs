namespace Braneto.Desktop;

// The profile-id schemes Braneto itself generates, kept in one place so a test and the
// desktop can't disagree about what a saved profile is called.
internal static class ProfileIds
{
    /// <summary>
    /// Each is a prefix with its dash included, and the rest of the id follows it.
    /// </summary>
    public const string Wsl = "wsl-";
    public const string Connection = "conn-";
    public const string SshHost = "ssh-";
    public const string SerialPort = "serial-";
    public const string NetworkConsole = "netcon-";
    public const string Docker = "docker-";
    public const string Kubernetes = "k8s-";
}
