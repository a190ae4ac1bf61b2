using System.Collections.Generic;
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop;

// The GitHub reads and writes the app makes. Behind an interface because every caller runs `gh`
// and the tests must not; runs answer `null` when the binary or the network is unavailable, and
// the pages say as much.
internal interface IGitHub
{
    /// <summary>
    /// Null when gh or the network is unavailable, and callers show that rather than an empty list.
    /// </summary>
    IReadOnlyList<GitHubRun> Runs(string root, string branch);

    /// <summary>
    /// The jobs of one run, by the id Runs returned.
    /// </summary>
    IReadOnlyList<GitHubJob> RunJobs(string root, long runId);

    GitHubFailedLog FailedLog(string root, long runId, long? jobId);

    void RerunFailed(string root, long runId);

    // What the Account page shows. No `token` to GitHub — git holds it, and `gh auth switch`
    // forgets any token literally passed.
    GitHubAvailability Status(string root);

    // JSON, not a typed list, for the reason PortIO returns one: the page owns the columns, and
    // adding one should be a markup change. The other methods return the `gh` JSON itself.
    JsonNode Issues(string root, string state, string search, int page);

    /// <summary>
    /// The single issue as gh's own JSON, not a typed record.
    /// </summary>
    JsonNode Issue(string root, int number);

    // Any other verb is a caller's mistake (docs/governance.md #5), not GitHub's.
    void IssueAct(string root, int number, string action, string body);

    GitHubPullRequest PrFor(string root, string branch);

    GitHubCreatedPr PrCreate(string root, FromPage.GitHubPrCreate message);
}
