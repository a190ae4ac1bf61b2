using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// One paired phone as her Devices page shows it: when it was paired, when it was last seen, and
// whether it gets alerts.
internal sealed record PhoneDevice(string Id = "", string Name = "", long Paired = 0, long LastSeen = 0, bool Alerts = false);
