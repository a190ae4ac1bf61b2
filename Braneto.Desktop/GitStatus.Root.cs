namespace Braneto.Desktop;

internal sealed partial class GitStatus
{
	/// <summary>The repository <paramref name="folder"/> is in: the nearest folder up with a .git of its own, or null.</summary>
	public static string? RootOf(string? folder) =>
		RepoSnippets.RootOf(folder) is { } root ? Path.TrimEndingDirectorySeparator(root) : null;
}
