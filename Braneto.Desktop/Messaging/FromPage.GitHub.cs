namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
	// ============================================================
	// GitHub Actions: Run Jobs / Failed Log / Re-Run Failed / Status
	// ============================================================

	/// <summary>Requests the job list of a run.</summary>
	internal sealed record GitHubRunJobs(string? RequestId = null, string? Remote = null, string? Root = null, long RunId = 0) : IPageMessage { public static string Type => "github:runJobs"; }

	/// <summary>Requests the log of a job (failed job if JobId is null).</summary>
	internal sealed record GitHubFailedLog(string? RequestId = null, string? Remote = null, string? Root = null, long RunId = 0, long? JobId = null) : IPageMessage { public static string Type => "github:failedLog"; }

	/// <summary>Requests a re-run of the failed jobs of a run.</summary>
	internal sealed record GitHubRerunFailed(string? RequestId = null, string? Remote = null, string? Root = null, long RunId = 0) : IPageMessage { public static string Type => "github:rerunFailed"; }

	/// <summary>Requests the Actions status of the current branch of a root.</summary>
	internal sealed record GitHubStatus(string? RequestId = null, string? Root = null) : IPageMessage { public static string Type => "github:status"; }

	// ============================================================
	// GitHub Issues
	// ============================================================

	/// <summary>
	/// Lists the issues of the repository of a root by state
	/// (open/closed/all), with search and pagination.
	/// </summary>
	internal sealed record GitHubIssues(string? RequestId = null, string? Root = null, string State = "open", string? Search = null, int Page = 1) : IPageMessage { public static string Type => "github:issues"; }

	/// <summary>Detail of an issue given its Root and the issue Number.</summary>
	internal sealed record GitHubIssue(string? RequestId = null, string? Root = null, int Number = 0) : IPageMessage { public static string Type => "github:issue"; }

	/// <summary>Action over an issue (close/reopen/comment).</summary>
	internal sealed record GitHubIssueAct(string? RequestId = null, string? Root = null, int Number = 0, string? Action = null, string? Body = null) : IPageMessage { public static string Type => "github:issueAct"; }

	// ============================================================
	// GitHub pull requests
	// ============================================================

	/// <summary>Associated PR of the root and its branch.</summary>
#if LEFT_OUT // a copy: FromPage.GitHubPrFor is built from FromPage.HistoryNotepadPhone.cs
	internal sealed partial record GitHubPrFor(string? RequestId = null, string? Root = null, string? Branch = null) : IPageMessage;
#endif
}
