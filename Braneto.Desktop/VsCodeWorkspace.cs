using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>"*.code-workspace" in the project root — the folder list and task definitions together.</summary>
internal static class VsCodeWorkspace {
    internal const string Extension = ".code-workspace";

    /// <summary>At most this many workspace files are read from one folder.</summary>
    internal const int MaxFiles = 8;

    private static class Keys {
        public const string Tasks = "tasks", Folders = "folders", FolderPath = "path", FolderUri = "uri", Name = "name";
    }

    /// <summary>
    /// A file named just ".code-workspace" is not counted.
    /// </summary>
    internal static bool IsWorkspaceFile(string name) => name.Length > Extension.Length && name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    internal static IReadOnlyList<string> FilesIn(string root, List<string> warnings) {
        List<string> all;
        // Ordinal order decides which files survive the MaxFiles cap.
        try { all = Directory.EnumerateFiles(root).Where(f => IsWorkspaceFile(Path.GetFileName(f))).Order(StringComparer.Ordinal).ToList(); }
        catch (Exception exception) when (Storage.IsFileError(exception)) { warnings.Add(exception.Message); return []; }

        if (all.Count > MaxFiles) warnings.Add($"Only the first {MaxFiles} of the {all.Count} {Extension} files are read.");
        return all.Take(MaxFiles).ToList();
    }

    /// <summary>Reads one .code-workspace file: its folders and its "tasks" object.</summary>
    internal static (IReadOnlyList<RepoTask> Tasks, IReadOnlyList<TaskInput> Inputs) Parse(string json, string path, List<string> warnings) {
        var name = Path.GetFileName(path);
        if (VsCodeTasks.ParseJson(json, name, warnings) is not { } top || top[Keys.Tasks] is not JsonObject part) return ([], []);

        var folders = Folders(top, Path.GetDirectoryName(path));
        var first = folders.Count > 0 ? folders[0].Path : null;
        // If two folders share a name, the first path is kept, and ToDictionary never sees a
        // duplicate key.
        var names = folders.GroupBy(f => f.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Path, StringComparer.Ordinal);
        return VsCodeTasks.Parse(part, new TaskSource(name, first, names, first));
    }

    /// <summary>The workspace's folders and their names, defaulted to the last part of the path when the folder has none.</summary>
    private static List<(string Name, string Path)> Folders(JsonObject? top, string? dir) {
        var folders = new List<(string Name, string Path)>();
        foreach (var folder in top?[Keys.Folders] as JsonArray ?? []) {
            // The first entry for a path wins, and entries with no usable path are dropped.
            if (folder is not JsonObject part || PathOf(part, dir) is not { } path || folders.Any(f => ChangePaths.Comparer.Equals(f.Path, path))) continue;
            var name = part[Keys.Name] is JsonValue n && n.ToString() is { Length: > 0 } s ? s : Path.GetFileName(path)!;
            // A root such as "C:\" has an empty file name, so the path itself is used.
            folders.Add((name.Length > 0 ? name : path, path));
        }
        return folders;
    }

    /// <summary>"path" of the folder entry, resolved against the workspace file; a "uri" counts only as a "file:" URI.</summary>
    private static string? PathOf(JsonObject part, string? dir) {
        try {
            // "path" wins over "uri". A null dir makes Path.Combine throw ArgumentNullException,
            // an ArgumentException, so the entry is skipped.
            string? path = part[Keys.FolderPath] is JsonValue p ? Path.GetFullPath(Path.Combine(dir!, p.ToString())) : part[Keys.FolderUri] is JsonValue uri ? FileUriPath(uri.ToString()) : null;
            // Trimming the trailing separator lets "a/" and "a" match in the duplicate check.
            return path is null ? null : Path.TrimEndingDirectorySeparator(path);
        } catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>The local file path of a "file:" URI as System.Uri spells it, "/C:/…" included; anything else is not such a path.</summary>
    private static string? FileUriPath(string text) {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.IsFile) return null;
        var local = uri.LocalPath;
        // On Windows, System.Uri can give "/C:/src" for a file URI. The leading slash is dropped
        // so the result is "C:\src".
        if (OperatingSystem.IsWindows() && local.Length > 2 && local[0] is '/' or '\\' && char.IsAsciiLetter(local[1]) && local[2] == ':') return Path.GetFullPath(local[1..]);
        return local;
    }
}
