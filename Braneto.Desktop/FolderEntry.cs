namespace Braneto.Desktop;

/// <summary>One name in a folder listing: its size, modified time and permissions as plain strings.
/// <c>Label</c> is the display name of a drive in the drive list.</summary>
internal sealed record FolderEntry(string Name, bool IsDirectory, long Size, string Modified, string Permissions, string? Label = null);

/// <summary>A folder's entries, and the folder's own path as it was resolved.</summary>
internal sealed record FolderListing(string Path, IReadOnlyList<FolderEntry> Entries);
