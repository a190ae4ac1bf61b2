namespace Braneto.Desktop;

// Constants for the ProfileSource string serializer. Only writing code refers to these —
// a test that called one spelling a second time could not catch the others moving.
internal static class ProfileSources
{
    /// <summary>
    /// Some share a spelling with ProfileIcons, but the two sets are separate and can diverge.
    /// </summary>
    public const string Local = "local";
    public const string Wsl = "wsl";
    public const string Custom = "custom";
    public const string Ssh = "ssh";
    public const string Serial = "serial";
    public const string Docker = "docker";

    // Written by us (docs/design.md §10.5) and carried in every API/JSON response.
    public const string Kubernetes = "k8s";
}
