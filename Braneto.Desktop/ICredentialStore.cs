namespace Braneto.Desktop;

// Where the Basic-auth password is kept. Its own type against Identity/Outcome because a dependent
// value belongs in a type whose checks follow from it (docs/design.md §3). Windows Credential
// Manager in production; an in-memory map in the tests that said so.
internal interface ICredentialStore
{
    string Name { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// The secret goes in here and comes back only through Read; Exists answers without reading it.
    /// </summary>
    void Save(string target, string user, string secret, string comment);

    bool Exists(string target);

    void Delete(string target);

    // The secret the store holds; the page never sees it.
    string Read(string target);
}
