namespace Braneto.Desktop;

/// <summary>A layout and the warnings gathered while building it.</summary>
internal sealed record LayoutResult(System.Text.Json.Nodes.JsonObject Layout, List<string> Warnings);
