using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// JSON access for the streams compaction reads. Every agent vendor emits its own
/// message shape, so these helpers test presence and shape rather than assuming a
/// field is there - an unknown field count or an extra event type must not fail a read.
/// </summary>
internal static class CompactJson
{
    /// <summary>
    /// Parses one stream line, or null when it is not valid JSON or not an object -
    /// every vendor emits diagnostic lines between the JSON it streams, and a line with
    /// none has nothing to compact.
    /// </summary>
    public static JsonObject? Parse(ReadOnlySpan<byte> line)
    {
        try
        {
            var reader = new Utf8JsonReader(line);

            // A line that parses to an array, a scalar or the literal null gives null here, the
            // same as a line that is not JSON.
            return JsonNode.Parse(ref reader) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The readable text of a message's content: a plain string as it is, otherwise the
    /// text parts, joined. Parts of other kinds - and every field besides text - do not
    /// reach the events.
    /// </summary>
    public static string Texts(JsonNode content, params string[] types)
    {
        if (content is JsonValue)
        {
            return JsonRead.AsText(content) ?? "";
        }

        if (content is not JsonArray parts)
        {
            return "";
        }

        // With no types given, every object part counts. Parts whose text does not read as a
        // string are dropped rather than joined as blanks.
        var texts = parts
            .OfType<JsonObject>()
            .Where(p => types.Length == 0 || types.Contains(JsonRead.AsText(p["type"])))
            .Select(p => JsonRead.AsText(p["text"]))
            .OfType<string>();

        return string.Join("\n", texts);
    }
}
