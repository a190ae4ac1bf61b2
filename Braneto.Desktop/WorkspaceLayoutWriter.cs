using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace Braneto.Desktop;

/// <summary>
/// A workspace as <see cref="WorkspaceLayout.Normalize"/> keeps it, written as the layout YAML a
/// user would write: the same keys in the same order, so the file reads back as the same workspace.
/// </summary>
internal static class WorkspaceLayoutWriter
{
    const string Null = "null";
    static readonly string[] YamlNulls = ["~", Null];

    public static string ToYaml(JsonObject layout) => new SerializerBuilder().Build().Serialize(ToYaml((JsonNode)layout));

    /// <summary>JSON as YAML: numbers and switches plain, everything else text.</summary>
    static YamlNode ToYaml(JsonNode? node) => node switch
    {
        JsonObject mapping => new YamlMappingNode(mapping.Select(kv =>
            KeyValuePair.Create<YamlNode, YamlNode>(new YamlScalarNode(kv.Key), ToYaml(kv.Value)))),
        JsonArray sequence => new YamlSequenceNode(sequence.Select(ToYaml)),
        JsonValue value when value.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False =>
            new YamlScalarNode(value.ToJsonString()) { Style = ScalarStyle.Plain },
        JsonValue value => Text(value.ToString()),
        _ => new YamlScalarNode(Null) { Style = ScalarStyle.Plain },
    };

    /// <summary>
    /// Text the reader would take for a number or for nothing is quoted, so it comes back as text.
    /// </summary>
    static YamlScalarNode Text(string text) => new(text)
    {
        Style = text.Length == 0 || YamlNulls.Contains(text) || double.TryParse(text, CultureInfo.InvariantCulture, out _)
            ? ScalarStyle.DoubleQuoted
            : ScalarStyle.Any,
    };
}
