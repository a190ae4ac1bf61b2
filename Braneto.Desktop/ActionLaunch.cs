namespace Braneto.Desktop;

/// <summary>Exactly what running an action would do — previewable, per the spec's rule.</summary>
internal sealed record ActionLaunch(
    Uri? Url,
    string? Program = null,
    IReadOnlyList<string>? Arguments = null,
    string? Folder = null);
