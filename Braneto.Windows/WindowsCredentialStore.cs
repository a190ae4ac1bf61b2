using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>The Windows Credential Manager: generic credentials, saved for this user on this computer,
/// where <c>braneto-askpass</c> reads them back (<see cref="WindowsCredentials"/>).</summary>
internal sealed class WindowsCredentialStore : ICredentialStore
{
    public string Name => "Windows Credential Manager";

    public bool IsAvailable => true;

    public void Save(string target, string user, string secret, string comment) =>
        WindowsCredentials.Write(target, user, secret, comment);

    public bool Exists(string target) => WindowsCredentials.Read(target) is not null;

    public void Delete(string target) => WindowsCredentials.Delete(target);

    /// <summary>The secret saved under the name; empty when there is none.</summary>
    public string Read(string target) => WindowsCredentials.Read(target) ?? "";
}
