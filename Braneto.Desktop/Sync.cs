using System.Collections.Generic;

namespace Braneto.Desktop;

/// <summary>A device's history bundle: its name, when it was last updated, and its entries.</summary>
internal sealed record DeviceHistory(string Name, long Updated, List<System.Text.Json.Nodes.JsonObject> Entries);

internal sealed record SyncDevice(string Id, string Name, long Updated, int Commands, bool Self);

/// <summary>
/// Folder and Error are nullable, so callers must handle their absence alongside Enabled.
/// </summary>
internal sealed record SyncStatus(bool Enabled, string? Folder, string? Error, long LastSync,
    IReadOnlyList<SyncDevice> Devices);
