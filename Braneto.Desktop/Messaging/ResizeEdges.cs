/*
 * Names the eight window edges and corners a resize can grab, as compass letters. Each corner
 * joins its two edge letters.
 */
using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>The window edges a resize can grab.</summary>
internal static class ResizeEdges
{
    public const string North = "n";
    public const string South = "s";
    public const string East = "e";
    public const string West = "w";
    /// <summary>
    /// Corners put the north or south letter first: "nw", never "wn".
    /// </summary>
    public const string NorthWest = "nw";
    public const string NorthEast = "ne";
    public const string SouthWest = "sw";
    public const string SouthEast = "se";
}
