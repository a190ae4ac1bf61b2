using Braneto.Desktop.Services;

namespace Braneto.Desktop;

internal sealed record ResolvedPath(string Path, int? Line, string Error, bool Folder = false)
{
    public static ResolvedPath NotAPath { get; } = new(null, null, "That isn't a file path.");
}

// Everything the preview window asks of the panel: the list it shows, the
// document it shows, and the filename clicks that resolve to it.
internal sealed class ChangePreview(ChangeStore store, LocalGit git)
{
    private const long MaxBaselineBytes = 2L * 1024 * 1024;

    // HEAD's version of a file, read through git.
    private readonly HeadCopies _head = new(git);

    public IReadOnlyList<ChangeItem> List(string paneId)
    {
        // A missing pane gives an empty list and no folder. Tuples are copied out so Item runs
        // after Read returns.
        var (files, cwd) = store.Read(paneId, p => p is null
            ? (new List<(FileChange f, Blob First, Blob After, LineDiff.Result Counts)>(), (string)null)
            : (p.Files.Values.Select(f => (f, f.First, f.After, f.Counts)).ToList(), p.Cwd));

        return [.. files.Select(f => Item(f.f, f.First, f.After, f.Counts, cwd)).OrderByDescending(i => i.At)];
    }

    public IReadOnlyList<ChangeHit> Search(string paneId, string query, AppSettings settings) =>
        ChangeSearch.Search(List(paneId), query, ChangeStore.MaxBytes(settings));

    private ChangeItem Item(FileChange file, Blob first, Blob after, LineDiff.Result counts, string cwd)
    {
        // With no copy from before the first edit, HEAD's version stands in,
        // read once under a size cap.
        var diff = counts;
        // ??= stores HEAD's copy on the file, so it is read once. A null result stays null and is
        // read again next time.
        var before = file.BeforeUnknown ? file.Baseline ??= _head.Read(file.Path, MaxBaselineBytes).Before : first;
        // Counts stay 0 when either side has no text. An absent side reads as "", so a created or
        // deleted file counts every line.
        if (diff is null &&
            Text(before) is { } b && Text(after) is { } a)
        {
            diff = LineDiff.Diff(b, a);

            // Cached only while the snapshot it was counted from is the latest.
            store.Locked(() => { if (ReferenceEquals(file.After, after)) file.Counts = diff; });
        }

        var (path, outside) = ChangePaths.Display(file.Path, cwd);
        return new(file.Path, path, outside, file.Tool, file.At, file.Edits,
            ChangeKinds.Of(before, after, file.Live), diff?.Added ?? 0, diff?.Removed ?? 0);
    }

    public ChangeView Get(string paneId, string path, string compare, AppSettings settings)
    {
        // A relative path won't normalize without a folder and is kept as given.
        path = ChangePaths.Normalize(path, null) ?? path;
        long max = ChangeStore.MaxBytes(settings);

        // In a copies source the agent wrote the disk, so the stored snapshots
        // are what's shown; everywhere else the file as it stands is. Git
        // source keeps the disk too when Claude edits in a repository: the
        // diff there has to be the one Git itself would print, and a recall
        // that drifted from it would be the less true of the two.
        var (file, cwd, copies, before, after) = store.Read(paneId, pane =>
        {
            if (pane is null || !pane.Files.TryGetValue(path, out var f))
                return (f: (FileChange)null, cwd: pane?.Cwd, copies: false, before: (Blob)null, after: (Blob)null);
            if (f.Live || settings.Changes.Source == "git")
                return (f, pane.Cwd, copies: false, before: (Blob)null, after: (Blob)null);

            // "last" compares against the copy before the latest edit. Otherwise an unknown first
            // copy leaves before null, so FromCopies falls back to HEAD.
            bool last = compare == "last";
            return (f, pane.Cwd, copies: true,
                before: last ? f.LastBefore : f.BeforeUnknown ? null : f.First,
                after: f.After);
        });

        var (display, _) = ChangePaths.Display(path, cwd);
        if (copies) return FromCopies(path, display, file, before, after, max);

        // Outside copies, the file on disk is compared with HEAD.
        var type = ChangePictures.TypeOf(path);
        var afterBlob = Blob.Read(path, max, isImage: type is not null);
        var (head, headNote) = _head.Read(path, max, type is not null);
        var view = ChangeViews.Build(path, display,
            head ?? afterBlob, afterBlob, file?.Edits ?? 0, "git",
            head is not null ? file?.Note : headNote);

        return type is not null ? ChangePictures.OfFile(view, type, head, afterBlob) : view;
    }

    // Stored copies first; without a copy from before, HEAD stands in, and
    // without HEAD the file as it is now.
    private ChangeView FromCopies(
        string path, string display, FileChange file,
        Blob storedBefore, Blob storedAfter, long max)
    {
        string note = file?.Note;
        var disk = Blob.Read(path, max, isImage: false);
        // A note already on the file takes precedence over this one.
        if (storedAfter is not null && !disk.SameAs(storedAfter) && note is null)
            note = "The file has changed since Claude's last edit.";

        storedAfter ??= disk;
        if (storedBefore is null)
        {
            var (before, headNote) = _head.Read(path, max, isImage: false);
            storedBefore = before;
            // ??= keeps any earlier note. Each fallback adds one only when nothing else has
            // spoken.
            note ??= before is not null
                ? headNote ?? "No copy from before Claude's first edit: comparing with the last commit."
                : "No copy from before this change, and not in a git repository: showing the file as it is now.";
            // With neither a copy nor HEAD, both sides match and no difference shows.
            storedBefore ??= storedAfter;
        }

        return ChangeViews.Build(path, display, storedBefore, storedAfter, file?.Edits ?? 0,
            file?.Source, note);
    }

    // A path clicked in the terminal: a tracked change first, then the path
    // itself, the pane's folder and the folders given.
    public ResolvedPath Resolve(string paneId, string text, bool remote, params string[] folders)
    {
        var (printed, line) = ChangePaths.Clean(text);
        if (printed.Length == 0) return ResolvedPath.NotAPath;

        string path = ChangePaths.AsSystem(printed);
        // An exact key wins; otherwise the first key ending in separator + path. "b.cs" matches
        // "x\b.cs" but not "xb.cs". Leading dots and separators go first: "./src/a.cs" is looked
        // up as "src/a.cs".
        var matched = store.Read(paneId, pane => pane is null ? (null, null, false) : (
            path: pane.Files.Keys.FirstOrDefault(p => p.Equals(path, ChangePaths.Comparison)) ??
                pane.Files.Keys.FirstOrDefault(p =>
                    p.EndsWith(ChangePaths.Separator + path.TrimStart('.', ChangePaths.Separator), ChangePaths.Comparison)),
            cwd: pane.Cwd, tracked: true));

        // A tracked change is returned even over SSH or WSL, before the remote check.
        if (matched.path is not null) return new(matched.path, line, null);

        // A relative path is tried against the pane's folder, then the
        // folders given.
        if (matched.tracked) folders = [matched.cwd, ..folders];

        // Over SSH or WSL the path is the other machine's file.
        if (remote || ChangePaths.IsElsewhere(printed))
            return new(null, null, ChangePaths.ElsewhereMessage);

        path = ChangePaths.ExpandHome(printed);
        // The leading null tries the path on its own. That succeeds only for an absolute path,
        // since Normalize gives null for a relative one with no folder.
        foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Prepend(null))
            if (ChangePaths.Normalize(path, folder) is { } clean)
            {
                if (File.Exists(clean)) return new(clean, line, null);
                // A folder carries no line.
                if (Directory.Exists(clean)) return new(clean, null, null, Folder: true);
            }

        return new(null, null, $"File not found: {path}");
    }

    // Absent becomes empty.
    internal static string Text(Blob blob) => blob is { Exists: false } ? "" : blob?.Text();
}
