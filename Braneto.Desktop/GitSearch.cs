using System.Text.RegularExpressions;

namespace Braneto.Desktop;

/// <summary>One batch of code-search: the hits, how far the sweep got, and
/// whether a next batch exists.</summary>
internal sealed record GitCodeResult(
    IReadOnlyList<GitCommitHit> Commits, int Searched, bool More);

/// <summary>What the everything-search matched per row.</summary>
internal static class GitSearchMatches
{
    public const string Hash = "hash";
    public const string Message = "message";
    public const string Author = "author";
    public const string Code = "code";
    public static readonly IReadOnlyList<string> All =
    [
        Hash, Message, Author, Code,
    ];
}

/// <summary>Everything-search across a repository, pure git queries.</summary>
internal static partial class GitSearch
{
    /// <summary>Commits swept per <see cref="SearchCode"/> batch. The page pulls
    /// the next batch from its scroll, and the first batch only pays for the
    /// rows on screen, so the wait stays flat however deep the scan goes.</summary>
    public const int CodeBatch = 500;
    const int MaxGrepPaths = 300;
    const int MaxGrepChars = 20_000;
    const int MaxFileHits = 200;
    const int LinesPerFile = 5;
    const int MaxCommits = 30;
    const int MaxRefs = 50;
    const int LinesPerCommit = 3;
    const int MaxLineChars = 300;
    const int ShortHash = 7;
    const int NoMatch = 1;
    const int GrepFields = 3;
    static readonly string CodeFormat = "--format=\u001E"
        + GitOutput.LogFieldsFormat + "\u001F";
    const string UntrackedStatus = "U";
    const string DeletedStatus = "D";
    const string LiteralPath = ":(literal)";
    const string IgnoreCase = "--regexp-ignore-case";
    const string FixedStrings = "--fixed-strings";
    const string NoFile = "/dev/null";
    const string DiffHead = "diff ";
    const string HunkHead = "@@";
    const string OldFile = "--- ";
    const string NewFile = "+++ ";
    static readonly string TagFormat = "--format="
        + "%(refname)\u001F"
        + "%(refname:short)\u001F"
        + "%(objectname)\u001F"
        + "%(*objectname)\u001F"
        + "%(creatordate:iso-strict)\u001F"
        + "%(subject)";

    /// <summary>The fields of one <see cref="TagFormat"/> row.</summary>
    enum TagField
    {
        Ref = 0,
        Name = 1,
        Object = 2,
        Peeled = 3,
        Date = 4,
        Subject = 5,
    }

    /// <summary>The characters <c>-G</c> would read as regex syntax.</summary>
    [GeneratedRegex(@"[.\[\]\\*^$(){}+?|]")]
    private static partial Regex RegexSpecial();

    /// <summary>The single-line needle both the grep and the pickaxe search.</summary>
    static string? Needle(string? query) => query?.Split('\n')[0].Trim() is { Length: > 0 } text
        ? text : null;

    /// <summary>Everything-search run after a quiet pause while typing: the
    /// working tree, the commit history, and the branch list at once.</summary>
    public static GitSearchResult Search(string root, string? query, GitRunner git)
    {
        var text = Needle(query);
        if (text is null)
        {
            return new([], [], [], []);
        }
        var branches = GitView.Branches(root, git)
            .Where(b => b.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(MaxRefs).ToList();
        return new(Files(root, text, git), Commits(root, text, git), branches,
            Tags(root, text, git));
    }

    /// <summary>Tags whose name matches: tag objects carry their annotation's
    /// date and subject, lightweight tags fall back to their commit's.</summary>
    static List<GitTagInfo> Tags(string root, string text, GitRunner git)
    {
        const char sep = '\u001F';
        const int name = (int)TagField.Name, peeled = (int)TagField.Peeled, date = (int)TagField.Date,
            subject = (int)TagField.Subject;
        const int fields = subject + 1;
        var refs = GitView.Text(git, root, ["for-each-ref", TagFormat, "--sort=-creatordate", "refs/tags"])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return refs.Select(l => l.TrimEnd('\r').Split(sep)).
            Where(f => f.Length >= fields && f[name].Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(MaxRefs).Select(f =>
            {
                var target = f[peeled].Length > 0 ? f[peeled] : f[(int)TagField.Object];
                return new GitTagInfo(f[(int)TagField.Ref], f[name], target, target[..Math.Min(ShortHash, target.Length)],
                    f[date], f[subject]);
            }).ToList();
    }

    /// <summary>The repository files whose name or lines match the text, one
    /// page of paths, then up to a handful of matching lines under each.</summary>
    static List<GitFileHit> Files(string root, string text, GitRunner git)
    {
        const string unstaged = "unstaged";
        var status = GitOutput.Status(root, GitView.Text(git, root, GitView.StatusCommand));
        var files = new Dictionary<string, GitFileHit>(StringComparer.Ordinal);
        void Take(IReadOnlyList<GitFile> list, string side, bool conflict, string? status = null)
        {
            foreach (var f in list)
            {
                files.TryAdd(f.Path, new(f.Path, side, status ?? f.Status, conflict, 0, null));
            }
        }
        Take(status.Conflicted, unstaged, true);
        Take(status.Unstaged, unstaged, false);
        Take(status.Untracked, "untracked", false, UntrackedStatus);
        Take(status.Staged, "staged", false);
        var hits = files.Values.Where(f => f.Path.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        hits.AddRange(Grep(root, text, files, git));
        return hits.Take(MaxFileHits).ToList();
    }

    /// <summary>The matching lines under every candidate file, read once; only
    /// up to a batch of paths is scanned.
    /// Status 1 is grep's "no line matched", not a failure.</summary>
    static List<GitFileHit> Grep(string root, string text, Dictionary<string, GitFileHit> files, GitRunner git)
    {
        var args = new List<string> {
            "grep", "--line-number", "-I", "--ignore-case", FixedStrings, "-z", "--untracked",
            "-e", text, "--"
        };
        var start = args.Count;
        var used = 0;
        foreach (var file in files.Values.Where(f => f.Status != DeletedStatus).Take(MaxGrepPaths))
        {
            used += file.Path.Length + LiteralPath.Length;
            if (used > MaxGrepChars)
            {
                break;
            }
            args.Add(LiteralPath + file.Path);
        }
        if (args.Count == start)
        {
            return [];
        }
        string raw;
        try
        {
            raw = GitView.Text(git, root, [.. args]);
        }
        catch (GitFailedException e) when (e.ExitCode == NoMatch)
        {
            return [];
        }
        return raw.Split('\n').Select(l => l.Split('\0', GrepFields))
            .Where(p => p.Length == GrepFields && files.ContainsKey(p[0]))
            .GroupBy(p => p[0]).SelectMany(g => g.Take(LinesPerFile)).Select(
                p => files[p[0]] with { Line = int.TryParse(p[1], out var n) ? n : 0, Text = Clip(p[2]) })
            .ToList();
    }

    /// <summary>The clipped, trimmed text of one matching line.</summary>
    static string Clip(string line)
    {
        var clean = line.Trim();
        return clean.Length > MaxLineChars ? clean[..MaxLineChars] : clean;
    }

    /// <summary>The commits whose hash, message or author match the text.</summary>
    static List<GitCommitHit> Commits(string root, string text, GitRunner git)
    {
        const string grep = "--grep=", author = "--author=";
        var hits = new List<GitCommitHit>();
        var lowered = text.ToLowerInvariant();
        if (GitView.LooksLikeHash(lowered) && GitView.FindCommit(git, root, lowered) is { } found)
        {
            hits.Add(new(found, "hash", Array.Empty<GitCodeLine>()));
        }
        var filters = new[] { (grep, GitSearchMatches.Message), (author, GitSearchMatches.Author) };
        foreach (var (filter, match) in filters)
        {
            var commits = GitView.ReadLog(git, root,
                [
                    "log", GitOutput.LogFormat, "--decorate=full", $"-n{MaxCommits}",
                    IgnoreCase, FixedStrings, filter + text,
                ]).Where(c => !hits.Exists(h => h.Commit.Hash == c.Hash)).ToList();
            hits.AddRange(commits.Select(c => new GitCommitHit(c, match, Array.Empty<GitCodeLine>())));
        }
        return hits;
    }

    /// <summary>One batch of code-search over history, newest first: the commits
    /// whose own change adds or removes <paramref name="query"/>, paired with
    /// the lines that change touched. <c>-G</c> matches the pattern as a
    /// regex, so the needle is escaped. The sweep reads <see cref="CodeBatch"/>
    /// commits ahead of the one past the shown ones: the look-ahead is what
    /// tells <see cref="GitCodeResult.More"/> whether a next batch exists.</summary>
    public static GitCodeResult SearchCode(string root, string? query, int batch, GitRunner git)
    {
        batch = Math.Max(0, batch);
        var skip = batch * CodeBatch;
        if (Needle(query) is not { } text)
        {
            return new([], skip, false);
        }
        var pageCommits = GitView.ReadLog(git, root,
            ["log", GitOutput.LogFormat, $"--skip={skip}", $"-n{CodeBatch + 1}"]);
        if (pageCommits.Count == 0)
        {
            return new([], skip, false);
        }
        var more = pageCommits.Count > CodeBatch;
        var args = new List<string> {
            "log", CodeFormat, "--decorate=full", $"-n{CodeBatch}", IgnoreCase,
            "-G" + RegexSpecial().Replace(text, "\\$0"),
            "-p", "--unified=0", "--no-prefix", "--no-ext-diff", GitView.CheckHash(pageCommits[0].Hash),
        };
        if (more)
        {
            args.Add("^" + GitView.CheckHash(pageCommits[CodeBatch].Hash));
        }
        return new(ReadCode(GitView.Text(git, root, [.. args]), text),
            skip + Math.Min(pageCommits.Count, CodeBatch), more);
    }

    /// <summary>Every record with a commit and a patch: its added or removed
    /// lines holding the needle, grouped under the file they touched.</summary>
    static List<GitCommitHit> ReadCode(string raw, string text)
    {
        const int fields = 8;
        return raw.Split('\u001E').Select(r => r.Split('\u001F', fields))
            .Where(f => f.Length == fields)
            .Select(f => new GitCommitHit(GitOutput.Commit(f), GitSearchMatches.Code, CodeLines(f[fields - 1], text)))
            .ToList();
    }

    /// <summary>The added or removed lines of one commit's patch holding the
    /// text, tagged with the file they changed, at most a few per commit.</summary>
    static List<GitCodeLine> CodeLines(string patch, string text)
    {
        var lines = new List<GitCodeLine>();
        var file = "";
        var inHeader = false;
        foreach (var raw in patch.Split('\n'))
        {
            var row = raw.TrimEnd('\r');
            if (row.StartsWith(DiffHead, StringComparison.Ordinal))
            {
                inHeader = true;
                continue;
            }
            if (row.StartsWith(HunkHead, StringComparison.Ordinal))
            {
                inHeader = false;
                continue;
            }
            if (inHeader)
            {
                if (row.StartsWith(NewFile, StringComparison.Ordinal) || row.StartsWith(OldFile, StringComparison.Ordinal))
                {
                    if (row[OldFile.Length..] != NoFile)
                    {
                        file = row[OldFile.Length..];
                    }
                }
                continue;
            }
            if (lines.Count < LinesPerCommit && row.Length > 1 && row[0] is '+' or '-'
                && row.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(new(file, row[0] == '+', Clip(row[1..])));
            }
        }
        return lines;
    }
}
