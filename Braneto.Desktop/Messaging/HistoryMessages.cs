using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// The history picker's outbound state: the pane's open terminals, so the phone can show which of
// the folders she can resume already have one.
internal sealed record HistoryOpenTerminal(string Id = "", string Name = "");
