namespace Braneto.Desktop;

/// <summary>One commit's metadata plus the files it touched.</summary>
internal sealed record GitCommitDetail(
    string Hash,
    IReadOnlyList<string> Parents,
    string Author,
    string AuthorDate,
    string Committer,
    string CommitDate,
    string Message,
    IReadOnlyList<GitCommitFile> Files,
    int TotalFiles = 0,
    bool Counted = true);
