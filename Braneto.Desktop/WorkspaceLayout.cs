using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Desktop.Messaging;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Braneto.Desktop;

/// <summary>
/// The layout YAML as the user writes it, turned into the workspace Braneto keeps.
/// A shape the app wouldn't produce itself is fixed, or dropped with a warning,
/// rather than refused.
/// </summary>
internal static partial class WorkspaceLayout
{
    public const int Version = 1;
    public const string Extension = ".yml";
    public const string FileName = ".braneto.yml";

    const int MaxTerminals = 16;
    const int MaxDepth = 8;
    const int MaxNote = 1_000_000;
    const int MaxSnippets = 100;
    const int MaxName = 40;
    const int MaxTags = 8;
    const double MinRatio = 0.1, MaxRatio = 0.9;
    const double EvenRatio = 0.5;
    const int RatioDigits = 3;
    const double Whole = 1;

    static readonly string[] YamlNulls = ["~", "null"];

    static readonly string[] TopKeys =
        [Keys.Version, Keys.Name, Keys.Color, Keys.Cwd, Keys.Notes, Keys.Snippets, Keys.Layout, Keys.Terminals];
    static readonly string[] TerminalKeys =
        [Keys.Name, Keys.Profile, Keys.Cwd, Keys.Command, Keys.Tags, Keys.Env, Keys.Note];
    static readonly string[] SplitKeys = [Keys.Split, Keys.Ratio, Keys.Panes];
    static readonly string[] TabKeys = [Keys.Tabs, Keys.Active];
    static readonly string[] TerminalTexts = [Keys.Name, Keys.Profile, Keys.Command];

    /// <summary>Parse a file. Relative folders are resolved against where it lives.</summary>
    public static LayoutResult Parse(string yaml, string? baseDirectory)
    {
        var warnings = new List<string>();
        if (!TryLoad(yaml, warnings, out var root))
            return new(null, warnings);
        if (root is not JsonObject top)
        {
            warnings.Add("The file has no layout in it.");
            return new(null, warnings);
        }
        return Normalize(top, baseDirectory, warnings);
    }

    /// <summary>
    /// The snippets in a file, for the library before a workspace is open.
    /// Nothing else is parsed.
    /// </summary>
    public static IReadOnlyList<RepoSnippet> SnippetsOf(string yaml, List<string> warnings) =>
        TryLoad(yaml, warnings, out var root) && root is JsonObject top &&
        top[Keys.Snippets] is JsonArray snippets
            ? [.. Snippets(snippets, warnings).OfType<JsonObject>()
                .Select(s => new RepoSnippet(
                    s[Keys.Name]?.ToString() ?? "",
                    s[Keys.Command]?.ToString() ?? "",
                    s[Keys.Description]?.ToString(),
                    s[Keys.Enter] is JsonValue v && v.TryGetValue(out bool e) ? e : null))]
            : [];

    static bool TryLoad(string yaml, List<string> warnings, out JsonNode? root)
    {
        root = null;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(yaml));
            if (stream.Documents.Count > 0 && ExpandedSize(stream.Documents[0].RootNode,
                    new(ReferenceEqualityComparer.Instance)) > (double)yaml.Length * MaxTerminals)
            {
                warnings.Add("The aliases in the file repeat too much to be read.");
                return false;
            }
            root = stream.Documents.Count == 0 ? null : ToJson(stream.Documents[0].RootNode);
            return true;
        }
        catch (YamlException e)
        {
            warnings.Add($"Not valid YAML (line {e.Start.Line}): {e.Message}");
        }
        catch (Exception e) when (e is ArgumentException or InvalidCastException)
        {
            // Usually the same key written twice at one level
            warnings.Add("A key is written twice in the same place, or a key isn't plain text.");
        }
        return false;
    }

    /// <summary>
    /// Whatever shape the YAML is in, as the workspace Braneto keeps and writes back:
    /// field types fixed, every field range-checked and every list cut down,
    /// and relative folders resolved against the file's folder.
    /// A split left with one terminal stands in for itself, so the tree only
    /// ever holds splits.
    /// </summary>
    public static LayoutResult Normalize(
        JsonObject top, string? baseDirectory, List<string>? warnings = null)
    {
        warnings ??= [];
        Unknown(top, TopKeys, "the file", warnings);
        if (top[Keys.Version] is JsonValue version && version.TryGetValue(out double writtenIn) &&
            writtenIn > Version)
            warnings.Add($"Written for layout version {writtenIn}; this Braneto reads version {Version}, " +
                "so some of it may be ignored.");

        var reader = new Reader(baseDirectory, warnings);
        JsonObject? layout;
        if (top[Keys.Layout] is JsonObject topLayout)
        {
            layout = reader.Node(topLayout, 0);
        }
        else if (top[Keys.Terminals] is JsonArray terminals)
        {
            var panes = terminals.OfType<JsonObject>()
                .Select(t => reader.Node(new JsonObject { [Keys.Terminal] = t.DeepClone() }, 0))
                .OfType<JsonObject>()
                .ToList();
            layout = Row(panes);
        }
        else
        {
            layout = null;
        }
        if (layout is null)
        {
            warnings.Add($"No terminals: add a \"layout\" or a \"terminals\" list.");
            return new(null, warnings);
        }

        var node = new JsonObject { [Keys.Version] = Version, [Keys.Layout] = layout };
        if (Text(top, Keys.Name) is { } name)
            node[Keys.Name] = name.Length <= MaxName ? name : name[..MaxName];
        if (Text(top, Keys.Color) is { } colourText)
        {
            if (Colour().IsMatch(colourText))
                node[Keys.Color] = colourText.ToLowerInvariant();
            else
                warnings.Add($"\"{colourText}\" isn't a colour like #8b7bff; " +
                    "the workspace gets the next colour instead.");
        }
        if (Folder(top, baseDirectory, warnings) is { } cwd)
            node[Keys.Cwd] = cwd;
        if (Text(top, Keys.Notes) is { Length: > 0 } notes)
            node[Keys.Notes] = notes.Length <= MaxNote ? notes : notes[..MaxNote];
        if (top[Keys.Snippets] is JsonArray snippetList)
        {
            var snippets = Snippets(snippetList, warnings);
            if (snippets is { Count: > 0 })
                node[Keys.Snippets] = snippets;
        }
        return new(node, warnings);
    }

    /// <summary>The snippets of a list, checked the same way a workspace’s are.</summary>
    static JsonArray Snippets(JsonArray snippets, List<string> warnings)
    {
        var output = new JsonArray();
        foreach (var raw in snippets.OfType<JsonObject>().Take(MaxSnippets))
        {
            if (Text(raw, Keys.Command) is not { Length: > 0 } command)
            {
                warnings.Add("A snippet without a command is left out.");
                continue;
            }
            var snippet = new JsonObject { [Keys.Name] = Text(raw, Keys.Name) ?? command, [Keys.Command] = command };
            if (Text(raw, Keys.Description) is { } description)
                snippet[Keys.Description] = description;
            // YAML writes the switches however the reader likes; anything but true/false is left out
            if (bool.TryParse(raw[Keys.Enter]?.ToString(), out var enter))
                snippet[Keys.Enter] = enter;
            output.Add(snippet);
        }
        return output;
    }

    /// <summary>Left to right: the binary tree every split in the application uses.</summary>
    static JsonObject? Row(List<JsonObject> panes) => panes.Count switch
    {
        0 => null,
        1 => panes[0],
        _ => new JsonObject
        {
            [Keys.Split] = Splits.Row,
            [Keys.Ratio] = Math.Round(Whole / panes.Count, RatioDigits),
            [Keys.Panes] = new JsonArray(panes[0], Row(panes.Slice(1, panes.Count - 1))),
        },
    };

    /// <summary>A folder, with a relative one resolved against the file's folder.</summary>
    static string? Folder(JsonObject node, string? baseDirectory, List<string> warnings)
    {
        if (Text(node, Keys.Cwd) is not { } text)
            return null;
        try
        {
            var folder = Environment.ExpandEnvironmentVariables(text);
            return baseDirectory is null || Path.IsPathRooted(folder) || folder.StartsWith('~')
                ? folder
                : Path.GetFullPath(Path.Combine(baseDirectory, folder));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            warnings.Add($"\"{text}\" isn't a usable folder.");
            return null;
        }
    }

    /// <summary>Things the application wouldn't write itself: said about and dropped.</summary>
    static void Unknown(JsonObject node, string[] known, string where, List<string> warnings)
    {
        foreach (var (key, _) in node)
            if (!known.Contains(key))
                warnings.Add($"\"{key}\" in {where} isn't a layout setting; ignored.");
    }

    /// <summary>Trimmed text of a value, or null when absent or blank.</summary>
    static string? Text(JsonObject node, string key) =>
        node[key] is JsonValue { } value ? value.ToString().Trim() is { Length: > 0 } text ? text : null : null;

    /// <summary>How many nodes a YAML node becomes once its aliases are written out, counted once per shared node.</summary>
    static double ExpandedSize(YamlNode node, Dictionary<YamlNode, double> sizes)
    {
        if (sizes.TryGetValue(node, out var size))
            return size;
        sizes[node] = double.PositiveInfinity; // a node that holds itself never ends
        size = 1 + node switch
        {
            YamlMappingNode mapping => mapping.Children.Sum(kv =>
                ExpandedSize(kv.Key, sizes) + ExpandedSize(kv.Value, sizes)),
            YamlSequenceNode sequence => sequence.Children.Sum(child => ExpandedSize(child, sizes)),
            _ => 0,
        };
        return sizes[node] = size;
    }

    /// <summary>YAML as JSON; scalars that aren't plain numbers or plain nulls are kept as text.</summary>
    static JsonNode? ToJson(YamlNode node) => node switch
    {
        YamlMappingNode mapping => new JsonObject(mapping.Children.Select(kv =>
            KeyValuePair.Create(((YamlScalarNode)kv.Key).Value ?? "", ToJson(kv.Value)))),
        YamlSequenceNode sequence => new JsonArray(sequence.Children.Select(ToJson).ToArray()),
        YamlScalarNode { Style: ScalarStyle.Plain } scalar
            when double.TryParse(scalar.Value, CultureInfo.InvariantCulture, out var number) => (JsonNode)number,
        YamlScalarNode scalar when (scalar.Value is null || YamlNulls.Contains(scalar.Value))
            && scalar.Style == ScalarStyle.Plain => null,
        YamlScalarNode scalar => scalar.Value,
        _ => null,
    };

    /// <summary>
    /// Reads the layout while counting the terminals (capping them), so the size of a file
    /// can't reach memory the UI would have to lay out.
    /// </summary>
    sealed class Reader(string? baseDirectory, List<string> warnings)
    {
        int _count;

        public JsonObject? Node(JsonObject node, int depth)
        {
            if (depth > MaxDepth)
            {
                warnings.Add(
                    "Splits nested too deep; the inner ones are left out.");
                return null;
            }
            if (node[Keys.Terminal] is JsonObject terminal)
                return Terminal(terminal);
            if (Text(node, Keys.Split) is { } split)
                return Split(node, split, depth);
            return node[Keys.Tabs] is JsonArray tabs ? Tabs(node, tabs, depth) : Bad();

            JsonObject? Bad() { warnings.Add("A pane is neither a terminal, a split nor tabs; it's left out."); return null; }
        }

        JsonObject? Terminal(JsonObject terminal)
        {
            if (++_count > MaxTerminals)
            {
                if (_count == MaxTerminals + 1)
                    warnings.Add($"More than {MaxTerminals} terminals; the rest are left out.");
                return null;
            }
            Unknown(terminal, TerminalKeys, "a terminal", warnings);
            var node = new JsonObject();
            foreach (var key in TerminalTexts)
                if (Text(terminal, key) is { } text)
                    node[key] = text;
            if (Text(terminal, Keys.Note) is { Length: > 0 } note)
                node[Keys.Note] = note.Length <= MaxNote ? note : note[..MaxNote];
            if (Folder(terminal, baseDirectory, warnings) is { } cwd)
                node[Keys.Cwd] = cwd;
            if (terminal[Keys.Tags] is JsonArray tags)
                node[Keys.Tags] = new JsonArray(tags
                    .Select(t => t?.ToString().Trim())
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Distinct()
                    .Take(MaxTags)
                    .Select(t => (JsonNode?)t!)
                    .ToArray());
            if (terminal[Keys.Env] is JsonObject env && Variables(env) is { Count: > 0 } variables)
                node[Keys.Env] = variables;
            return new() { [Keys.Terminal] = node };
        }

        /// <summary>Environment variables by name; names that can't be one are left out.</summary>
        JsonObject Variables(JsonObject env)
        {
            var output = new JsonObject();
            foreach (var (key, value) in env)
            {
                if (!SettingChecks.IsVariableName(key))
                {
                    warnings.Add($"\"{key}\" isn't a variable name; left out.");
                    continue;
                }
                output[key] = value?.ToString() ?? "";
            }
            return output;
        }

        JsonObject? Split(JsonObject node, string split, int depth)
        {
            if (split is not (Splits.Row or Splits.Column))
            {
                warnings.Add($"split: \"{split}\" should be row (side by side) or " +
                    $"column (one above the other); using row.");
                split = Splits.Row;
            }
            if (node[Keys.Panes] is not JsonArray panes || panes.Count < 2)
            {
                warnings.Add("A split needs two panes; it's left out.");
                return null;
            }
            if (panes.Count > 2)
                warnings.Add("A split has two panes; the extra ones are left out.");
            var first = panes[0] is JsonObject one ? Node(one, depth + 1) : null;
            var second = panes[1] is JsonObject two ? Node(two, depth + 1) : null;
            // A split with one terminal left is that terminal, not a split around one
            if (first is null || second is null)
                return first ?? second;
            var ratio = node[Keys.Ratio] is JsonValue value && value.TryGetValue(out double r)
                ? Math.Clamp(r, MinRatio, MaxRatio) : EvenRatio;
            Unknown(node, SplitKeys, "a split", warnings);
            return new() { [Keys.Split] = split, [Keys.Ratio] = ratio, [Keys.Panes] = new JsonArray(first, second) };
        }

        /// <summary>
        /// Tabs from YAML: each one a terminal, the shown one chosen by the order (0 is the first).
        /// Anything that isn’t a terminal in there is set aside rather than rejecting the tab.
        /// </summary>
        JsonObject? Tabs(JsonObject node, JsonArray tabList, int depth)
        {
            var panes = new JsonArray();
            foreach (var item in tabList)
            {
                if (item is JsonObject tab && tab[Keys.Terminal] is JsonObject &&
                    Node(tab, depth + 1) is { } pane)
                {
                    panes.Add(pane);
                    continue;
                }
                if (item is not null)
                    warnings.Add("A tab holds one terminal; anything else in tabs is left out.");
            }
            Unknown(node, TabKeys, "a tab group", warnings);
            if (panes.Count < 2)
                // A single tab stands alone, like a split with one pane left
                return panes.Count == 1 ? panes[0]!.DeepClone().AsObject() : null;
            var active = node[Keys.Active] is JsonValue value && value.TryGetValue(out double a) &&
                a >= 0 && a < panes.Count ? (int)a : 0;
            return new() { [Keys.Tabs] = panes, [Keys.Active] = active };
        }
    }

    /// <summary>The keys of a layout file.</summary>
    internal static class Keys
    {
        public const string Version = "version";
        public const string Name = "name";
        public const string Color = "color";
        public const string Cwd = "cwd";
        public const string Notes = "notes";
        public const string Snippets = "snippets";
        public const string Layout = "layout";
        public const string Terminals = "terminals";
        public const string Terminal = "terminal";
        public const string Profile = "profile";
        public const string Command = "command";
        public const string Tags = "tags";
        public const string Env = "env";
        public const string Note = "note";
        public const string Split = "split";
        public const string Ratio = "ratio";
        public const string Panes = "panes";
        public const string Tabs = "tabs";
        public const string Active = "active";
        public const string Description = "description";
        public const string Enter = "enter";
    }

    static class Splits
    {
        public const string Row = "row", Column = "column";
    }

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex Colour();
}
