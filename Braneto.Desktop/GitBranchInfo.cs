namespace Braneto.Desktop;

/// <summary>One branch ref with its upstream tracking state and latest commit.</summary>
internal sealed record GitBranchInfo(
    string Ref,
    string Name,
    bool Remote,
    bool Current,
    string Short,
    string Upstream,
    int Ahead,
    int Behind,
    bool Gone,
    string Date,
    string Subject);
