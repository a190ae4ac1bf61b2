namespace Braneto.Desktop.Messaging;

/// <summary>
/// Host → page messages: the Git View's and GitHub pane's answers and a kept schedule report,
/// and the payloads other messages carry.
/// </summary>
internal static partial class ToPage
{
    /// <summary>A Git View request's answer: its data, or why there is none (an error, a file too
    /// large or binary to show, and whether the page may offer to try again).</summary>
    internal sealed record GitViewAnswered(
        string RequestId,
        object? Data,
        string? Output = null,
        string? Error = null,
        bool TooLarge = false,
        string? Limit = null,
        bool Binary = false,
        GitRetry? Retry = null) : IHostMessage
    {
        public static string Type => "gitview:result";
    }

    /// <summary>What the page may offer after a failed Git View action.</summary>
    internal abstract record GitRetry(string Kind);

    /// <summary>Git said no: the page keeps its form so the user can try again.</summary>
    internal sealed record GitSaidNo() : GitRetry("saidNo");

    /// <summary>A GitHub pane request's answer: its result, or the message of what went wrong.</summary>
    internal sealed record GitHubReply(string RequestId, string? Message, object? Result = null) : IHostMessage
    {
        public static string Type => "github:reply";
    }

    /// <summary>A kept schedule run's report, and the width it is shown at.</summary>
    internal sealed record ScheduleReport(string? RequestId, string? Output, int Columns) : IHostMessage
    {
        public static string Type => "schedule:report";
    }

    /// <summary>A device a sound can play through.</summary>
    internal sealed record AudioOutput(string Id, string Name);

    /// <summary>A crash the log kept: when (Unix milliseconds) and what.</summary>
    internal sealed record RecentCrash(long At, string Message);
}
