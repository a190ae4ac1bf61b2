using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using InfoRequest = Braneto.Desktop.Messaging.FromPage.TodoIssueInfo;
using InfoReply = Braneto.Desktop.Messaging.ToPage.TodoIssueInfo;

namespace Braneto.Desktop.Features;

/// <summary>
/// To-do issue creation, end to end. Three verbs turn a task into a real GitHub issue, and
/// each resolves everything against the folder the page named: whether the folder is a
/// GitHub clone at all, what the repo's nameWithOwner and labels are, and the issue itself.
///
/// Everything runs with the folder as its working directory, so <c>gh</c> resolves the
/// repository from the folder's origin remote.
///
/// A missing <c>gh</c>, a timeout and every everyday <c>gh</c> complaint come back as inline
/// results the page renders where it stands.
/// </summary>
internal sealed class TodoIssues(PageChannel page, IProcessRunner runner) : IMessageHandler
{
    private const string Gh = "gh";
    private const string RepoCommand = "repo";
    private const string LabelCommand = "label";
    private const string IssueCommand = "issue";
    private const string View = "view";
    private const string ListVerb = "list";
    private const string CreateVerb = "create";
    private const string JsonFlag = "--json";
    private const string NameField = "name";
    private const string NotInstalled = "The GitHub CLI (gh) isn’t installed, so Braneto can’t create issues.";
    private const string NoFolder = "This list has no folder on this computer.";

    /// <summary>
    /// An explicit --limit: the page overwrites its repo's label set on every answer, and
    /// gh's smaller default page size would quietly cut the set short.
    /// </summary>
    private const int MaxLabels = 200;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>One label as <c>gh label list</c> prints it: only the name kept.</summary>
    private sealed record LabelName(string Name);

    public void Register(MessageRouter router)
    {
        router.On<TodoRepoCheck>(RepoCheckAsync);
        router.On<InfoRequest>(InfoAsync);
        router.On<TodoIssueCreate>(CreateAsync);
    }

    private async Task RepoCheckAsync(TodoRepoCheck message)
    {
        var isRepository = false;

        if (FolderExists(message.Folder))
        {
            try
            {
                var result = await runner
                    .RunAsync(
                        new ProcessRequest("git", ["remote", "get-url", "origin"]) { WorkingDirectory = message.Folder })
                    .ConfigureAwait(false);

                isRepository = result.Succeeded && IsGitHubRemote(result.Text);
            }
            catch (Exception ex) when (ex is ProgramMissingException or ProcessTimeoutException)
            {
                isRepository = false;
            }
        }

        page.Post(new TodoRepoChecked(message.Folder, isRepository));
    }

    /// <summary>Whether the origin URL already fetched points at GitHub (GitHubOutput's test).</summary>
    internal static bool IsGitHubRemote(string remote) => GitHubOutput.IsGitHubRemote(remote);

    private async Task InfoAsync(InfoRequest message)
    {
        if (!FolderExists(message.Folder))
        {
            page.Post(new InfoReply(
                message.RequestId, null, [], NoFolder));

            return;
        }

        try
        {
            var repo = await RunAsync(
                message.Folder, [RepoCommand, View, JsonFlag, "nameWithOwner", "--jq", ".nameWithOwner"])
                .ConfigureAwait(false);

            if (!repo.Succeeded)
            {
                page.Post(new InfoReply(
                    message.RequestId, null, [], ErrorOf(repo, "This folder isn’t on GitHub.")));

                return;
            }

            // The page overwrites its repo's whole label set with this answer, so it must
            // hold every label GitHub has — gh's default --limit of 30 would quietly cap it.
            var labels = await RunAsync(
                message.Folder,
                [LabelCommand, ListVerb, "--limit", MaxLabels.ToString(Inv), JsonFlag, NameField])
                .ConfigureAwait(false);

            page.Post(new InfoReply(
                message.RequestId,
                repo.Text.Trim(),
                labels.Succeeded ? LabelNames(labels.Text) : [],
                null));
        }
        catch (Exception ex) when (ex is ProgramMissingException or ProcessTimeoutException)
        {
            page.Post(new InfoReply(
                message.RequestId,
                null,
                [],
                ex is ProgramMissingException ? NotInstalled : ex.Message));
        }
    }

    private async Task CreateAsync(TodoIssueCreate message)
    {
        if (!FolderExists(message.Folder))
        {
            page.Post(new TodoIssueCreated(message.RequestId, null, null, NoFolder));

            return;
        }

        try
        {
            var result = await RunAsync(message.Folder, CreateArguments(message)).ConfigureAwait(false);

            if (!result.Succeeded || ParseIssue(result.Text) is not { } issue)
            {
                page.Post(new TodoIssueCreated(
                    message.RequestId, null, null, ErrorOf(result, "GitHub didn’t create the issue.")));

                return;
            }

            page.Post(new TodoIssueCreated(message.RequestId, issue.Url, issue.Number, null));
        }
        catch (Exception ex) when (ex is ProgramMissingException or ProcessTimeoutException)
        {
            page.Post(new TodoIssueCreated(
                message.RequestId,
                null,
                null,
                ex is ProgramMissingException ? NotInstalled : ex.Message));
        }
    }

    /// <summary>
    /// <c>gh issue create</c>'s argument strings: the title and body verbatim (no shell to
    /// expand them), then one --label pair per selected label.
    /// </summary>
    internal static IReadOnlyList<string> CreateArguments(TodoIssueCreate message)
    {
        var arguments = new List<string>
        {
            IssueCommand,
            CreateVerb,
            "--title",
            message.Title,
            "--body",
            message.Body,
        };

        foreach (var label in message.Labels ?? [])
        {
            arguments.Add("--label");
            arguments.Add(label);
        }

        return arguments;
    }

    /// <summary>
    /// gh create's output — the new issue's URL, with the number as its last path segment;
    /// output that carries no such link parses to nothing.
    /// </summary>
    internal static (string Url, int Number)? ParseIssue(string output)
    {
        var address = GitHubOutput.ParseAddress(output);

        return address is null ? null : (address.Url, address.Number);
    }

    /// <summary>
    /// <c>gh label list --json name</c>'s answer, in GitHub's own order: one object per
    /// label, blank names dropped; an unreadable answer gives no labels.
    /// </summary>
    internal static IReadOnlyList<string> LabelNames(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<LabelName>>(json, Options)
                ?.Select(l => l.Name)
                .Where(n => n.Length > 0)
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static bool FolderExists(string folder) => !string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder);

    /// <summary>gh's complaint, else the generic line the page shows in its warning slot.</summary>
    private static string ErrorOf(ProcessResult result, string fallback) => result.FirstErrorLine ?? fallback;

    private Task<ProcessResult> RunAsync(string folder, IReadOnlyList<string> arguments) =>
        runner.RunAsync(new ProcessRequest(Gh, arguments) { WorkingDirectory = folder });
}
