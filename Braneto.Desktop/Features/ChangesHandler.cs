/*
 * Routes the page's change-tracking requests to the preview and store services and posts each
 * answer back over the page channel. The constructor wires events: a store change reposts the list
 * for that id, and a terminal restarting or closing makes the store forget it. Agent edits and
 * hooks are fed to the store with the settings current at that moment, and a save that turns
 * tracking off clears the store. Listing, preview, diff, resolve and search run on the thread
 * pool, while clear runs inline. Replies to preview, diff, resolve and search carry the page's
 * request id so the page can match them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Services.Storage;

namespace Braneto.Desktop.Features;

internal sealed class ChangesHandler : IMessageHandler
{
    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly ChangeStore _changes;
    private readonly ChangePreview _preview;

    public ChangesHandler(
        PageChannel page,
        ISettingsStore settings,
        ChangeStore changes,
        ChangePreview preview,
        TerminalSessions terminals,
        AgentMonitor agents)
    {
        _page = page;
        _settings = settings;
        _changes = changes;
        _preview = preview;

        // The list is rebuilt on the thread pool, not on the thread that raised Changed.
        changes.Changed += id => Task.Run(() => PostList(id));
        terminals.Restarting += changes.Forget;
        terminals.Closed += changes.Forget;
        agents.Edited += edit => changes.Edited(edit, settings.Current);
        agents.Hooked += e => changes.Hooked(e, settings.Current);
        settings.Saved += change =>
        {
            // Only an enabled-to-disabled transition clears; saving with tracking already off, or
            // switching it on, leaves stored changes alone.
            if (change.Previous.Changes.Enabled && !change.Current.Changes.Enabled)
                changes.Clear();
        };
    }

    public void Register(MessageRouter router)
    {
        router.On<Messaging.FromPage.ChangesList>(m => Task.Run(() => PostList(m.Id)));
        // Clear runs synchronously on the router's call, unlike the other handlers.
        router.On<ChangesClear>(m => _changes.Clear(m.Id, m.Path));
        router.On<ChangesGet>(m => Task.Run(() => Get(m.Id, m.RequestId, m.Path, m.Compare)));
        router.On<ChangesDiff>(m => Task.Run(() => Diff(m)));
        router.On<ChangesResolve>(m => Task.Run(() => Resolve(m)));
        router.On<ChangesSearch>(m => Task.Run(() => Search(m)));
    }

    private void PostList(string id) =>
        _page.Post(new Messaging.ToPage.ChangesList(id, _preview.List(id)));

    /// <summary>
    /// A blank path never reaches the preview and is answered as "No file to preview."; a null
    /// compare falls back to the saved default. Only file errors and ArgumentException become the
    /// posted error; other exceptions leave the task without a reply.
    /// </summary>
    private void Get(string id, string requestId, string path, string compare)
    {
        ChangeView? view = null;
        string? error;
        try
        {
            var settings = _settings.Current;
            view = string.IsNullOrWhiteSpace(path)
                ? null
                : _preview.Get(id, path, compare ?? settings.Changes.Compare, settings);
            error = view is null ? "No file to preview." : null;
        }
        catch (Exception ex) when (IsFileError(ex) || ex is ArgumentException)
        {
            error = ex.Message;
        }
        _page.Post(new ChangeContent(requestId, view, error));
    }

    private void Diff(ChangesDiff m)
    {
        // Null before or after text is diffed as an empty string rather than rejected.
        var result = LineDiff.Diff(m.Before ?? "", m.After ?? "");
        _page.Post(new ChangesDiffed(
            m.RequestId,
            result.Runs.Select(r => new[] { r.Kind, r.Count }).ToList(),
            result.Added,
            result.Removed));
    }

    private void Resolve(ChangesResolve m)
    {
        ResolvedPath resolved;
        try
        {
            // Blank text short-circuits to NotAPath; otherwise the tab's Cwd and then WsCwd are
            // offered as base directories.
            resolved = string.IsNullOrWhiteSpace(m.Text)
                ? ResolvedPath.NotAPath
                : _preview.Resolve(m.Id, m.Text!, m.Remote, [m.Cwd, m.WsCwd]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // A resolution failure of these types is reported as "not a path" rather than as an
            // error.
            resolved = ResolvedPath.NotAPath;
        }
        var (path, line, normalized, remote) = resolved;
        _page.Post(new ChangeResolved(m.RequestId, path, line, normalized, remote));
    }

    private void Search(ChangesSearch m)
    {
        // Starting from an empty list means a failed search still posts a well-formed hit list
        // alongside the error.
        IReadOnlyList<ChangeHit> hits = System.Array.Empty<ChangeHit>();
        string? error = null;
        try
        {
            hits = _preview.Search(m.Id, m.Query ?? "", _settings.Current);
        }
        catch (Exception ex) when (IsFileError(ex)) { error = ex.Message; }
        _page.Post(new ChangesFound(m.RequestId, hits, error));
    }
}
