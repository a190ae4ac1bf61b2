using Braneto.Shared;

namespace Braneto.Desktop;

/// A host read from an existing SSH client config, ready to become an `SshConnection`. Every
/// optional field is maybe-null because the sources are loose and omit anything left at the
/// client default. `Identity` (a credential adapter) is deliberately NOT imported.
internal sealed record ImportedHost(string Source, string Name, string Host, string? User, int? Port, string? KeyPath);
