namespace Braneto.Desktop;

/// <summary>Snapshot of everything an action can substitute.</summary>
internal sealed record ActionContext(string? Selection, string? Folder, int? Port, string? Image = null);
