namespace Braneto.Desktop;

/// <summary>
/// Workflow-run statuses, lowercase as <c>gh run list --json status</c> spells them.
/// </summary>
internal static class GitHubRunStatus
{
    /// <summary>Nothing has started yet.</summary>
    public const string Queued = "queued";

    /// <summary>Something is running.</summary>
    public const string InProgress = "in_progress";

    /// <summary>The run is done; the conclusion says with which result.</summary>
    public const string Completed = "completed";

    /// <summary>Paused until something happens elsewhere — approval, a deployment window — still going, not stopped.</summary>
    public const string Waiting = "waiting";

    /// <summary>Asked for, not started.</summary>
    public const string Requested = "requested";

    /// <summary>Handed off, not started.</summary>
    public const string Pending = "pending";

    /// <summary>Every status above.</summary>
    public static readonly IReadOnlyList<string> All =
        [Queued, InProgress, Completed, Waiting, Requested, Pending];
}

/// <summary>
/// How a finished workflow run ended, lowercase as <c>gh run list --json conclusion</c> spells it. Absent until
/// <see cref="GitHubRunStatus.Completed"/>: a run that hasn't finished has no conclusion to offer.
/// </summary>
internal static class GitHubRunConclusion
{
    /// <summary>Passed.</summary>
    public const string Success = "success";

    /// <summary>A step failed.</summary>
    public const string Failure = "failure";

    /// <summary>Somebody or something stopped the run.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>Nothing it was asked to run applied.</summary>
    public const string Skipped = "skipped";

    /// <summary>Ran past its time limit rather than finishing on its own.</summary>
    public const string TimedOut = "timed_out";

    /// <summary>Needs a decision, such as an approval.</summary>
    public const string ActionRequired = "action_required";

    /// <summary>Finished without pass or fail.</summary>
    public const string Neutral = "neutral";

    /// <summary>Could not start at all — a workflow file the repository refused, not a step that ran and failed.</summary>
    public const string StartupFailure = "startup_failure";

    /// <summary>Every conclusion above.</summary>
    public static readonly IReadOnlyList<string> All =
        [Success, Failure, Cancelled, Skipped, TimedOut, ActionRequired, Neutral, StartupFailure];
}
