/*
 * Holds one changed file's path, any earlier path, and status.
 */
namespace Braneto.Desktop;

internal sealed record GitFile(string Path, string? OldPath, string Status);
