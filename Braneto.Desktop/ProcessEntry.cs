namespace Braneto.Desktop;

/// <summary>One running process: its id, its parent's, and its executable's name.</summary>
internal sealed record ProcessEntry(int Id, int ParentId, string Exe);
