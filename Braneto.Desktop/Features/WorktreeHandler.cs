/*
 * Handles the page's worktree create, status and remove requests, running each on the thread pool
 * through Answer. The work itself posts the success reply, keyed by the request id, and Answer
 * turns file errors into a WorktreeFailed message for that id. Other exceptions produce no reply.
 */
using System.Threading.Tasks;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Services.Storage;

namespace Braneto.Desktop.Features;

internal sealed class WorktreeHandler(PageChannel page, Worktrees worktrees) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        router.On<WorktreeCreate>(m => Answer(m.RequestId, () =>
        {
            // An empty or nonexistent folder is rejected before Create is called; a null branch is
            // passed on as an empty string.
            if (string.IsNullOrEmpty(m.Folder) || !Directory.Exists(m.Folder))
                throw new IOException("Pick a folder inside a git repository.");
            var info = worktrees.Create(m.Folder, m.Branch ?? "", m.Base);
            page.Post(new WorktreeCreated(m.RequestId, info.Repo, info.Path, info.Branch, info.Copied));
        }));
        router.On<WorktreeStatus>(m => Answer(m.RequestId, () => page.Post(
            new WorktreeState(m.RequestId, worktrees.Status(m.Repo ?? "", m.Path ?? "", m.Branch ?? "")))));
        router.On<WorktreeRemove>(m => Answer(m.RequestId, () =>
        {
            worktrees.Remove(m.Repo ?? "", m.Path ?? "", m.Branch ?? "", m.DeleteBranch, m.Force);
            page.Post(new WorktreeDone(m.RequestId));
        }));
    }

    /// <summary>
    /// Success is posted by the work itself, so only failures are handled here.
    /// </summary>
    private void Answer(string requestId, Action work) =>
        Task.Run(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                page.Post(new WorktreeFailed(requestId, ex.Message));
            }
        });
}
