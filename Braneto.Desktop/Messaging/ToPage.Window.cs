using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// The messages the desktop's pages decode. Each record's shape is the wire format
// (docs/design.md §3) — add a message by adding a record here, not by editing the bridge.
internal static partial class ToPage
{
    // Moved on its own, without the click a drop needs. `X`/`Y` are physical pixels relative to
    // the workspace window; absent when Win32 could not say where it was (snap, maximised).
    internal sealed partial record WindowDragged : IHostMessage
    {
    }

    /// <summary>
    /// Name says which window was placed; X, Y, W and H give its position and size.
    /// </summary>
    internal sealed record WindowPlaced(string Name, double X, double Y, double W, double H)
        : IHostMessage
    {
        /// <summary>
        /// Type is the wire discriminator the page switches on, so a new spelling is a new message.
        /// </summary>
        public static string Type => "window:placed";
    }

    /// <summary>
    /// RequestId ties the captured image to the page request that asked for it.
    /// </summary>
    internal sealed record WindowCaptured(string RequestId, string Image) : IHostMessage
    {
        public static string Type => "window:captured";
    }

    // `Focus()` alone left the focus on whatever click the menu arrives with once that try turns
    // out not to count; the page decides what "handle something" means.
    internal sealed record FocusTerminal(string Id) : IHostMessage
    {
        public static string Type => "focusTerminal";
    }

    internal sealed record QuitAsk : IHostMessage
    {
        public static string Type => "quit:ask";
    }

    internal sealed record AgentsNext : IHostMessage
    {
        public static string Type => "agents:next";
    }

    internal sealed record HotkeyTaken(string Chord) : IHostMessage
    {
        public static string Type => "hotkey:taken";
    }

    /// <summary>
    /// RequestId pairs the picked path with the page's request, so two pickers open at once stay
    /// apart.
    /// </summary>
    internal sealed record FolderPicked(string RequestId, string Path) : IHostMessage
    {
        public static string Type => "folderPicked";
    }

    internal sealed record SnapshotRequest : IHostMessage
    {
        public static string Type => "snapshot:request";
    }

    /// <summary>
    /// Per-session figures are in Sessions; App and WebView are reported apart from them.
    /// </summary>
    internal sealed record Memory(IReadOnlyDictionary<string, long> Sessions, long App, long WebView)
    : IHostMessage
    {
        public static string Type => "memory";
    }
}
