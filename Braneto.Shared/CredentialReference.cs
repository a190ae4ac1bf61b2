namespace Braneto.Shared;

/// <summary>
/// Names a secret without holding it: the scheme that keeps it (<c>wincred</c> for the platform's
/// keychain, <c>op</c> for 1Password) and the name it is kept under.
/// </summary>
internal static class CredentialReference
{
    private const char Separator = ':';

    public static string For(string scheme, string value) => scheme + Separator + value;

    /// <summary>The name a reference of this scheme gives, or null for another scheme or none.</summary>
    public static string? Read(string? reference, string scheme) =>
        reference is not null && reference.Length > scheme.Length + 1 && reference.StartsWith(scheme + Separator, StringComparison.Ordinal)
            ? reference[(scheme.Length + 1)..]
            : null;
}
