namespace Braneto.Desktop;

/// <summary>
/// A saved, named SSH destination. Secrets live in the credential store under CredentialTarget.
/// </summary>
internal sealed record SshConnection(
    string Id,
    string Name,
    string Host,
    string? User = null,
    int? Port = null,
    string? Jump = null,
    string Identity = "agent",
    string? KeyPath = null,
    string? SecretRef = null,
    IReadOnlyList<string>? Tags = null
)
{
    /// <summary>
    /// Keyed by Id, so renaming a connection keeps its stored secret, e.g. Id "a1" gives
    /// "Braneto/ssh/a1".
    /// </summary>
    public string CredentialTarget => "Braneto/ssh/" + Id;
}
