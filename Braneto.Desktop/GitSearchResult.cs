namespace Braneto.Desktop;

/// <summary>
/// One worktree line that contains the query.
/// </summary>
internal sealed record GitFileHit(string Path, string Side, string Status, bool Conflict, int Line, string Text);

/// <summary>
/// One changed line in the diff of a hit.
/// </summary>
internal sealed record GitCodeLine(string Path, bool Added, string Text);

/// <summary>
/// One commit that names the query, in the message or in the diff, with the
/// matching lines.
/// </summary>
internal sealed record GitCommitHit(GitCommit Commit, string On, IReadOnlyList<GitCodeLine> Lines);

/// <summary>
/// One tag matching the query: its full ref and short name, the hash in full and short form, and
/// its date and subject.
/// </summary>
internal sealed record GitTagInfo(string Ref, string Name, string Hash, string Short, string Date, string Subject);

/// <summary>
/// Everything one search finds, grouped by kind: worktree lines, commits, branches and tags.
/// </summary>
internal sealed record GitSearchResult(IReadOnlyList<GitFileHit> Files, IReadOnlyList<GitCommitHit> Commits, IReadOnlyList<GitBranchInfo> Branches, IReadOnlyList<GitTagInfo> Tags);
