/*
 * Saves each local worktree's full state as a hidden Git commit and can later write files back
 * from one. Capture fills a temporary index file, never the real one, from HEAD plus every tracked
 * and untracked non-ignored path. It writes that index as a tree, commits it with JSON metadata as
 * the message, and stores it under a per-worktree ref namespace. Take and Restore both hold Gate.
 * Restore takes a "beforeRestore" snapshot before it overwrites anything, so a restore can itself
 * be undone.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>
/// Stored as the JSON body of each snapshot commit. SkippedPaths lists the paths left out for size,
/// and Skipped is their count.
/// </summary>
internal sealed record SnapshotMetadata(
    string Reason,
    string? Branch,
    int Skipped,
    IReadOnlyList<string>? SkippedPaths = null);

/// <summary>Hidden pre-change states for every local worktree. Internal refs survive discard.</summary>
internal static class GitSnapshots
{
    const string OtherFiles = "--others";
    const string ExcludeIgnored = "--exclude-standard";
    const string Prefix = "refs/braneto/snapshots/";
    const string IndexVariable = "GIT_INDEX_FILE";
    const int KeyLength = 16;
    internal const int MaxSnapshots = 100;
    internal const int RetentionDays = 30;
    /// <summary>
    /// 5 × 1024 × 1024 bytes. Larger files are left out of a snapshot rather than copied into the
    /// object store.
    /// </summary>
    internal const long MaxFileBytes = 5_242_880;
    /// <summary>
    /// Keeps one capture or restore running at a time in this process, so ref names and the
    /// newest-snapshot comparison stay consistent.
    /// </summary>
    static readonly Lock Gate = new();

    internal static void RequireLocal(GitRunner git)
    {
        if (git is not LocalGitRunner) throw new InvalidOperationException("Local history works on this computer's repositories.");
    }

    /// <summary>
    /// Gives each worktree its own ref folder: the first 16 hex characters of SHA-256 over its
    /// normalized full path. On Windows the path is upper-cased first, so "C:\Repo\" and "c:\repo"
    /// share a namespace.
    /// </summary>
    static string Namespace(string root)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var comparable = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(comparable)))[..KeyLength];
        return Prefix + hash + "/";
    }

    /// <summary>
    /// Returns the id of a fresh snapshot or, when nothing changed since the newest one, that
    /// newest id. It returns null for non-local runners instead of throwing.
    /// </summary>
    internal static string? Before(string root, string reason, GitRunner git)
    {
        if (git is not LocalGitRunner) return null;
        return Take(root, reason, git)?.Id ?? List(root, git)?.FirstOrDefault()?.Id;
    }

    public static Snapshot? Take(string root, string reason, GitRunner git)
    {
        RequireLocal(git);
        root = git.CheckRoot(root);
        if (!SnapshotReasons.All.Contains(reason)) throw new ArgumentException("Unknown snapshot reason.");
        using var _ = Gate.EnterScope();
        return Capture(root, reason, git);
    }

    static Snapshot? Capture(string root, string reason, GitRunner git)
    {
        var temporary = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var variables = new Dictionary<string, string> { [IndexVariable] = temporary };
        try
        {
            var head = Head(root, git);
            // Seeds the temporary index with HEAD, or empties it when there is no commit yet.
            // Paths skipped for size therefore keep their HEAD version in the snapshot, or stay
            // absent if untracked.
            Run("read-tree", head ?? "--empty");
            var captured = CaptureTree(root, head, git, variables);
            var tree = captured.Tree;
            var skipped = captured.Skipped;
            var previous = List(root, git) ?? [];
            // An identical tree to the newest snapshot produces no new snapshot and returns null.
            if (previous.Count > 0 && tree == GitView.Text(git, root, "rev-parse", previous[0].Id + "^{tree}").Trim()) return null;
            string? branch = GitView.Text(git, root, "branch", "--show-current").Trim();
            var metadata = new SnapshotMetadata(reason,
                branch.Length == 0 ? null : branch,
                skipped.Count, [.. skipped]);
            // commit-tree needs an author identity, so a fixed one is passed here and the
            // repository's config is not relied on.
            var arguments = new List<string> { "-c", "user.name=Braneto", "-c", "user.email=history@braneto.local", "commit-tree", tree };
            if (head is not null) arguments.AddRange(["-p", head]);
            var commit = Encoding.UTF8.GetString(git.WithInput(root, arguments,
                JsonSerializer.Serialize(metadata))!).Trim();
            var at = DateTimeOffset.UtcNow;
            var id = Namespace(root) + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            // Ids are millisecond timestamps. If "…/1700000000000" already exists, the candidate
            // moves to "…/1700000000001", and so on until it is free.
            while (previous.Any(s => s.Id == id))
            {
                at = at.AddMilliseconds(1);
                id = Namespace(root) + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            }
            git.Run(root, "update-ref", id, commit);
            // Pruning runs after the new ref exists, and the list it reads is the one from before
            // that.
            Expire(root, git, previous, at);
            return Read(root, id, git);
        }
        finally
        {
            // File.Delete ignores missing files, so this also cleans up after an early failure.
            File.Delete(temporary); File.Delete(temporary + ".lock");
        }

        string Run(params string[] args) => Encoding.UTF8.GetString(
            git.WithInput(root, args, null, variables)!).Trim();
    }

    static CapturedTree CaptureTree(string root, string? head, GitRunner git,
        IReadOnlyDictionary<string, string> variables)
    {
        // Reads the real index and disk, without the temporary index variables.
        var paths = GitView.Text(git, root, "ls-files", "--cached", OtherFiles,
            ExcludeIgnored, "-z").Split('\0', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // Paths that HEAD has but that are gone from the real index and disk are still passed to
        // add -A, so their removal is recorded.
        if (head is not null)
            paths.UnionWith(GitView.Text(git, root, "ls-tree", "-r", "--name-only", "-z", head)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries));
        // Missing files count as length 0, so a deleted file is never treated as too large.
        var skipped = paths.Where(p => new FileInfo(Path.Combine(root,
            git.CheckPath(root, p))).LengthOrZero() > MaxFileBytes).ToHashSet(StringComparer.Ordinal);
        var included = paths.Where(p => !skipped.Contains(p)).ToList();
        if (included.Count > 0) git.WithInput(root, ["add", "-A", "--pathspec-from-file=-",
            "--pathspec-file-nul"], string.Join('\0', included) + '\0', variables);
        return new(Encoding.UTF8.GetString(git.WithInput(root, ["write-tree"], null,
            variables)!).Trim(), [.. skipped]);
    }

    static void Expire(string root, GitRunner git, IReadOnlyList<Snapshot> previous,
        DateTimeOffset now)
    {
        // previous is newest-first and excludes the snapshot just made. Dropping index 99 and
        // beyond leaves at most 100 in total. Snapshots older than 30 days before the new one are
        // also removed.
        foreach (var snapshot in previous.Where((s, i) => i >= MaxSnapshots - 1
            || DateTimeOffset.Parse(s.At, CultureInfo.InvariantCulture) < now.AddDays(-RetentionDays)))
            git.Run(root, "update-ref", "-d", snapshot.Id);
    }

    internal static string? Head(string root, GitRunner git)
    {
        try
        {
            // Fails on an unborn branch, which is reported as null.
            return GitView.Text(git, root, "rev-parse", "--verify", "HEAD").Trim();
        }
        catch (GitFailedException) { return null; }
    }

    public static IReadOnlyList<Snapshot> List(string root, GitRunner git, bool removed = false)
    {
        RequireLocal(git);
        var own = Namespace(root);
        static string[] Ids(string root, GitRunner git, string prefix) =>
            GitView.Text(git, root, "for-each-ref", "--format=%(refname)", prefix)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With removed set, every namespace is scanned, but only this worktree's snapshots or
        // "beforeRemove" ones are kept. The ordinal sort of round-trip UTC timestamps puts the
        // newest first.
        return Ids(root, git, removed ? Prefix : own)
            .Select(id => Read(root, id, git))
            .Where(s => s.Id.StartsWith(own, StringComparison.Ordinal)
                || s.Reason == "beforeRemove")
            .OrderByDescending(s => s.At, StringComparer.Ordinal)
            .ToList();
    }

    static Snapshot Read(string root, string id, GitRunner git)
    {
        var metadata = JsonSerializer.Deserialize<SnapshotMetadata>(GitView.Text(git, root,
            "show", "-s", "--format=%B", id))
            ?? throw new IOException("Invalid snapshot metadata.");
        // The creation time comes from the ref name's last segment, not from the commit date.
        var milliseconds = long.Parse(id[(id.LastIndexOf('/') + 1)..], CultureInfo.InvariantCulture);
        // --root lets a snapshot without a parent list all its files as added.
        var files = GitOutput.CommitFiles(
                GitView.Text(git, root, "diff-tree", "--root", "-r", "-z", "--name-status",
                    "--no-commit-id", id), "")
            .Select(f => new GitFile(f.Path, f.OldPath, f.Status)).ToList();
        return new Snapshot(id, DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            .ToString("O", CultureInfo.InvariantCulture), metadata.Reason, metadata.Branch, files, metadata.Skipped);
    }

    public static SnapshotRestoreResult Restore(string root, string id,
        IReadOnlyList<string>? paths, GitRunner git)
    {
        RequireLocal(git);
        using var _ = Gate.EnterScope();
        var snapshot = List(root, git, removed: true).FirstOrDefault(s => s.Id == id)
            ?? throw new ArgumentException("That snapshot isn't in this worktree.");
        var target = GitView.Text(git, root, "rev-parse", snapshot.Id).Trim();
        var inSnapshot = GitView.Text(git, root, "ls-tree", "-r", "--name-only", "-z", snapshot.Id)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // known also holds paths the snapshot deleted relative to its parent, because those show
        // up only in the diff.
        var known = inSnapshot.Union(snapshot.Files.Select(f
            => f.Path)).ToHashSet(StringComparer.Ordinal);
        var metadata = JsonSerializer.Deserialize<SnapshotMetadata>(GitView.Text(git, root,
            "show", "-s", "--format=%B", snapshot.Id))!;
        var ignored = (metadata.SkippedPaths ?? []).ToHashSet(StringComparer.Ordinal);
        var current = GitView.Text(git, root, "ls-files", "--cached",
            OtherFiles, ExcludeIgnored, "-z").Split('\0', StringSplitOptions.RemoveEmptyEntries);
        // Without explicit paths, files now present but absent from the snapshot are selected too,
        // and so they are deleted below. Size-skipped paths are never touched.
        var selected = paths ?? known.Union(current).Where(p => !ignored.Contains(p)).ToList();
        foreach (var path in selected)
        {
            git.CheckPath(root, path);
            var preRestore = metadata.Reason == "beforeRestore";
            // Explicit paths must be in the snapshot and not skipped. A "beforeRestore" snapshot
            // also accepts paths it lacks, and those are deleted.
            if (paths is not null && (!known.Contains(path) && !preRestore || ignored.Contains(path)))
                throw new ArgumentException("That file isn't in the snapshot.");
            // Every path is validated before anything is written, so a bad path aborts the restore
            // with no changes.
            CheckFile(root, path);
        }

        // Take enters Gate again on the same thread, which Lock allows.
        var safety = Take(root, "beforeRestore", git);
        foreach (var path in selected)
        {
            var destination = Path.Combine(root, path);
            if (inSnapshot.Contains(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // --filters applies the worktree's checkout conversions to the blob before it is
                // written.
                AppPaths.WriteAtomically(destination, git.Run(root, "cat-file", "--filters",
                    target + ":" + path));
            }
            else File.Delete(destination);
        }
        var snapshots = List(root, git) ?? [];
        // When the safety snapshot is skipped because nothing changed, the newest snapshot serves
        // as the undo point.
        return new(safety?.Id ?? (snapshots.Count > 0 ? snapshots[0].Id : null));
    }

    /// <summary>
    /// Walks from the target up to root and rejects the write if any existing component is a
    /// reparse point.
    /// </summary>
    internal static void CheckFile(string root, string path)
    {
        var current = Path.GetFullPath(Path.Combine(root, path));
        while (!string.Equals(current, root, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current)
                .HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Local history cannot write through a symbolic link.");
            current = Path.GetDirectoryName(current)!;
        }
    }

    /// <summary>
    /// Reports 0 when the file doesn't exist.
    /// </summary>
    static long LengthOrZero(this FileInfo file) => file.Exists ? file.Length : 0;

    /// <summary>
    /// The tree id written from the temporary index and the paths left out of it.
    /// </summary>
    sealed record CapturedTree(string Tree, IReadOnlyList<string> Skipped);
}

/// <summary>
/// Names of the actions that can apply to a single changed line, with All listing all three.
/// </summary>
internal static class StageLineActions
{
    public const string Stage = "stage", Unstage = "unstage", Discard = "discard";
    public static readonly IReadOnlyList<string> All = [Stage, Unstage, Discard];
}

internal sealed record GitLinePreview(ChangeView View, long MaxBytes);
