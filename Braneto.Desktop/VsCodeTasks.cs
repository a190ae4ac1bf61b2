using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop;

/// <summary>
/// The folder's tasks.json contract from the reader's seat: which file turns up, what its
/// variables resolve against, and the root a relative cwd runs inside. ForFolder is the views'
/// shape — one root, and the root's own name the way a workspace's folders list spells it.
/// </summary>
internal sealed record TaskSource(
    string File,
    string? Folder,
    IReadOnlyDictionary<string, string> Folders,
    string? DefaultCwd)
{
    public static TaskSource ForFolder(string root) => new(
        ".vscode/tasks.json", root, new Dictionary<string, string> { [Path.GetFileName(root)] = root }, null);
}

/// <summary>
/// Reads a folder's VS Code tasks — tasks.json — into runnable tasks: a task's shell line
/// with its variables resolved, its cwd, env, group and dependsOn, plus the inputs its lines prompt for.
/// A task of a type the reader doesn't run, or with neither a command nor a dependsOn, is skipped.
/// </summary>
internal static partial class VsCodeTasks
{
    public const string Folder = ".vscode";
    public const string FileName = "tasks.json";

    /// The reader's reach is a project's handful of steps — a tasks.json past this cap is being read for a structure it isn't.
    private const int MaxTasks = 200;

    private const string EnvPrefix = "env:";
    private const string InputPrefix = "input:";
    private const string FolderPrefix = "workspaceFolder:";

    private static string PlatformKey => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    private static readonly string[] CommandTypes = ["shell", "process"];
    private static readonly string[] InputTypes = ["promptString", "pickString"];

    /// tasks.json is JSONC — the one format here VS Code itself writes by hand, comments and all — so parse with its options rather than a strict reading.
    private static readonly JsonDocumentOptions Jsonc = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// A variable's the value between ${ and }.
    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex Variable();

    /// An arg carrying whitespace, a quote or a shell metacharacter needs quoting; one without any runs bare, as the npm idiom wants.
    [GeneratedRegex("[\\s\"'&|<>;()]")]
    private static partial Regex NeedsQuotes();

    /// Parses a folder's tasks.json. A file that won't parse says so in warnings and comes back with no tasks and no inputs.
    public static (IReadOnlyList<RepoTask> Tasks, IReadOnlyList<TaskInput> Inputs) Parse(string json, string root, List<string> warnings)
    {
        var top = ParseJson(json, FileName, warnings);
        return top is null ? ([], []) : Parse(top, TaskSource.ForFolder(root));
    }

    /// Parses one task file's JSON with comments and trailing commas allowed, or null with a warning naming the file.
    public static JsonObject? ParseJson(string json, string fileName, List<string> warnings)
    {
        try { return JsonNode.Parse(json, documentOptions: Jsonc) as JsonObject; }
        catch (JsonException e) { warnings.Add($"{fileName} isn't valid JSON: {e.Message}"); return null; }
    }

    /// Parses a task file already in hand — shared options with their platform override, then tasks and inputs.
    public static (IReadOnlyList<RepoTask> Tasks, IReadOnlyList<TaskInput> Inputs) Parse(JsonObject top, TaskSource source)
    {
        var shared = Overlay(Pick(top, Keys.Options), Pick(top[PlatformKey] as JsonObject, Keys.Options));
        var taskNodes = top[Keys.Tasks] as JsonArray ?? [];
        var tasks = taskNodes.OfType<JsonObject>().Take(MaxTasks).Select(t => Task(t, shared, source)).OfType<RepoTask>().ToList();
        var inputNodes = top[Keys.Inputs] as JsonArray ?? [];
        var inputs = inputNodes.OfType<JsonObject>().Select(i => Input(i, source.File)).OfType<TaskInput>().ToList();
        return (tasks, inputs);
    }

    private static RepoTask? Task(JsonObject task, JsonObject? sharedOptions, TaskSource source)
    {
        var platform = task[PlatformKey] as JsonObject;
        var type = Text(task, Keys.Type) ?? CommandTypes[0];
        var label = Text(task, Keys.Label) ?? Text(task, Keys.TaskName);
        if (label is null || !CommandTypes.Contains(type)) return null;
        var commandLine = CommandLine(platform?[Keys.Command] ?? task[Keys.Command], platform?[Keys.Args] ?? task[Keys.Args], source);
        var dependsOn = DependsOn(task[Keys.DependsOn]);
        // A task naming no command of its own still earns its place through its dependsOn — a build-and-watch composite's whole button.
        if (commandLine.Length == 0 && dependsOn.Count == 0) return null;
        var options = Overlay(Overlay(sharedOptions, Pick(task, Keys.Options)), Pick(platform, Keys.Options));
        var cwd = Cwd(options?[Keys.Cwd] is JsonValue c ? Fill(c.ToString(), source) : null, source);
        var env = (options?[Keys.Env] as JsonObject)?.ToDictionary(kv => kv.Key, kv => Fill(kv.Value?.ToString() ?? "", source));
        var (group, isDefault) = Group(task[Keys.Group]);
        return new(label, commandLine, cwd, env, group, isDefault, Flag(task[Keys.Hide]), dependsOn, source.File);
    }

    /// A cwd against the source's default: a blank one runs in the default, a relative one is combined with it, an absolute one or ${variable} path stands; with no default the cwd stands as given.
    private static string? Cwd(string? cwd, TaskSource source) => source.DefaultCwd is not { } root ? cwd :
        string.IsNullOrWhiteSpace(cwd) ? root : Path.IsPathRooted(cwd) || cwd.StartsWith("${", StringComparison.Ordinal) ? cwd : Path.Combine(root, cwd);

    /// A task's shell line: command then every arg as typed, its variables already filled, space-joined with the quoting an empty arg, or one carrying whitespace or a quote of its own, needs when it doesn't own one already.
    private static string CommandLine(JsonNode? command, JsonNode? args, TaskSource source)
    {
        var parts = new List<string>();
        var head = Value(command);
        if (head is { Length: > 0 }) parts.Add(Fill(head, source));
        foreach (var arg in (args as JsonArray ?? []).Select(Value).OfType<string>().Select(a => Fill(a, source)))
            parts.Add(arg.Length == 0 || NeedsQuotes().IsMatch(arg) && !IsQuoted(arg) ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg);
        return string.Join(' ', parts).Trim();
    }

    private static bool IsQuoted(string arg) => arg.Length > 1 && arg[0] == arg[^1] && arg[0] is '"' or '\'';

    /// A JSON value as text — `value` for the {value: ...} shapes command and args lean on, and a joined string when one's an array. Null when it isn't a value at all.
    private static string? Value(JsonNode? node) => node switch
    {
        JsonValue v => v.ToString(),
        JsonObject o => Value(o[Keys.Value]),
        JsonArray a => string.Join(' ', a.Select(Value).OfType<string>()),
        _ => null
    };

    /// A task's dependsOn — one task's name or several; object entries (by task or label) contribute their label. A dependsOrder Braneto doesn't model still reads in the order written.
    private static List<string> DependsOn(JsonNode? node) => node switch
    {
        JsonValue v => [v.ToString()],
        JsonArray a => a.Select(n => n is JsonObject o ? Text(o, Keys.Label) ?? Text(o, "task") : Value(n)).OfType<string>().ToList(),
        _ => []
    };

    /// A task's group — a string kind or a {kind, isDefault} object.
    private static (string? Kind, bool IsDefault) Group(JsonNode? node) => node switch
    {
        JsonValue v => (v.ToString(), false),
        JsonObject o => (Text(o, Keys.Kind), Flag(o[Keys.IsDefault])),
        _ => (null, false)
    };

    private static TaskInput? Input(JsonObject input, string file)
    {
        var id = Text(input, Keys.Id);
        if (id is null || !InputTypes.Contains(Text(input, Keys.Type))) return null;
        var options = input[Keys.Options] is JsonArray o ? o.Select(n => n is JsonObject w ? Value(w[Keys.Value]) : Value(n)).OfType<string>().ToList() : null;
        return new(id, Text(input, Keys.Description), Text(input, Keys.Default), options, Flag(input[Keys.Password]), file);
    }

    /// Fills ${workspaceFolder} and the other built-in variables and ${env:NAME}; ${input:name} is left as {{name}} for the prompt to fill before the line is typed, a name with no meaning left as it stood.
    public static string Fill(string text, TaskSource source) => Variable().Replace(text, m =>
    {
        var name = m.Groups[1].Value;
        if (name.StartsWith(EnvPrefix, StringComparison.Ordinal)) return Environment.GetEnvironmentVariable(name[EnvPrefix.Length..]) ?? "";
        if (name.StartsWith(InputPrefix, StringComparison.Ordinal)) return "{{" + name[InputPrefix.Length..] + "}}";
        // workspaceFolder:name resolves by the source's folders list; a name with no root behind it is left as it stood.
        if (name.StartsWith(FolderPrefix, StringComparison.Ordinal)) return source.Folders.GetValueOrDefault(name[FolderPrefix.Length..]) ?? m.Value;
        return name switch
        {
            "workspaceFolder" or "workspaceRoot" or "cwd" => source.Folder ?? m.Value,
            "workspaceFolderBasename" => source.Folder is { } folder ? Path.GetFileName(folder) : m.Value,
            "userHome" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "pathSeparator" or "/" => Path.DirectorySeparatorChar.ToString(),
            _ => m.Value
        };
    });

    /// under with over laid on top, key by key: env objects merge their own keys, any other key over wins whole.
    private static JsonObject? Overlay(JsonObject? under, JsonObject? over)
    {
        if (under is null || over is null) return (JsonObject?)(under ?? over)?.DeepClone();
        var merged = (JsonObject)under.DeepClone();
        foreach (var (key, value) in over)
            merged[key] = key == Keys.Env && merged[key] is JsonObject env && value is JsonObject envOver ? Overlay(env, envOver) : value?.DeepClone();
        return merged;
    }

    private static JsonObject? Pick(JsonObject? node, string key) => node?[key] as JsonObject;

    /// A field's text, nulled when missing, not text, or blank — the parser's one answer for "no such value".
    private static string? Text(JsonObject node, string key) => node[key] is JsonValue v && v.ToString().Trim() is { Length: > 0 } text ? text : null;

    /// A flag read honestly — a missing field, a non-bool node, and the string forms people paste (true, "true") all the same: false unless it says true.
    private static bool Flag(JsonNode? node) => node is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : bool.TryParse(v.ToString(), out b) && b);

    /// tasks.json keys the reader names. Its vocabulary, not ours.
    private static class Keys
    {
        public const string Tasks = "tasks", Inputs = "inputs", Label = "label", TaskName = "taskName", Type = "type";
        public const string Command = "command", Args = "args", Value = "value", Options = "options", Cwd = "cwd", Env = "env";
        public const string Group = "group", Kind = "kind", IsDefault = "isDefault", DependsOn = "dependsOn", Hide = "hide";
        public const string Id = "id", Description = "description", Default = "default", Password = "password";
    }
}
