using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Shared;

/// <summary>A JSON value read as one kind, or null when it is missing or of another kind.</summary>
internal static class JsonRead
{
    public static string? AsText(this JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    public static bool? AsBool(this JsonNode? node) =>
        node?.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };

    public static int? AsInt(this JsonNode? node) =>
        AsLong(node) is { } number and >= int.MinValue and <= int.MaxValue ? (int)number : null;

    public static long? AsLong(this JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            && (value.TryGetValue<long>(out var number) || long.TryParse(value.ToJsonString(), out number)) ? number : null;
}
