namespace Braneto.Desktop;

/// <summary>
/// Why GitHub cannot be reached right now.
/// </summary>
static class GitHubUnavailable
{
    public const string Missing = "missing";
    public const string SignedOut = "signedOut";
    public const string NotGitHub = "notGitHub";
    public const string Unreachable = "unreachable";

    /// <summary>
    /// A new reason has to be added here as well as declared above.
    /// </summary>
    public static readonly string[] All = [Missing, SignedOut, NotGitHub, Unreachable];
}

/// <summary>A list of issues looks at one side - open, closed or both.</summary>
static class GitHubIssueStates
{
    public const string Open = "open";
    public const string Closed = "closed";
    /// <summary>
    /// This is itself a state value. The full list is Values, unlike the All arrays in the classes
    /// beside it.
    /// </summary>
    public const string All = "all";

    public static readonly string[] Values = [Open, Closed, All];
}

/// <summary>What an issue action can be.</summary>
static class GitHubIssueActions
{
    public const string Comment = "comment";
    public const string Close = "close";
    public const string Reopen = "reopen";

    /// <summary>
    /// Lists every action, so it must stay in step with the constants above.
    /// </summary>
    public static readonly string[] All = [Comment, Close, Reopen];
}

/// <summary>
/// Whether <c>gh</c> could be asked (<c>missing</c> / <c>signedOut</c> / <c>notGitHub</c> / <c>unreachable</c>), with the repository slug and default branch when it could.
/// </summary>
sealed record GitHubAvailability(
    bool Available,
    string Reason = null,
    string Repo = null,
    string DefaultBranch = null,
    bool? IsPublic = null,
    string Login = null);

/// <summary>The pull request a branch has on GitHub.</summary>
sealed record GitHubPullRequest(int Number, string Url, string State);

/// <summary>A pull request that was just opened.</summary>
sealed record GitHubCreatedPr(int Number, string Url);
