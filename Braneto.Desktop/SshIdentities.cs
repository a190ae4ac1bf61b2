namespace Braneto.Desktop;

/// <summary>How an SSH connection proves who it is: the agent's keys, a key file, a password typed at
/// ssh's prompt, or one kept in the credential store (<c>wincred</c>) or 1Password (<c>op</c>).</summary>
internal static class SshIdentities
{
    public const string Agent = "agent";
    public const string KeyFile = "key";
    public const string Password = "password";
    public const string CredentialStore = "wincred";
    public const string OnePassword = "op";

    public static readonly IReadOnlyList<string> All = [Agent, KeyFile, Password, CredentialStore, OnePassword];

    public static bool UsesKeyFile(string? identity) => identity == KeyFile;

    public static bool UsesPassword(string? identity) => identity is Password or CredentialStore or OnePassword;
}
