/*
 * Answers the page's git view requests: folder status, read-only views, commits and pushes, and
 * safety operations such as snapshots, backups, line staging, worktree cleanup and branch pruning.
 * Except for status, which takes the folder directly, and snapshot, which first maps the path with
 * RootOf, each handler checks the message's root with git.CheckRoot before the operation runs.
 * Every view request goes through Answer, which runs on the thread pool, picks the local git or an
 * SSH runner built from the named terminal's profile, and posts the result or a failure keyed by
 * the request id. Only requests registered with the action flag get a retry marker when git
 * refuses.
 */
using System.Linq;
using System.Threading.Tasks;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Services.Storage;

namespace Braneto.Desktop.Features;

internal sealed class GitHandler(
    PageChannel page,
    ISettingsStore settings,
    TerminalSessions terminals,
    GitStatus gitStatus,
    LocalGitRunner localGit,
    IProcessRunner runner) : IMessageHandler
{
    private const int BytesPerKb = 1024;
    public void Register(MessageRouter router)
    {
        router.On<GitFolders>(m => Task.Run(() => PostStates(m.Folders ?? [], m.Force)));
        router.On<GitViewStatus>(m => Answer(
            m.RequestId,
            m.Remote,
            git => GitView.Status(m.Folder ?? throw new ArgumentException("Not in a git repository."), git)));
        router.On<GitViewDiff>(m =>
        {
            // The multiply is done in long so a large kilobyte setting cannot overflow int; for
            // example, 512 KB gives 524288 bytes.
            var maxBytes = settings.Current.Changes.MaxFileKb * (long)BytesPerKb;
            Answer(m.RequestId, m.Remote, git => GitView.Diff(
                git.CheckRoot(m.Root),
                new GitDiffTarget(m.Path ?? "", m.OldPath, m.Side ?? "", m.Hash),
                maxBytes,
                git));
        });
        router.On<GitViewLog>(m => Answer(m.RequestId, m.Remote, git => GitView.Log(
            git.CheckRoot(m.Root),
            m.Skip,
            m.Limit,
            m.Ref,
            git,
            m.All,
            m.Path)));
        router.On<GitViewCommit>(m => Answer(m.RequestId, m.Remote, git => GitView.Commit(
            git.CheckRoot(m.Root),
            m.Hash ?? "",
            git)));
        router.On<GitViewSearch>(m => Answer(m.RequestId, m.Remote, git => GitSearch.Search(
            git.CheckRoot(m.Root),
            m.Query,
            git)));
        router.On<GitViewSearchCode>(m => Answer(m.RequestId, m.Remote, git => GitSearch.SearchCode(
            git.CheckRoot(m.Root),
            m.Query,
            m.Batch,
            git)));
        router.On<GitViewBranches>(m => Answer(m.RequestId, m.Remote, git => GitView.Branches(
            git.CheckRoot(m.Root),
            git)));
        RegisterWrites(router);
        RegisterSafety(router);
        // Passing true marks this as an action, so a GitFailedException answer carries a retry
        // marker.
        router.On<GitViewAct>(m => Answer(m.RequestId, m.Remote, true, git =>
        {
            var output = GitView.Act(
                git.CheckRoot(m.Root),
                m.Action ?? "",
                m.Path,
                m.Ref,
                m.HasCommits,
                git);
            return new GitActionDone(true, output);
        }));
    }

    private void RegisterSafety(MessageRouter router)
    {
        router.On<GitViewSnapshot>(m => Answer(m.RequestId, m.Remote, true, git => GitSnapshots.Take(
            git.CheckRoot(git.RootOf(m.Root) ?? m.Root),
            m.Reason ?? "",
            git)));
        router.On<GitViewSnapshots>(m => Answer(m.RequestId, m.Remote, true, git => GitSnapshots.List(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewSnapshotRestore>(m => Answer(m.RequestId, m.Remote, true, git => GitSnapshots.Restore(
            git.CheckRoot(m.Root),
            m.Id,
            m.Paths,
            git)));
        router.On<GitViewBackups>(m => Answer(m.RequestId, m.Remote, true, git => GitBackups.List(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewBackupRestore>(m => Answer(m.RequestId, m.Remote, true, git => GitBackups.Restore(
            git.CheckRoot(m.Root),
            m.Id,
            git)));
        router.On<GitViewStageLines>(m => Answer(m.RequestId, m.Remote, true, git => GitStageLines.Apply(
            git.CheckRoot(m.Root),
            m.Path,
            m.Side,
            m.Action,
            m.Removed,
            m.Added,
            git)));
        router.On<GitViewWorktrees>(m => Answer(m.RequestId, m.Remote, true, git => GitCleanup.Worktrees(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewWorktreeRemove>(m => Answer(m.RequestId, m.Remote, true, git => GitCleanup.Remove(
            git.CheckRoot(m.Root),
            m.Path,
            m.Force,
            git)));
        router.On<GitViewPruneCandidates>(m => Answer(m.RequestId, m.Remote, true, git => GitCleanup.Candidates(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewPruneBranches>(m => Answer(m.RequestId, m.Remote, true, git => GitCleanup.Prune(
            git.CheckRoot(m.Root),
            m.Branches,
            git)));
    }

    private void RegisterWrites(MessageRouter router)
    {
        router.On<GitViewPushInfo>(m => Answer(m.RequestId, m.Remote, git => GitWrites.PushInfo(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewPush>(m => Answer(m.RequestId, m.Remote, true, git => GitWrites.Push(
            git.CheckRoot(m.Root),
            git)));
        router.On<GitViewCommitCreate>(m => Answer(m.RequestId, m.Remote, true, git => GitWrites.Commit(
            git.CheckRoot(m.Root),
            m.Message,
            m.All,
            git)));
        router.On<GitViewUndoCommit>(m => Answer(m.RequestId, m.Remote, true, git => GitWrites.Undo(
            git.CheckRoot(m.Root),
            git)));
    }

    private void PostStates(IReadOnlyList<string> folders, bool force)
    {
        // The whole page is a handful of folders; keep the fan-out bounded anyway.
        var states = folders.Distinct(StringComparer.OrdinalIgnoreCase).Take(40)
            .Select(folder => new GitFolderState(folder, gitStatus.Of(folder, force)))
            .ToList();
        page.Post(new GitStates(states));
    }

    /// <summary>
    /// Read-only views use the non-action overload, so git refusals come back without a retry
    /// marker.
    /// </summary>
    private void Answer(string requestId, string? server, Func<GitRunner, object> read) =>
        Answer(requestId, server, action: false, read);

    // Remote is the tab's SSH git: the same path is re-validated and re-parsed on the
    // server, so a compromised page asks there exactly what it could already ask here.
    private void Answer(string requestId, string? server, bool action, Func<GitRunner, object> read) =>
        Task.Run(() =>
        {
            try
            {
                // A null server means the local runner; otherwise the message's Remote names a
                // terminal whose SSH profile is used.
                GitRunner git = server is null ? localGit : ServerGit(server);
                page.Post(new GitViewAnswered(requestId, read(git)));
            }
            catch (GitTooLarge ex)
            {
                // Too-large and binary failures are posted as flags in the answer rather than only
                // as an error message, so the page can tell them apart from a git failure.
                page.Post(new GitViewAnswered(requestId, null, null, null, true, ex.Message));
            }
            catch (BinaryFile) { page.Post(new GitViewAnswered(requestId, null, null, null, false, null, true)); }
            catch (GitFailedException ex)
            {
                // The page keeps its form and offers the retry itself.
                var retry = action ? (GitRetry?)new GitSaidNo() : null;
                // The retry marker is set only for action requests; reads get the message alone.
                page.Post(new GitViewAnswered(requestId, null, null, ex.Message, false, null, false, retry));
            }
            catch (Exception ex) when (IsFileError(ex) || ex is TimeoutException or ArgumentException or InvalidOperationException)
            {
                // Exceptions outside these types and the ones caught above are not posted to the
                // page.
                page.Post(new GitViewAnswered(requestId, null, null, ex.Message));
            }
        });

    private SshGitRunner ServerGit(string terminal)
    {
        // The profile must come from the ssh source and its command line must start,
        // case-insensitively, with the SSH command followed by a space; anything else is rejected
        // as not an SSH terminal.
        var sshPrefix = SessionProfiles.SshCommand + " ";
        var profile = terminals.ProfileOf(terminal)
            ?? throw new ArgumentException("This terminal isn't an SSH host or connection.");
        if (profile.Source != "ssh"
            || !profile.CommandLine.StartsWith(sshPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("This terminal isn't an SSH host or connection.");
        }
        // Whatever follows that prefix, together with the profile's environment, is handed to the
        // SSH runner.
        return new SshGitRunner(runner, profile.CommandLine[sshPrefix.Length..], profile.Environment);
    }
}
