namespace Braneto.Desktop;

/// <summary>One commit a push would send, pure data for the sidebar card.</summary>
internal sealed record GitPushCommit(string Hash, string Subject, string Author);

/// <summary>What a push would do, gathered without changing the repository.</summary>
internal sealed record GitPushInfo(
    string Branch,                  // The branch checked out (HEAD's name).
    string Remote,                  // The remote the push goes to.
    string RemoteUrl,               // Its push URL.
    string Upstream,                // The remote branch it tracks; null when none is set.
    bool NewBranch,                 // True when that remote branch doesn't exist yet.
    IReadOnlyList<GitPushCommit> Commits, // Local commits not on it.
    bool HasPrePushHook);

/// <summary>Text a push or commit printed (git sends both streams to stderr),
/// kept when a command succeeded and still printed something.</summary>
internal sealed record GitPushOutput(string Output);

/// <summary>What running git told: the hash of a commit the caller just made,
/// which git prints rather than leaving for the caller to ask for.</summary>
internal sealed record GitCreatedCommit(string Hash);
