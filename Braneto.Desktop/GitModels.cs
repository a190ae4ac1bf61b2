using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
namespace Braneto.Desktop;

/// <summary>
/// Estado de un working tree (checkout) de un repo: rama, upstream, ahead/behind y ficheros
/// agrupados por estado.
/// </summary>
internal sealed record GitWorkingTree(
    string Root,
    string Name,              // label legible
    string? Branch,           // null si HEAD detached
    bool Detached,
    string? Upstream,         // null si sin upstream
    int Ahead,
    int Behind,
    bool HasCommits,          // false en repos sin commits todavía
    IReadOnlyList<GitFile> Staged,
    IReadOnlyList<GitFile> Unstaged,
    IReadOnlyList<GitFile> Untracked,
    IReadOnlyList<GitFile> Conflicted,
    string? Head = null       // short SHA del HEAD
);

/// <summary>
/// One commit from the history. Parents is empty for a root commit and has two or more entries for
/// a merge. Date stays a string and is not parsed into a date type.
/// </summary>
internal sealed record GitCommit(
    string Hash,              // full
    string Short,
    IReadOnlyList<string> Parents,
    string Author,
    string Date,
    string Subject,
    IReadOnlyList<string> Refs);

/// <summary>Fichero tocado por un commit con su diff stat parseado. Counts null = binario.</summary>
internal sealed record GitCommitFile(string Path, string? OldPath, string Status, int? Added, int? Removed);
