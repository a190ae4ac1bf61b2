namespace Braneto.Desktop.Backends.Codex;

/// <summary>A model Codex offers: the name it is asked for by and what the picker shows.</summary>
internal sealed record CodexModel(string Id, string Name, string? Description = null);
