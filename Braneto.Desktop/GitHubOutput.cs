using System.Text.RegularExpressions;

namespace Braneto.Desktop;

/// <summary>The address of an issue or pull request, and its number.</summary>
internal sealed record GitHubAddress(string Url, int Number);

/// <summary>Reading of remotes and of what GitHub prints: whether a remote is a GitHub repository, which one,
/// and the address of an issue or pull request.</summary>
internal static partial class GitHubOutput
{
    /// <summary>What makes a remote a GitHub repository.</summary>
    [GeneratedRegex(@"^(https://|ssh://git@|git@)github\.com[/:]", RegexOptions.IgnoreCase)]
    private static partial Regex GitHubRemote();

    /// <summary>Whether `remote` is a GitHub repository.</summary>
    internal static bool IsGitHubRemote(string remote) => GitHubRemote().IsMatch(remote.Trim());

    /// <summary>What makes a remote a GitHub repository, and which one — its owner and name.</summary>
    [GeneratedRegex(@"^(?:https://|ssh://git@|git@)github\.com[/:]([^/\s]+)/([^/\s]+?)(?:\.git)?/?$", RegexOptions.IgnoreCase)]
    private static partial Regex GitHubRepo();

    /// <summary>The name of the GitHub repository <paramref name="remote"/> reaches, or null
    /// when it is no GitHub repository.</summary>
    internal static string? RepoName(string remote)
    {
        // Both patterns are anchored at start and end, so the trim keeps a trailing newline or
        // space in the remote from making it fail.
        var match = GitHubRepo().Match(remote.Trim());
        return match is { Success: true } ? $"{match.Groups[1].Value}/{match.Groups[2].Value}" : null;
    }

    /// <summary>What makes the address of an issue.</summary>
    [GeneratedRegex(@"https://\S+/issues/(\d+)")]
    private static partial Regex IssueUrl();

    /// <summary>What makes the address of a pull request.</summary>
    [GeneratedRegex(@"https://\S+/pull/(\d+)")]
    private static partial Regex PullUrl();

    /// <summary>The address of the issue, or with <paramref name="pullRequest"/> the pull request, that
    /// <paramref name="output"/> names last, or null when it names none.</summary>
    internal static GitHubAddress? ParseAddress(string output, bool pullRequest = false)
    {
        // When the output names several addresses, the last one wins.
        var match = (pullRequest ? PullUrl() : IssueUrl()).Matches(output).LastOrDefault();
        // A number too large for int gives null rather than throwing.
        return match is not null && int.TryParse(
            match.Groups[1].Value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number)
            ? new(match.Value, number)
            : null;
    }
}
