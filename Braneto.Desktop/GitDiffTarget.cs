namespace Braneto.Desktop;

/// <summary>
/// A file to show a diff for: its path, its previous path if it was renamed, the side to compare,
/// and optionally the commit <see cref="Hash"/> it belongs to.
/// </summary>
internal sealed record GitDiffTarget(string Path, string? OldPath, string Side, string? Hash = null);
