using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// What a saved password is held by, for the host credential flow.
/// </summary>
internal interface ICredentialStore
{
    /// <summary>
    /// The store's display name.
    /// </summary>
    string Name { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// Saves the secret under the target, replacing one already there.
    /// </summary>
    void Save(string target, string user, string secret, string comment);

    bool Exists(string target);
    void Delete(string target);

    string Read(string target);
}
