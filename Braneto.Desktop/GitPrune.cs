/*
 * Defines the three reason codes for pruning a branch and the records that carry worktree details,
 * prune candidates with their reasons, and the branches deleted along with their backups.
 */
namespace Braneto.Desktop;

/// <summary>Why a branch may be pruned: merged, gone upstream or old.</summary>
internal static class PruneReasons
{
    public const string Merged = "merged";
    public const string Gone = "gone";
    public const string Old = "old";
    public static readonly IReadOnlyList<string> All = [Merged, Gone, Old];
}

internal sealed record GitWorktree(
    string Path,
    string Branch,
    string Head,
    bool Main,
    bool Current,
    int Changes,
    bool Locked,
    bool Prunable);

internal sealed record PruneCandidate(
    string Name,
    IReadOnlyList<string> Reasons,
    string LastDate,
    int Unmerged,
    string Worktree);

internal sealed record PruneCandidates(string Base, IReadOnlyList<PruneCandidate> Branches);

internal sealed record PruneResult(IReadOnlyList<string> Deleted, IReadOnlyList<string> Backups);
