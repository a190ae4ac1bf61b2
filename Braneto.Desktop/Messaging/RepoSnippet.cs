namespace Braneto.Desktop.Messaging;

/// <summary>
/// A parsed snippet entry of a repo: a named command, with an optional description and
/// whether Enter is sent after it.
/// </summary>
internal sealed record RepoSnippet(string Name, string Command, string? Description = null, bool? Enter = null);
