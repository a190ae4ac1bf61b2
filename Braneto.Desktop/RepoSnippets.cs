using System.Text;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using YamlDotNet.Serialization;

namespace Braneto.Desktop;

/// <summary>Reads a repository's shareable snippets and tasks. Snippets come from Braneto's own
/// <c>snippets.yml</c> in the <c>.braneto</c> folder and from the repo's <c>.braneto.yml</c>. Tasks come
/// from VS Code's <c>tasks.json</c> under <c>.vscode</c> and from the workspace files in the repository.
/// Only the Braneto file is ever written.</summary>
internal static class RepoSnippets
{
    public const string Folder = ".braneto";
    public const string FileName = "snippets.yml";
    const int MaxBytes = 512 * 1024;
    const int MaxDepth = 64;
    const string GitName = ".git";
    const string GitDirPrefix = "gitdir:";
    const string CommonDirFile = "commondir";
    const string ExcludeLine = "/.braneto/";
    const string Header = "# Snippets for this repository, shown by Braneto's snippets button. {{name}} asks for a value when it runs.\n";

    public static string SnippetsPath(string root) => Path.Combine(root, Folder, FileName);
    public static string TasksPath(string root) => Path.Combine(root, ".vscode", "tasks.json");

    /// <summary>The repository a folder is in: the nearest ancestor that has a .git entry, since a file
    /// in a submodule or a worktree has one of its own. Null when the folder is not in one.</summary>
    public static string? RootOf(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        DirectoryInfo? dir = new(Path.GetFullPath(folder));
        for (int depth = 0; dir is not null && depth < MaxDepth; depth++, dir = dir.Parent)
        {
            string marker = Path.Combine(dir.FullName, GitName);
            if (Directory.Exists(marker) || File.Exists(marker)) return dir.FullName;
        }
        return null;
    }

    public static RepoSnippetsFound Read(string requestId, string? folder)
    {
        string? root = RootOf(folder);
        if (root is null) return new RepoSnippetsFound(requestId, null, [], [], [], [], false, []);

        var warnings = new List<string>();
        IReadOnlyList<RepoSnippet> snippets = Text(SnippetsPath(root), warnings) is { } text ? WorkspaceLayout.SnippetsOf(text, warnings) : Array.Empty<RepoSnippet>();

        IReadOnlyList<RepoSnippet> workspace = Text(Path.Combine(root, ".braneto.yml"), warnings) is { } yml
            ? WorkspaceLayout.SnippetsOf(yml, warnings) : Array.Empty<RepoSnippet>();
        (IReadOnlyList<RepoTask> tasks, IReadOnlyList<TaskInput> inputs) = Text(TasksPath(root), warnings) is { } tasksJson
            ? VsCodeTasks.Parse(tasksJson, root, warnings) : (Array.Empty<RepoTask>(), Array.Empty<TaskInput>());
        (List<RepoTask> folderTasks, List<TaskInput> folderInputs) = WorkspaceTasks(root, warnings);

        return new RepoSnippetsFound(requestId, root, snippets, workspace,
            [.. tasks, .. folderTasks], [.. inputs, .. folderInputs],
            IsOnlyMe(root), warnings);
    }

    /// <summary>The tasks kept in the workspace files in the repository, with their inputs.</summary>
    static (List<RepoTask> tasks, List<TaskInput> inputs) WorkspaceTasks(string root, List<string> warnings)
    {
        List<RepoTask> tasks = [];
        List<TaskInput> inputs = [];
        foreach (string file in VsCodeWorkspace.FilesIn(root, warnings))
        {
            if (Text(file, warnings) is not { } text) continue;
            (IReadOnlyList<RepoTask> fileTasks, IReadOnlyList<TaskInput> fileInputs) =
                VsCodeWorkspace.Parse(text, file, warnings);
            tasks.AddRange(fileTasks);
            inputs.AddRange(fileInputs);
        }
        return (tasks, inputs);
    }

    public static void Write(string root, IReadOnlyList<RepoSnippet> snippets, bool onlyMe)
    {
        string? rootOfRoot = RootOf(root);
        if (rootOfRoot is null || !ChangePaths.Comparer.Equals(rootOfRoot,
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))))
            throw new IOException("That folder isn't a git repository.");

        string path = SnippetsPath(root);
        string folder = Path.GetDirectoryName(path)!;
        if (snippets.Count == 0)
        {
            File.Delete(path);
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        else
        {
            AppPaths.WriteAtomically(path, ToYaml(snippets));
            Hide(folder);
        }

        SetOnlyMe(root, onlyMe);
    }

    public static string ToYaml(IReadOnlyList<RepoSnippet> snippets)
    {
        // Built in the YAML's own shape rather than serialising the messages, so the file reads as the
        // same keys the editor would accept. Only the keys used are written.
        var data = snippets.Select(s =>
        {
            var entry = new Dictionary<string, object?> { ["name"] = s.Name, ["command"] = s.Command };
            if (!string.IsNullOrWhiteSpace(s.Description)) entry["description"] = s.Description;
            if (s.Enter == false) entry["enter"] = false;
            return entry;
        }).ToList();
        string yaml = new SerializerBuilder().Build().Serialize(new Dictionary<string, object?> { ["snippets"] = data });
        return Header + yaml;
    }

    // Only me: the snippets folder is kept off the repository's shared history by a line in
    // its .git/info/exclude, which is local and never committed.

    public static bool IsOnlyMe(string root)
    {
        string? exclude = ExcludeFile(root);
        return exclude is not null && File.Exists(exclude)
            && ReadLines(exclude).Any(l => l.Trim() == ExcludeLine);
    }

    static void SetOnlyMe(string root, bool onlyMe)
    {
        if (IsOnlyMe(root) == onlyMe) return;
        if (ExcludeFile(root) is not { } exclude) return;

        string existing = File.Exists(exclude) ? File.ReadAllText(exclude).TrimEnd('\r', '\n') : "";
        var lines = existing.Length == 0 ? new List<string>() : existing.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        if (onlyMe) lines.Add(ExcludeLine);
        else lines.RemoveAll(l => l.Trim() == ExcludeLine);
        AppPaths.WriteAtomically(exclude, string.Join('\n', lines) + "\n");
    }

    /// <summary>Where the repository keeps its exclude file: .git/info/exclude, or in a worktree the one
    /// under the common dir a worktree's git directory redirects to.</summary>
    static string? ExcludeFile(string root)
    {
        string marker = Path.Combine(root, GitName);
        string? gitDir = Directory.Exists(marker) ? marker
            : File.Exists(marker) ? WorktreeGitDir(root, marker) : null;
        return gitDir is null ? null : Path.Combine(gitDir, "info", "exclude");
    }

    /// <summary>A worktree's .git file points at its git directory, which may hold a <c>commondir</c>
    /// naming the main .git directory. The exclude file is read by git from the common directory, so
    /// that is the one to write.</summary>
    static string? WorktreeGitDir(string root, string gitFile)
    {
        string? pointer = ReadLines(gitFile).FirstOrDefault(l => l.StartsWith(GitDirPrefix, StringComparison.Ordinal));
        if (pointer is null) return null;

        string gitDir = Path.GetFullPath(Path.Combine(root, pointer[GitDirPrefix.Length..].Trim()));
        string common = Path.Combine(gitDir, CommonDirFile);
        return File.Exists(common)
            ? Path.GetFullPath(Path.Combine(gitDir, File.ReadAllText(common).Trim()))
            : gitDir;
    }

    static IEnumerable<string> ReadLines(string file) => File.ReadAllText(file).Split('\n').Select(l => l.TrimEnd('\r'));

    static void Hide(string folder)
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new DirectoryInfo(folder);
            info.Attributes |= FileAttributes.Hidden;
        }
    }

    static string? Text(string path, List<string> warnings)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (info.Length > MaxBytes)
            {
                warnings.Add($"{info.Name} is too big to read.");
                return null;
            }
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex) when (Storage.IsFileError(ex))
        {
            warnings.Add(ex.Message);
            return null;
        }
    }
}
