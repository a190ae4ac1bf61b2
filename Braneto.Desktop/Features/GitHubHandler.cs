using System;
using System.Threading.Tasks;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>Handles the <c>gh</c> messages. Each request runs off the UI thread. It
/// then comes back as a reply carrying the request's own id, and the page matches it
/// up. A failure is the reply's message, not a raised alert, because the dialog may
/// already be closed.
///
/// Checks work on this computer's repositories only: a check request naming a remote
/// fails.</summary>
internal sealed partial class GitHubHandler(PageChannel page, IGitHub github) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        RegisterChecks(router);

        router.On<GitHubStatus>(m => Answer(m.RequestId, () => github.Status(m.Root ?? "")));
        router.On<GitHubIssues>(m => Answer(m.RequestId, () => github.Issues(m.Root ?? "", m.State, m.Search, m.Page)));
        router.On<GitHubIssue>(m => Answer(m.RequestId, () => github.Issue(m.Root ?? "", m.Number)));
        router.On<GitHubIssueAct>(m => Answer(m.RequestId, () => { github.IssueAct(m.Root ?? "", m.Number, m.Action, m.Body); return null; }));
        router.On<GitHubPrFor>(m => Answer(m.RequestId, () => github.PrFor(m.Root ?? "", m.Branch)));
        router.On<GitHubPrCreate>(m => Answer(m.RequestId, () => github.PrCreate(m.Root ?? "", m)));
    }

    private void RegisterChecks(MessageRouter router)
    {
        router.On<GitHubRuns>(m => Answer(m.RequestId, () => github.Runs(LocalRoot(m.Remote, m.Root), m.Branch)));
        router.On<GitHubRunJobs>(m => Answer(m.RequestId, () => github.RunJobs(LocalRoot(m.Remote, m.Root), m.RunId)));
        router.On<FromPage.GitHubFailedLog>(m => Answer(m.RequestId, () => github.FailedLog(LocalRoot(m.Remote, m.Root), m.RunId, m.JobId)));
        router.On<GitHubRerunFailed>(m => Answer(m.RequestId, () => { github.RerunFailed(LocalRoot(m.Remote, m.Root), m.RunId); return null; }));
    }

    /// <summary>The repository a check request names. Only this computer's own
    /// repositories are served, so a request naming a remote fails.</summary>
    private static string LocalRoot(string? remote, string? root) => remote is null ? root ?? "" :
        throw new ArgumentException($"GitHub checks work on this computer's repositories.");

    private void Answer(string requestId, Func<object?> work) =>
        _ = Task.Run(() =>
        {
            try { page.Post(new GitHubReply(requestId, Message: null, Result: work())); }
            catch (Exception error) when (error is not (StackOverflowException or OutOfMemoryException))
            {
                page.Post(new GitHubReply(requestId, Error(error)));
            }
        });
}
