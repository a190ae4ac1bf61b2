/*
 * Builds git format strings whose fields are split by Unit and whose records are split by Record.
 * It then parses what git log, show, diff --name-status and --numstat, status --porcelain=v2 and
 * for-each-ref print, turning it into commit, file, working-tree and branch values. Each format
 * string is indexed by an enum, so the order of fields in the format must match the order of that
 * enum's members. Status passes each NUL-separated entry to a StatusHeader first, which takes the
 * '# branch.' lines. Entries it does not take go to a StatusFiles, which sorts them into staged,
 * unstaged, untracked and conflicted lists.
 */
using System.IO;

namespace Braneto.Desktop;

/// <summary>Git output, decoded.</summary>
internal static class GitOutput
{
    /// <summary>
    /// Parsers split fields on Unit and records on Record instead of spaces or tabs, so names and
    /// subjects that contain those characters stay in one field.
    /// </summary>
    public const char Unit = '\u001f', Record = '\u001e';

    /// <summary>
    /// Seven placeholders in LogField order: full hash, short hash, parent hashes, author name,
    /// strict ISO author date, subject, and ref decorations.
    /// </summary>
    public static readonly string LogFieldsFormat =
        $"%H{Unit}%h{Unit}%P{Unit}%an{Unit}%aI{Unit}%s{Unit}%D";

    public const int LogFields = 7;

    /// <summary>
    /// Record ends each commit; git also puts newlines between records, and Log trims them away.
    /// </summary>
    public static readonly string LogFormat = $"--format={LogFieldsFormat}{Record}";

    /// <summary>Full commit message, including its body.</summary>
    public static readonly string CommitFormat =
        $"--format=%H{Unit}%P{Unit}%an{Unit}%aI{Unit}%cn{Unit}%cI{Unit}%B";

    /// <summary>
    /// Eight placeholders in BranchField order; Branches skips any line that yields fewer fields.
    /// </summary>
    public static readonly string BranchFormat =
        $"--format=%(refname){Unit}%(refname:short){Unit}%(HEAD){Unit}%(objectname:short){Unit}" +
        $"%(upstream:short){Unit}%(upstream:track,nobracket){Unit}%(committerdate:iso-strict){Unit}%(contents:subject)";

    enum LogField { Hash, Short, Parents, Author, Date, Subject, Refs }

    /// <summary>
    /// Count is the number of fields and serves as the split limit in CommitHead, so Unit
    /// characters inside the message body stay in the Message field.
    /// </summary>
    enum CommitField { Hash, Parents, Author, AuthorDate, Committer, CommitDate, Message, Count }

    /// <summary>
    /// Count is the minimum number of tab-separated parts that LineCounts accepts for a numstat
    /// record.
    /// </summary>
    enum NumstatField { Added, Removed, Path, Count }

    enum BranchField { Ref, Name, Head, Short, Upstream, Track, Date, Subject, Count }

    const string HeadsPrefix = "refs/heads/", RemotesPrefix = "refs/remotes/", TagsPrefix = "refs/tags/";

    const string HeadArrow = "HEAD -> ", TagDecoration = "tag: ";

    const string BranchOid = "# branch.oid ", BranchHead = "# branch.head ", BranchUpstream = "# branch.upstream ",
                 BranchAheadBehind = "# branch.ab ", NoCommits = "# branch.oid (initial)", Detached = "(detached)";

    const string ChangedEntry = "1 ", RenamedEntry = "2 ", ConflictEntry = "u ", UntrackedEntry = "? ";

    const int ChangedFields = 9, RenamedFields = 10, ConflictFields = 11;

    const char Unchanged = '.';

    const string ConflictLetter = "U", UntrackedLetter = "?";

    static readonly string[] FileEntries = [ChangedEntry, RenamedEntry, ConflictEntry, UntrackedEntry];

    const string CurrentMark = "*", Gone = "gone";

    /// <summary>%D decorations → short names: refs/heads/x → x, HEAD -> x stays a marker.</summary>
    public static string ShortRef(string d)
    {
        // Worked cases: "HEAD -> refs/heads/main" becomes "HEAD -> main", "tag: refs/tags/v1"
        // becomes "tag: v1", "refs/remotes/origin/dev" becomes "remote: origin/dev", and anything
        // unmatched is returned as it is.
        if (d.StartsWith(HeadArrow, StringComparison.Ordinal))
            return HeadArrow + ShortRef(d[HeadArrow.Length..]);
        if (d.StartsWith("tag: refs/tags/", StringComparison.Ordinal))
            return TagDecoration + d[(TagDecoration.Length + TagsPrefix.Length)..];
        if (d.StartsWith(HeadsPrefix, StringComparison.Ordinal)) return d[HeadsPrefix.Length..];
        if (d.StartsWith(RemotesPrefix, StringComparison.Ordinal))
            return "remote: " + d[RemotesPrefix.Length..];
        return d.StartsWith(TagsPrefix, StringComparison.Ordinal) ? TagDecoration + d[TagsPrefix.Length..] : d;
    }

    /// <summary>
    /// Refs is optional: it is read only when the field exists and is non-empty, and then its ",
    /// "-separated decorations are each shortened; a root commit has no parent hashes, so Parents
    /// becomes an empty array.
    /// </summary>
    public static GitCommit Commit(IReadOnlyList<string> f) =>
        new(f[(int)LogField.Hash], f[(int)LogField.Short],
            f[(int)LogField.Parents].Split(' ', StringSplitOptions.RemoveEmptyEntries),
            f[(int)LogField.Author], f[(int)LogField.Date], f[(int)LogField.Subject],
            f.Count > (int)LogField.Refs && f[(int)LogField.Refs].Length > 0
                ? f[(int)LogField.Refs].Split(", ").Select(ShortRef).ToList()
                : new List<string>());

    /// <summary>A commit's metadata: no files yet.</summary>
    public static GitCommitDetail CommitHead(string raw)
    {
        // The message is trimmed at the end because %B ends it with newlines.
        string[] f = raw.Split(Unit, (int)CommitField.Count);
        return new(f[(int)CommitField.Hash],
                   f[(int)CommitField.Parents].Split(' ', StringSplitOptions.RemoveEmptyEntries),
                   f[(int)CommitField.Author],
                   f[(int)CommitField.AuthorDate], f[(int)CommitField.Committer],
                   f[(int)CommitField.CommitDate], f[(int)CommitField.Message].TrimEnd(),
                   Array.Empty<GitCommitFile>(), 0, Counted: true);
    }

    /// <summary>Paths and statuses from --name-status, line counts from --numstat.</summary>
    public static IReadOnlyList<GitCommitFile> CommitFiles(string nameStatus, string numstat)
    {
        Dictionary<string, (int? Added, int? Removed)> counts = LineCounts(numstat);
        var files = new List<GitCommitFile>();
        // With -z, each entry puts its status, then for copies and renames the old path and then
        // the new path, in separate NUL fields. For example "M\0a\0R100\0old\0new\0" yields M for
        // a, then R for new with old as oldPath, and the trailing empty part ends the loop.
        string[] parts = nameStatus.Split('\0');
        for (int i = 0; i + 1 < parts.Length; i++)
        {
            string status = parts[i];
            if (status.Length == 0)
                continue;

            string? oldPath = null;
            // If fewer than two parts follow a C or R status, the single remaining part is read as
            // the path with no old path.
            if (status[0] is 'C' or 'R' && i + 2 < parts.Length)
                oldPath = parts[++i];

            string path = parts[++i];
            (int? added, int? removed) = counts.TryGetValue(path, out (int? Added, int? Removed) c)
                ? (c.Added, c.Removed) : (null, null);
            // Only the status letter is kept, so R100 is stored as R; files missing from numstat
            // get null counts.
            files.Add(new(path, oldPath, status[..1], added, removed));
        }

        return files;
    }

    /// <summary>--numstat -z: "add\trm\tpath" records; a rename leaves the path empty, then old and new path follow.</summary>
    static Dictionary<string, (int? Added, int? Removed)> LineCounts(string numstat)
    {
        var counts = new Dictionary<string, (int? Added, int? Removed)>();
        string[] parts = numstat.Split('\0');
        for (int i = 0; i < parts.Length; i++)
        {
            string[] bits = parts[i].Split('\t');
            if (bits.Length < (int)NumstatField.Count)
                continue;

            string path = bits[(int)NumstatField.Path];
            // A rename record "3\t1\t" is followed by the old path and then the new path, so i
            // jumps two parts ahead and the counts are keyed by the new path, the same key
            // CommitFiles looks up.
            if (path.Length == 0 && i + 2 < parts.Length)
                path = parts[i += 2];

            // Binary files print "-" for both counts, which fails to parse and is stored as null;
            // if a path is repeated, its last record wins.
            counts[path] = (int.TryParse(bits[(int)NumstatField.Added], out int a) ? a : null,
                            int.TryParse(bits[(int)NumstatField.Removed], out int r) ? r : null);
        }

        return counts;
    }

    /// <summary>One file entry of porcelain v2 -z.</summary>
    public static bool IsFileEntry(string line) =>
        FileEntries.Any(entry => line.StartsWith(entry, StringComparison.Ordinal));

    public static GitWorkingTree Status(string root, string raw)
    {
        var header = new StatusHeader();
        var files = new StatusFiles();
        string[] parts = raw.Split('\0');
        // A header line is never a file entry, so entries the header takes are skipped; '!'
        // entries and unknown entries fall through every branch and are dropped.
        for (int i = 0; i < parts.Length; i++)
        {
            string e = parts[i];
            if (header.Read(e))
                continue;

            if (e.StartsWith(ChangedEntry, StringComparison.Ordinal) ||
                e.StartsWith(RenamedEntry, StringComparison.Ordinal))
            {
                bool renamed = e.StartsWith(RenamedEntry, StringComparison.Ordinal);
                // The split limits (9, 10 and 11 fields) match the field counts of porcelain v2
                // entries, so the last field is the whole path, spaces included; a '2' entry is
                // followed by one extra NUL part holding the original path, which ++i consumes.
                files.AddChanged(e.Split(' ', renamed ? RenamedFields : ChangedFields),
                                 renamed && i + 1 < parts.Length ? parts[++i] : null);
            }
            else if (e.StartsWith(ConflictEntry, StringComparison.Ordinal))
            {
                string[] f = e.Split(' ', ConflictFields);
                files.Conflicted.Add(new(f[^1], null, ConflictLetter));
            }
            else if (e.StartsWith(UntrackedEntry, StringComparison.Ordinal))
                files.Untracked.Add(new(e[UntrackedEntry.Length..], null, UntrackedLetter));
        }

        // The trailing separator is trimmed first so that a root like "/src/repo/" still yields
        // the name "repo".
        return new(root, Path.GetFileName(Path.TrimEndingDirectorySeparator(root)),
                   header.ShownBranch, header.Detached, header.Upstream, header.Ahead, header.Behind,
                   header.HasCommits, files.Staged, files.Unstaged, files.Untracked, files.Conflicted,
                   header.Head);
    }

    /// <summary>--porcelain=v2 -z --branch, header lines first: # key value.</summary>
    public sealed class StatusHeader
    {
        /// <summary>
        /// Stays true until a '# branch.oid (initial)' line shows an unborn branch, in which case
        /// Head becomes null.
        /// </summary>
        public bool HasCommits { get; private set; } = true;
        public string? Branch { get; private set; }

        public bool Detached => Branch == GitOutput.Detached;

        public string? ShownBranch => Detached ? null : Branch;

        public string? Upstream { get; private set; }
        public int Ahead { get; private set; }
        public int Behind { get; private set; }
        public string? Head { get; private set; }

        /// <summary>
        /// Returns true when the entry was a header line it stored, false otherwise; the (initial)
        /// line also starts with BranchOid, so the first branch handles it.
        /// </summary>
        public bool Read(string e)
        {
            if (e.StartsWith(BranchOid, StringComparison.Ordinal))
            {
                HasCommits = e != NoCommits;
                Head = HasCommits ? e[BranchOid.Length..] : null;
            }
            else if (e.StartsWith(BranchHead, StringComparison.Ordinal))
                Branch = e[BranchHead.Length..];
            else if (e.StartsWith(BranchUpstream, StringComparison.Ordinal))
                Upstream = e[BranchUpstream.Length..];
            else if (e.StartsWith(BranchAheadBehind, StringComparison.Ordinal))
                ReadAheadBehind(e[BranchAheadBehind.Length..]);
            else return false;

            return true;
        }

        void ReadAheadBehind(string counts)
        {
            // "+3 -1" sets Ahead to 3 and Behind to 1; a lone sign or a number that does not parse
            // is ignored.
            foreach (string c in counts.Split(' '))
            {
                if (c.Length > 1 && int.TryParse(c[1..], out int n))
                {
                    if (c[0] == '+') Ahead = n;
                    else if (c[0] == '-') Behind = n;
                }
            }
        }
    }

    /// <summary>
    /// A file changed both in the index and in the worktree lands in both Staged and Unstaged, once
    /// per side.
    /// </summary>
    sealed class StatusFiles
    {
        public List<GitFile> Staged { get; } = [];
        public List<GitFile> Unstaged { get; } = [];
        public List<GitFile> Untracked { get; } = [];
        public List<GitFile> Conflicted { get; } = [];

        /// <summary>1 XY ... path, rename: 2 XY ... score path \0 old.</summary>
        public void AddChanged(string[] fields, string? oldPath)
        {
            // For "1 MR … path", X is M and goes to Staged and Y is R and goes to Unstaged; the
            // old path is kept only when the staged letter is C or R, and a '.' on either side
            // adds nothing.
            string xy = fields[1], path = fields[^1];
            if (xy[0] != Unchanged)
                Staged.Add(new(path, xy[0] is 'C' or 'R' ? oldPath : null, xy[0].ToString()));
            if (xy[1] != Unchanged)
                Unstaged.Add(new(path, null, xy[1].ToString()));
        }
    }

    /// <summary>LogFormat output: records split by Record, fields by Unit.</summary>
    public static IReadOnlyList<GitCommit> Log(string raw) =>
        raw.Split(Record)
           .Select(r => r.Trim('\n', '\r'))
           .Where(r => r.Length > 0)
           .Select(r => Commit(r.Split(Unit)))
           .ToList();


    /// <summary>for-each-ref --format=BranchFormat: one line per branch.</summary>
    public static IReadOnlyList<GitBranchInfo> Branches(string raw)
    {
        var branches = new List<GitBranchInfo>();
        foreach (string line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.TrimEnd('\r').Split(Unit);
            // Symbolic refs such as refs/remotes/origin/HEAD are skipped, as are lines with too
            // few fields.
            if (f.Length < (int)BranchField.Count || f[(int)BranchField.Ref].EndsWith("/HEAD", StringComparison.Ordinal))
                continue;

            string track = f[(int)BranchField.Track];
            (int ahead, int behind) = Track(track);
            string upstream = f[(int)BranchField.Upstream];
            // A ref counts as remote when it lies under refs/remotes/, and as current when %(HEAD)
            // printed "*"; gone is set only when the track text is exactly "gone".
            branches.Add(new(f[(int)BranchField.Ref], f[(int)BranchField.Name], f[(int)BranchField.Ref].StartsWith(RemotesPrefix, StringComparison.Ordinal),
                             f[(int)BranchField.Head] == CurrentMark, f[(int)BranchField.Short],
                             upstream.Length > 0 ? upstream : null, ahead, behind, track == Gone,
                             f[(int)BranchField.Date], f[(int)BranchField.Subject]));
        }

        // Descending on Current puts the current branch first, and then local branches come before
        // remote ones; the sort is stable, so for-each-ref's order holds within each group.
        return branches.OrderByDescending(b => b.Current).ThenBy(b => b.Remote).ToList();
    }

    /// <summary>"ahead 2, behind 1", either part alone, or "gone", which counts nothing.</summary>
    static (int Ahead, int Behind) Track(string track)
    {
        int ahead = 0, behind = 0;
        // "ahead 2, behind 1" gives (2, 1), "behind 4" gives (0, 4), and "gone" or an empty string
        // gives (0, 0); nameof yields the literal words "ahead" and "behind".
        foreach (string part in track.Split(", ", StringSplitOptions.RemoveEmptyEntries))
        {
            string[] bits = part.Split(' ');
            if (bits.Length == 2 && int.TryParse(bits[1], out int n))
            {
                if (bits[0] == nameof(ahead)) ahead = n;
                else if (bits[0] == nameof(behind)) behind = n;
            }
        }

        return (ahead, behind);
    }
}
