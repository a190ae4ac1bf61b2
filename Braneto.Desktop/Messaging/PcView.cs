namespace Braneto.Desktop.Messaging;

/// <summary>One known machine as the remote desktop sees it.</summary>
internal sealed record PcView(string Id, string Name, string Address, bool Online, string? Error, string State);
