namespace Braneto.Desktop;

/// <summary>
/// One workflow run. Every field is a string <c>gh</c> already spells one way, so a renderer never guesses.
/// </summary>
/// <param name="Id">The run's database id.</param>
/// <param name="Workflow">The name the repository gave the workflow file.</param>
/// <param name="Title">What this particular run is — its display title, often the commit message it was triggered by.</param>
/// <param name="Status">One of <see cref="GitHubRunStatus"/>.</param>
/// <param name="Conclusion">One of <see cref="GitHubRunConclusion"/>, or <c>null</c> while <paramref name="Status"/> hasn't reached Completed.</param>
/// <param name="Event">What started it — <c>push</c>, <c>workflow_dispatch</c>, <c>schedule</c>, and the rest <c>gh</c> spells out.</param>
/// <param name="Branch">The head branch the run built.</param>
/// <param name="HeadSha">The commit the run built, full length as <c>gh</c> gives it.</param>
/// <param name="Url">The run's page on github.com.</param>
/// <param name="CreatedAt">ISO-8601; compared ordinally, but it sorts the same as time does.</param>
internal sealed record GitHubRun(
    long Id, string Workflow, string Title, string Status, string? Conclusion, string Event, string Branch, string HeadSha, string Url, string CreatedAt);

/// <summary>One job inside a run.</summary>
/// <param name="Id">The job's database id — what <c>gh run view --job</c> keys on.</param>
/// <param name="Name">The job's name in the workflow file.</param>
/// <param name="Status">One of <see cref="GitHubRunStatus"/>.</param>
/// <param name="Conclusion">One of <see cref="GitHubRunConclusion"/>, or <c>null</c> while the job is still going.</param>
/// <param name="Url">The job's page on github.com.</param>
/// <param name="FailedStep">The first step that concluded failure — <c>null</c> where no step did.</param>
internal sealed record GitHubJob(
    long Id, string Name, string Status, string? Conclusion, string Url, string? FailedStep);

/// <summary>
/// The output of a run's failed steps, as <c>gh run view --log-failed</c> prints it, oldest first. Bounded to
/// the last 400 lines and 64 KiB, and said to be.
/// </summary>
/// <param name="Text">The log text as <c>gh</c> wrote it, tailed by both bounds.</param>
/// <param name="Url">The run's page on github.com.</param>
/// <param name="Truncated">True when either bound took anything away.</param>
internal sealed record GitHubFailedLog(string Text, string Url, bool Truncated);
