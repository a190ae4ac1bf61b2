using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// What the GitHub storefront asks of this machine: its <c>gh</c> sign-in and the repositories here that live
/// elsewhere. <see cref="Status"/> has no failure case of its own. An absent <c>gh</c> is data about the
/// repository and never something a request can be refused for.
/// </summary>
internal interface IGitHub
{
    /// <summary>This directory's GitHub story: whether <c>gh</c> is absent, not signed in, or signed in as somebody.</summary>
    GitHubAvailability Status(string root);

    /// <summary>
    /// The repository's issues, pull requests excluded, one page at a time, newest first. A search string
    /// narrows on GitHub's side with its own syntax; <c>null</c> is the plain page.
    /// </summary>
    JsonNode Issues(string root, string state, string? search, int page);

    /// <summary>One issue from the repository's origin, comments included. A missing one is <c>gh</c>'s own error.</summary>
    JsonNode Issue(string root, int number);

    /// <summary>
    /// Reacts to one issue — closes it, reopens it, or comments on it, per <paramref name="action"/>. The
    /// body carries the comment; the other two actions take nothing.
    /// </summary>
    void IssueAct(string root, int number, string action, string? body);

    /// <summary>
    /// The pull request whose branch this is, in any state — <c>null</c> where none names it.
    /// </summary>
    GitHubPullRequest? PrFor(string root, string branch);

    /// <summary>
    /// Opens a pull request of <c>head</c> into <c>base</c> and answers its number and address. A network
    /// round trip, so unlike the reads here it runs under its own longer limit.
    /// </summary>
    GitHubCreatedPr PrCreate(string root, GitHubPrCreate message);

    /// <summary>
    /// The recent workflow runs on the repository's origin, newest first, for those of <paramref name="branch"/>
    /// when that is named.
    /// </summary>
    IReadOnlyList<GitHubRun> Runs(string root, string branch);

    /// <summary>A run's jobs and their steps. A missing run (or one this signed-in account can't see) is <c>gh</c>'s error.</summary>
    IReadOnlyList<GitHubJob> RunJobs(string root, long runId);

    /// <summary>
    /// The output of the failed steps of a run, or one job's when <paramref name="jobId"/> is named — oldest
    /// first, at most the last 400 lines and 64 KiB, and never more. <c>gh</c>'s own error when the logs
    /// can't be fetched.
    /// </summary>
    GitHubFailedLog FailedLog(string root, long runId, long? jobId);

    /// <summary>Reruns the failed jobs of a run. A <c>gh</c> failure is the error.</summary>
    void RerunFailed(string root, long runId);
}

/// <summary>
/// <c>gh</c> with its ambient auth, pointed at the repository's origin. A root whose origin isn't GitHub is
/// never asked.
/// </summary>
internal sealed class GitHub(IProcessRunner runner, LocalGitRunner git) : IGitHub
{
    internal const string Program = "gh";
    private const string DetailFields = "number,title,state,body,labels,author,createdAt,url,comments";
    private const string PrFields = "number,url,state";
    private const string ConclusionField = "conclusion";
    private const int ContinuationMask = 0xC0;
    private const int ContinuationByte = 0x80;
    private const string RunCommand = "run";
    private const string JobsField = "jobs";
    private const string RunFields = "databaseId,workflowName,displayTitle,status,conclusion,event,headBranch,headSha,url,createdAt";
    private const int MaxRuns = 100;
    private const int MaxLogLines = 400;
    private const int MaxLogBytes = 64 * 1024;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CreateTimeout = TimeSpan.FromSeconds(60);

    public GitHubAvailability Status(string root)
    {
        root = git.CheckRoot(root);
        if (!HasGitHubOrigin(root)) { return new(false, "notGitHub", null, null, null, null); }
        try
        {
            if (!Run(root, ["auth", "token", "--hostname", "github.com"]).Succeeded)
            {
                return new(false, "signedOut", null, null, null, null);
            }
            var repo = Parse(Checked(root, ["repo", "view", "--json", "nameWithOwner,defaultBranchRef,isPrivate"]));
            return new(true, null, JsonRead.AsText(repo["nameWithOwner"]), JsonRead.AsText(repo["defaultBranchRef"]?["name"]),
                !JsonRead.AsBool(repo["isPrivate"])!.Value, LoginOrNull(root));
        }
        catch (ProgramMissingException failed) when (failed.Program == Program) { return new(false, "missing", null, null, null, null); }
        catch (IOException) { return new(false, "unreachable", null, null, null, null); }
    }

    /// <summary>
    /// Whether this repository's origin is a GitHub one — a shape test, since the question is whether
    /// <paramref name="root"/> has one at all.
    /// </summary>
    private bool HasGitHubOrigin(string root)
    {
        try { return GitHubOutput.IsGitHubRemote(GitView.Text(git, root, ["remote", "get-url", "origin"])); }
        catch (GitFailedException) { return false; }
    }

    /// <summary>The signed-in login, or <c>null</c> where it can't be read.</summary>
    private string? LoginOrNull(string root)
    {
        try { return Checked(root, ["api", "user", "--hostname", "github.com", "--jq", ".login"]).Trim(); }
        catch (IOException) { return null; }
    }

    public JsonNode Issues(string root, string state, string? search, int page)
    {
        root = git.CheckRoot(root);
        var origin = GitHubOrigin(root);
        var name = GitHubOutput.RepoName(origin)
            ?? throw new ArgumentException("This repository's origin doesn't name a GitHub repository.");
        return GitHubIssueSearch.Parse(Checked(root, origin, GitHubIssueSearch.Arguments(name, state, search, page), null), page);
    }

    public JsonNode Issue(string root, int number) => ParseIssue(Checked(
        git.CheckRoot(root), ["issue", "view", Number(number), "--json", DetailFields]));

    public void IssueAct(string root, int number, string action, string? body) =>
        Checked(git.CheckRoot(root), IssueActArguments(number, action, body));

    public GitHubPullRequest? PrFor(string root, string branch)
    {
        var rows = Parse(Checked(git.CheckRoot(root), ["pr", "list", "--head", Required(branch), "--state", "all", "--json", PrFields]));
        return rows.AsArray().FirstOrDefault() is { } pr ? PullRequest(pr) : null;
    }

    public GitHubCreatedPr PrCreate(string root, GitHubPrCreate message)
    {
        var url = GitHubOutput.ParseAddress(Checked(git.CheckRoot(root), PrCreateArguments(message), CreateTimeout), true)
            ?? throw new IOException("GitHub did not return a pull request address.");
        return new(url.Number, url.Url);
    }

    /// <summary>The exact argument list for one issue action; only a comment carries a body.</summary>
    internal static IReadOnlyList<string> IssueActArguments(int number, string action, string? body)
    {
        if (!GitHubIssueActions.All.Contains(action)) { throw new ArgumentException("Unknown issue action."); }
        return action == "comment"
            ? ["issue", action, Number(number), "--body", Required(body!)]
            : ["issue", action, Number(number)];
    }

    /// The exact argument list for opening a pull request of <c>head</c> into <c>base</c>.
    internal static IReadOnlyList<string> PrCreateArguments(GitHubPrCreate message)
    {
        var arguments = new List<string> { "pr", "create", "--base", Required(message.Base), "--head", Required(message.Head), "--title", Required(message.Title), "--body", message.Body ?? "" };
        if (message.Draft) { arguments.Add("--draft"); }
        return arguments;
    }

    internal static JsonNode ParseIssue(string json)
    {
        var issue = Parse(json);
        NormalizeIssue(issue);
        return issue;
    }

    /// <summary>Only the fields the detail page reads survive — a comment's <c>reactionGroups</c> and such travel no further.</summary>
    private static void NormalizeIssue(JsonNode issue)
    {
        if (issue is not JsonObject) { throw new JsonException("GitHub returned an invalid issue."); }
        foreach (var label in issue["labels"]?.AsArray() ?? [])
        {
            KeepFields(label!, ["name", "color"]);
        }
        issue["author"] = JsonRead.AsText(issue["author"]?["login"]) ?? "";
        issue["state"] = (JsonRead.AsText(issue["state"])
            ?? throw new JsonException("GitHub returned no issue state.")).ToLowerInvariant();
        foreach (var comment in Comments(issue))
        {
            KeepFields(comment!, ["author", "body", "createdAt"]);
            comment!["author"] = JsonRead.AsText(comment["author"]?["login"]) ?? "";
        }
    }

    private static JsonArray Comments(JsonNode issue) => issue["comments"] as JsonArray
        ?? throw new JsonException("GitHub returned invalid comments.");

    private static void KeepFields(JsonNode node, IReadOnlyList<string> fields)
    {
        if (node is not JsonObject obj) { throw new JsonException("GitHub returned invalid data."); }
        foreach (var key in obj.Select(pair => pair.Key).Where(key => !fields.Contains(key)).ToList())
        {
            obj.Remove(key);
        }
    }

    /// <summary>A document whose root is a JSON <c>null</c> is not a result at all.</summary>
    private static JsonNode Parse(string json) => JsonNode.Parse(json)
        ?? throw new JsonException("GitHub returned no data.");

    private static GitHubPullRequest PullRequest(JsonNode pr) => new(
        JsonRead.AsInt(pr["number"])!.Value, JsonRead.AsText(pr["url"]), JsonRead.AsText(pr["state"]));

    private static string Required(string value) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A required value is empty.") : value;

    private static string Number(int number) =>
        number > 0 ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : throw new ArgumentException("Invalid issue number.");

    private ProcessResult Run(string root, IReadOnlyList<string> args, TimeSpan? timeout = null) =>
        runner.Run(new ProcessRequest(Program, args) { WorkingDirectory = root, Timeout = timeout ?? ReadTimeout });

    /// <summary>
    /// A root whose origin is not a GitHub repository is not asked of <c>gh</c> at all.
    /// </summary>
    private string Checked(string root, IReadOnlyList<string> args, TimeSpan? timeout = null) =>
        Checked(root, GitHubOrigin(root), args, timeout);

    private string GitHubOrigin(string root)
    {
        var origin = GitView.Text(git, root, ["remote", "get-url", "origin"]).Trim();
        return GitHubOutput.IsGitHubRemote(origin)
            ? origin : throw new ArgumentException("This repository's origin is not on GitHub.");
    }

    private string Checked(string root, string origin, IReadOnlyList<string> args, TimeSpan? timeout)
    {
        var result = runner.Run(new ProcessRequest(Program, args)
        {
            WorkingDirectory = root,
            Timeout = timeout ?? ReadTimeout,
            Environment = new Dictionary<string, string> { ["GH_REPO"] = origin, ["GH_PROMPT_DISABLED"] = "1" }
        });
        if (!result.Succeeded)
        {
            var message = string.Concat(result.Error, result.Text).Trim();
            throw new IOException(message.Length > 0 ? message : $"GitHub CLI failed ({result.ExitCode}).");
        }
        return result.Text;
    }

    public IReadOnlyList<GitHubRun> Runs(string root, string? branch) =>
        Parse(Checked(git.CheckRoot(root), RunsArguments(branch)))
            .AsArray()!.Select(n => new GitHubRun(
                Id(n),
                Text(n, "workflowName"),
                Text(n, "displayTitle"),
                Text(n, "status"),
                Optional(n, ConclusionField),
                Text(n, "event"),
                Text(n, "headBranch"),
                Text(n, "headSha"),
                Text(n, "url"),
                Text(n, "createdAt")))
            .OrderByDescending(r => r.CreatedAt, StringComparer.Ordinal)
            .Take(MaxRuns)
            .ToList();

    /// <summary>The exact argument list for listing runs, narrowed to <paramref name="branch"/> when one is named.</summary>
    internal static IReadOnlyList<string> RunsArguments(string? branch)
    {
        var arguments = new List<string> { RunCommand, "list", "--limit", MaxRuns.ToString(System.Globalization.CultureInfo.InvariantCulture), "--json", RunFields };
        if (branch is not null) { arguments.AddRange(["--branch", Required(branch)]); }
        return arguments;
    }

    public IReadOnlyList<GitHubJob> RunJobs(string root, long runId)
    {
        var document = Parse(Checked(git.CheckRoot(root), [RunCommand, "view", RunNumber(runId), "--json", JobsField]));
        var jobs = document[JobsField]?.AsArray()
            ?? throw new JsonException("GitHub returned no jobs.");
        return jobs.Select(n => new GitHubJob(
            Id(n),
            Text(n, "name"),
            Text(n, "status"),
            Optional(n, ConclusionField),
            Text(n, "url"),
            n!["steps"]?.AsArray().FirstOrDefault(s => Optional(s, ConclusionField) == "failure") is { } step ? JsonRead.AsText(step["name"]) : null))
            .ToList();
    }

    public GitHubFailedLog FailedLog(string root, long runId, long? jobId)
    {
        root = git.CheckRoot(root);
        var number = RunNumber(runId);
        var url = Text(Parse(Checked(root, [RunCommand, "view", number, "--json", "url"])), "url");
        var arguments = new List<string> { RunCommand, "view", number, "--log-failed" };
        if (jobId is { } job) { arguments.AddRange(["--job", RunNumber(job)]); }
        return TrimLog(Checked(root, arguments), url);
    }

    /// <summary>
    /// The last <see cref="MaxLogLines"/> lines of <paramref name="text"/>, never more than <see cref="MaxLogBytes"/>
    /// bytes: leading UTF-8 continuation bytes are skipped so the tail starts on a whole character.
    /// <see cref="GitHubFailedLog.Truncated"/> is whether either cut took anything away.
    /// </summary>
    internal static GitHubFailedLog TrimLog(string text, string url)
    {
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var truncated = lines.Length > MaxLogLines;
        var tail = string.Join('\n', lines.TakeLast(MaxLogLines));
        var bytes = Encoding.UTF8.GetBytes(tail);
        if (bytes.Length > MaxLogBytes)
        {
            var start = bytes.Length - MaxLogBytes;
            while (start < bytes.Length && (bytes[start] & ContinuationMask) == ContinuationByte) { start++; }
            tail = Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
            truncated = true;
        }
        return new(tail, url, truncated);
    }

    public void RerunFailed(string root, long runId) =>
        Checked(git.CheckRoot(root), [RunCommand, "rerun", RunNumber(runId), "--failed"]);

    private static string RunNumber(long number) =>
        number > 0 ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : throw new ArgumentException("Invalid run or job number.");

    /// <summary>Both ids are databaseId — the integer <c>gh run view --job</c> takes.</summary>
    private static long Id(JsonNode? node) => JsonRead.AsLong(node?["databaseId"])
        ?? throw new JsonException("GitHub returned no run or job id.");

    private static string Text(JsonNode? node, string key) => JsonRead.AsText(node?[key])
        ?? throw new JsonException("GitHub returned an invalid text field.");

    /// <summary>Absent and empty are the same answer here: a conclusion gh never computed, or a queued run's.</summary>
    private static string? Optional(JsonNode? node, string key) =>
        JsonRead.AsText(node?[key]) is { Length: > 0 } text ? text : null;
}
