namespace Braneto.Desktop;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>What the Git panel reads.</summary>
/// <remarks>Every method here runs a fixed command (<see cref="GitRunner"/>) and
/// parses its output (<see cref="GitOutput"/>).</remarks>
internal static partial class GitView
{
    internal const string FullDecorations = "--decorate=full";
    private const string Index = "",
        NoCommits = "does not have any commits";
    // git log:      How many commits one page asks for.
    private const int MaxLog = 500;
    internal static readonly string[] StatusCommand = [
        "status", "--porcelain=v2", "-z", "--branch", "--untracked-files=all"];
    private static readonly string[] CommitNames = [
        "diff-tree", "-r", "-z", "-M", "--name-status", "--no-commit-id"];
    private static readonly string[] CommitCounts = [
        "diff-tree", "-r", "-z", "-M", "--numstat", "--no-commit-id"];
    internal const int MostCommitFiles = 1000;
    private static readonly string[] BranchRefs = ["refs/heads", "refs/remotes"];
    private const string OneCommit = "-n1";
    private const long BytesPerKb = 1024;

    [GeneratedRegex("^[0-9a-f]{4,64}$")]
    private static partial Regex HashPattern();

    /// <summary>True when <paramref name="text"/> is a commit's name: the long
    /// or short name git itself uses, four to 64 hex digits.</summary>
    public static bool LooksLikeHash(string text) => HashPattern().IsMatch(text);

    /// <summary>Rejects anything that isn't a commit's name.</summary>
    public static string CheckHash(string hash) => hash is not null && HashPattern().IsMatch(hash)
        ? hash : throw new ArgumentException("That isn't a commit.");

    internal static string Text(GitRunner git, string root, params string[] args)
        => Encoding.UTF8.GetString(git.Run(root, args));

    /// <summary>The branch, the counts and every changed file's two letters
    /// (porcelain v2, <c>-z</c>), parsed by <see cref="GitOutput.Status"/>
    /// rather than by git's two-column display format.</summary>
    /// <exception cref="ArgumentException">Not in a repository.</exception>
    public static GitWorkingTree Status(string folder, GitRunner git)
    {
        string root = git.RootOf(folder)
            ?? throw new ArgumentException("Not in a git repository.");
        return GitOutput.Status(root, Text(git, root, StatusCommand));
    }

    /// <summary>One change: what a file was and what it is now, read straight
    /// from the repository (<see cref="GitDiffTarget.Side"/>). Large contents
    /// are cut off at <paramref name="maxBytes"/> rather than loaded whole.
    /// The target's original path is checked too, since a rename names both.</summary>
    /// <param name="maxBytes">The cut-off above which contents are not loaded
    /// whole.</param>
    /// <param name="remember">
    /// Whether to hand the view to <see cref="GitStageLines.Remember"/>.
    /// </param>
    public static ChangeView Diff(string root, GitDiffTarget target, long maxBytes,
        GitRunner git, bool remember = true)
    {
        string path = git.CheckPath(root, target.Path);
        string oldPath = target.OldPath is null ? path : git.CheckPath(root, target.OldPath);
        string? hash = target.Hash;
        string? typeOfPicture = ChangePictures.TypeOf(path);
        bool picture = typeOfPicture is not null;

        Blob before, after;
        switch (target.Side)
        {
            case "staged":
                before = Object(git, root, GitCommands.Object("HEAD", oldPath), maxBytes, picture);
                after = Object(git, root, GitCommands.Object(Index, path), maxBytes, picture);
                break;
            case "unstaged": // Tracked unstaged, or only-on-disk.
                before = Object(git, root, GitCommands.Object(Index, path), maxBytes, picture);
                if (!before.Exists)
                    before = Object(git, root, GitCommands.Object("HEAD", path), maxBytes, picture);
                after = git.ReadFile(root, path, maxBytes, picture);
                break;
            case "untracked":
                before = Blob.Missing;
                after = git.ReadFile(root, path, maxBytes, picture);
                break;
            case "commit":
                hash = CheckHash(hash!);
                string? parent = Parents(git, root, hash).FirstOrDefault();
                before = parent is null
                    ? Blob.Missing
                    : Object(git, root, GitCommands.Object(parent, oldPath), maxBytes, picture);
                after = Object(git, root, GitCommands.Object(hash, path), maxBytes, picture);
                break;
            default:
                throw new ArgumentException("Unknown kind of change.");
        }

        ChangeView view = View(path,
            target.OldPath is null ? path : oldPath + " → " + path, before, after);
        if (remember)
            GitStageLines.Remember(root, target, git, view, maxBytes);
        return picture ? ChangePictures.With(view, typeOfPicture!, before, after) : view;
    }

    // view:          The comparison with line runs attached.
    //
    // Errors are stated, not thrown: an unreadable or too-large file still
    // comes back with everything that can be shown.
    private static ChangeView View(string path, string display, Blob before, Blob after)
    {
        string status = !before.Exists ? "created" : !after.Exists ? "deleted" : "modified";
        if (!before.Exists && !after.Exists)
            return new ChangeView(path, display, "missing", null, null, [], 0, 0, false, 0, 0,
                0, "git", null, "The file isn't there.");

        string? ended = before.Binary || after.Binary
            ? "A binary file: there are no lines to compare."
            : before.TooLarge || after.TooLarge
                ? $"Too large to show ({Math.Max(before.Size, after.Size) / BytesPerKb:N0} KB)."
                : null;
        string? oldText = before.Text(), newText = after.Text();
        LineDiff.Result? result = oldText != null || newText != null
            ? LineDiff.Diff(oldText ?? "", newText ?? "") : null;
        return new ChangeView(path, display, status,
            before.Exists ? oldText : null, after.Exists ? newText : null,
            [.. result?.Runs.Select(r => new[] { r.Kind, r.Count })
                ?? [] ],
            result?.Added ?? 0, result?.Removed ?? 0, result?.EolOnly ?? false,
            before.Size, after.Size, 0, "git", ended, null);
    }

    // Object:        Reads one blob, checking its size first so a huge file is
    //                never loaded just to be thrown away.
    private static Blob Object(GitRunner git, string root, string name, long maxBytes,
        bool keepBytes = false)
    {
        long size;
        try
        {
            size = long.Parse(Text(git, root, "cat-file", "-s", name).Trim(),
                CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is IOException or FormatException)
        {
            return Blob.Missing; // Doesn't exist at that side: nothing to show.
        }

        return size > maxBytes
            ? new Blob(TooLarge: true, Bytes: null, Binary: false, Exists: true, Size: size)
            : Blob.From(git.Run(root, ["cat-file", "blob", name]), maxBytes,
                keepBytes);
    }

    /// <summary>The commit's parent hashes: none for a first commit, two or
    /// more for a merge. <c>--parents</c> prints the hash first, then the
    /// parents.</summary>
    private static string[] Parents(GitRunner git, string root, string hash)
        => Text(git, root, "rev-list", "--parents", "-n", "1", hash)
            .Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();

    /// <summary>Commits, newest first: every branch, remote and tag when
    /// <paramref name="all"/>, otherwise those reachable from
    /// <paramref name="reference"/> (or HEAD).</summary>
    /// <remarks><paramref name="reference"/>, when given, is a full ref name
    /// (<c>refs/heads/x</c>, <c>refs/remotes/x</c>, <c>refs/tags/x</c>) that the
    /// repository must have; an unknown one throws rather than being handed to
    /// git.</remarks>
    public static IReadOnlyList<GitCommit> Log(string root, int skip, int limit,
        string? reference, GitRunner git, bool all = false, string? path = null)
    {
        // --decorate=full puts refs/heads/, refs/remotes/ and friends on every
        // row, which is what the history view's branch tint keys into the same
        // colours the graph lane and the branch list already use. --date-order,
        // with --branches/--remotes/--tags, batches same-timestamp commits
        // so side lanes don't see inverted DAG levels and freeze the graph.
        List<string> args = ["log", GitOutput.LogFormat, FullDecorations, $"--skip={Math.Max(0, skip)}",
            $"-n{Math.Clamp(limit, 1, MaxLog)}"];
        if (all)
            args.AddRange(["--branches", "--remotes", "--tags", "--date-order"]);
        // A directory path stops at the directory under --follow (it only
        // follows single files), so it stays plain: that's how the directory
        // menu's "History" shows one directory's.
        if (path is not null)
        {
            path = git.CheckPath(root, path);
            if (IsHistoryFile(root, path, git))
                args.Add("--follow"); // So a file shows its past names, not git's plain stop.
        }
        if (reference is not null)
        {
            if (!RefNames(git, root).Contains(reference))
                throw new ArgumentException("That branch isn't in the repository.");
            args.Add("--end-of-options"); // The name is checked above; never read as an option.
            args.Add(reference);
        }
        if (path is not null)
            args.AddRange(["--", path]); // After the refs, since that's how git reads it.
        return ReadLog(git, root, args);
    }

    /// <summary>Whether <paramref name="path"/> is a file <b>or</b> one
    /// <c>git log</c> knows as one — so a deleted file's history opens too,
    /// not only a file that's still there.</summary>
    /// <remarks><c>--follow</c> only makes sense for those names; a directory
    /// is neither.</remarks>
    private static bool IsHistoryFile(string root, string path, GitRunner git)
    {
        if (git.ReadFile(root, path, 1, keepBytes: false).Exists)
            return true; // It's there: that alone proves git has it.
        try
        {
            return Text(git, root, "log", OneCommit, "--format=", "--name-only",
                "-z", "--", path)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(path, StringComparer.Ordinal);
        }
        catch (GitFailedException e) when (e.Message.Contains(NoCommits, StringComparison.OrdinalIgnoreCase))
        {
            return false; // No commits at all: the caller raises the real error.
        }
    }

    /// <summary>Reads a log's output, treating one with no commits at all as an
    /// empty list — <c>git log</c> exits non-zero when a branch has none yet,
    /// which isn't an error in how the view means it.</summary>
    internal static IReadOnlyList<GitCommit> ReadLog(GitRunner git, string root, IReadOnlyList<string> args)
    {
        try
        {
            return GitOutput.Log(Text(git, root, [.. args]));
        }
        catch (IOException e) when (e.Message.Contains(NoCommits, StringComparison.OrdinalIgnoreCase))
        {
            return []; // An empty history, not a failure.
        }
    }

    /// <summary>The commit <paramref name="hash"/> names, with its subject and
    /// decorations, or null when the log has no commit by that name.</summary>
    /// <remarks>The name is first resolved to a commit with <c>rev-parse</c>,
    /// then read as one <c>git log -n1</c> row. A name git can't resolve to a
    /// commit is null rather than an error.</remarks>
    internal static GitCommit? FindCommit(GitRunner git, string root, string hash)
    {
        try
        {
            string onlyTarget = Text(git, root, "rev-parse", "--verify", "-q",
                hash + "^{commit}").Trim();
            IReadOnlyList<GitCommit> one = GitOutput.Log(Text(git, root, "log",
                GitOutput.LogFormat, FullDecorations, OneCommit,
                CheckHash(onlyTarget)));
            return one.Count > 0 ? one[0] : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>What one commit changed and who wrote it, read without
    /// touching the checkout (<c>git show</c>).</summary>
    public static GitCommitDetail Commit(string root, string hash, GitRunner git)
    {
        hash = CheckHash(hash);
        GitCommitDetail detail = GitOutput.CommitHead(Text(git, root, "show", "-s",
            GitOutput.CommitFormat, "--end-of-options", hash));
        string[] compareWith = detail.Parents.Count > 0
            ? [detail.Parents[0], detail.Hash] // Parents[0]: mainline, not a merged-in branch.
            : ["--root", detail.Hash]; // The first commit: everything in it was "added".
        string names = Encoding.UTF8.GetString(git.Run(root,
            [.. CommitNames, .. compareWith]));
        var files = GitOutput.CommitFiles(names, "");
        if (files.Count > MostCommitFiles)
        {
            // A commit of thousands of files, e.g. an initial import of a build or
            // a dependency folder: only the first ones are listed, and the line
            // counts aren't read at all, so they're reported as unknown.
            return detail with
            {
                Files = new List<GitCommitFile>(files.Take(MostCommitFiles)),
                TotalFiles = files.Count,
                Counted = false,
            };
        }
        return detail with
        {
            Files = GitOutput.CommitFiles(names, Encoding.UTF8.GetString(git.Run(root,
                [.. CommitCounts, .. compareWith]))),
            TotalFiles = files.Count,
        };
    }

    /// <summary>Applies one kind of change. <paramref name="reference"/>, when given, is a
    /// full ref name (<c>refs/heads/x</c>, <c>refs/remotes/origin/x</c>); it's
    /// checked against the repository's refs and never handed to git
    /// looking like an option.
    /// Every path-taking action checks <paramref name="path"/> first.
    /// Returns the name of the snapshot taken of a <c>discard</c>/
    /// <c>discard-all</c>/<c>delete</c> before it ran, or null for the reversible
    /// ones (<c>stage</c>, <c>unstage</c>) that don't need one.</summary>
    public static string? Act(string root, string action, string? path,
        string? reference, bool hasCommits, GitRunner git)
    {
        switch (action)
        {
            case "switch":
                SwitchTo(root, reference, git);
                return null;
            case "new-branch":
                git.Run(root, "switch", "--create", NewBranchName(reference));
                return null;
            case "fetch":
                git.Run(root, "fetch", "--all");
                return null;
        }

        string file = git.CheckPath(root, path);
        if (action == "ignore")
        {
            git.AppendLine(root, ".gitignore", "/" + file);
            return null;
        }

        string[] args = action switch
        {
            "stage" => ["add", "--", file],
            "unstage" when !hasCommits => ["rm", "--cached", "-q", "--", file],
            "unstage" => ["restore", "--staged", "--", file],
            "discard" => ["restore", "--", file],
            "discard-all" => ["restore", "--staged", "--worktree", "--source=HEAD", "--", file],
            "delete" => ["clean", "-f", "-q", "--", file],
            _ => throw new ArgumentException("Unknown action.")
        };
        // "discard", "discard-all" and "delete" destroy work with no undo in git
        // itself, so each is snapshotted first (GitSnapshots). "stage"/"unstage"
        // are plainly reversible and "ignore" only adds a .gitignore line, so
        // neither needs one.
        bool destroysWork = action is "discard" or "discard-all" or "delete";
        string? snapshotName = destroysWork ? GitSnapshots.Before(root, "beforeDiscard", git) : null;
        git.Run(root, args);
        return snapshotName;
    }

    // Switches to an existing branch: its remote one gets its own local, tracking
    // branch, which is what `git switch` itself does.
    private static void SwitchTo(string root, string? reference, GitRunner git)
    {
        if (reference is null || !RefNames(git, root).Contains(reference)
            || !(reference.StartsWith("refs/heads/", StringComparison.Ordinal)
                || reference.StartsWith("refs/remotes/", StringComparison.Ordinal)))
            throw new ArgumentException("That branch isn't in the repository.");

        // A remote ref is switched to by its short name (refs/remotes/origin/x is origin/x).
        if (!reference.StartsWith("refs/heads/", StringComparison.Ordinal))
            git.Run(root, "switch", "--track", "--end-of-options", reference["refs/remotes/".Length..]);
        else
            git.Run(root, "switch", "--end-of-options", reference["refs/heads/".Length..]);
    }

    // A nonempty name that doesn't read as an option: a name that starts with
    // '-' would become one, flag and all, once handed to git.
    private static string NewBranchName(string? name)
    {
        var result = (name ?? "").Trim();
        return result.Length is > 0 and var _ && !result.StartsWith('-')
            ? result
            : throw new ArgumentException("That isn't a branch name.");
    }

    private static HashSet<string> RefNames(GitRunner git, string root)
        => Text(git, root, ["for-each-ref", "--format=%(refname)", .. BranchRefs, "refs/tags"])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Local and remote branches, the most recently committed
    /// first.</summary>
    public static IReadOnlyList<GitBranchInfo> Branches(string root, GitRunner git)
        => GitOutput.Branches(Text(git, root, [
            "for-each-ref", GitOutput.BranchFormat, "--sort=-committerdate",
            .. BranchRefs]));
}
