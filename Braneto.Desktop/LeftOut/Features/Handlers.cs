/*
 * Connects messages from the page to storage, the history vault, the window and the script API.
 * HistoryHandler writes each save through Storage.Try and posts lists back. LastSnapshot asks for
 * one last snapshot at exit, and HistoryHandler calls its Arrived when a final snapshot is filed.
 * SecurityHandler changes the vault's locked state and then resends the boot data or the history.
 * WindowHandler forwards window, notification and link requests, and on Ready it tells PageApi.
 * PageApi holds back early activating "open" requests until then and matches the page's replies to
 * waiting calls by request id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;
using static Braneto.Shared.PipeTimeouts;

namespace Braneto.Desktop.Features;

/// <summary>Saves the workspace, the session snapshot and the history the page sends, and lists them back.</summary>
internal sealed partial class HistoryHandler(
    global::Braneto.Desktop.Services.PageChannel page, ISettingsStore settings, Braneto.Desktop.Security.Vault vault,
    WorkspaceStore workspaces, SessionSnapshot snapshot, HistoryStore history, CommandHistory commands, SyncHandler sync,
    LastSnapshot last) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        router.On<FromPage.StateSave>(m => Storage.Try(() => workspaces.Save(m.State)));

        router.On<FromPage.SnapshotSave>(m =>
        {
            // The redaction flag is read from the current settings on every save, so a settings
            // change applies to the next snapshot.
            Storage.Try(() => snapshot.Save(m.Snapshot, settings.Current.Session.RedactSecrets));
            // Arrived closes the window only after Request has been called, so a final save
            // arriving at any other time closes nothing.
            if (m.Final)
            {
                last.Arrived();
            }
        });

        router.On<FromPage.HistoryAdd>(m => Storage.Try(() => history.Add(m.Entry, settings.Current.Session.RedactSecrets)));

        router.On<FromPage.HistoryList>(_ => SendHistory());

        router.On<FromPage.HistoryCommand>(m =>
        {
            Storage.Try(() => commands.Add(m.Entry, settings.Current.Session.RedactSecrets));
            // Only command entries prompt a sync share; plain history entries and deletions do
            // not.
            sync.ShareSoon();
        });
        router.On<FromPage.HistoryCommands>(_ => SendCommands());

        router.On<FromPage.HistoryDelete>(m => Storage.Try(() => history.Delete(m.Id)));
        // Each store is cleared in its own Storage.Try call, then the history is resent so the
        // page shows the emptied list.
        router.On<FromPage.HistoryClear>(_ =>
        {
            Storage.Try(history.Clear);
            Storage.Try(commands.Clear);
            SendHistory();
        });
    }

    /// <summary>Sends the command list; it is empty while the vault is locked.</summary>
    private void SendCommands()
    {
        const string NoEntries = "[]";
        // json starts as an empty array, so Parse still gets valid JSON if the lambda throws
        // before it assigns.
        var json = NoEntries;
        // A locked vault yields the empty array without reading the store; otherwise the
        // HistoryDays setting is passed to List.
        Storage.Try(() => json = vault.IsLocked ? NoEntries : commands.List(settings.Current.Session.HistoryDays));
        page.Post(new ToPage.CommandList(JsonDocument.Parse(json).RootElement));
    }
}

/// <summary>Asks the page for a fresh <see cref="FromPage.SnapshotSave"/> when the app is going away (scrollback mode).</summary>
internal sealed class LastSnapshot(global::Braneto.Desktop.Services.PageChannel page, ISettingsStore settings, TerminalSessions terminals, IAppWindow window)
{
    /// <summary>True once the snapshot has been asked for.</summary>
    public bool Requested { get; private set; }

    /// <summary>An exit happens once, so the request happens once too.</summary>
    public bool Wanted => !Requested && settings.Current.Session.Restore == "scrollback" && !terminals.IsEmpty;

    public void Request()
    {
        // Requested is set before posting, so Wanted turns false and a second exit path won't ask
        // again.
        Requested = true;
        page.Post(new ToPage.SnapshotRequest());
    }

    /// <summary>The fresh save has been filed: close the window for real.</summary>
    public void Arrived()
    {
        // This guard keeps a final save that arrives without a prior Request from closing the
        // window.
        if (Requested)
        {
            window.CloseNow();
        }
    }
}

/// <summary>Unlocking history and handing over the recovery code.</summary>
internal sealed partial class SecurityHandler(
    global::Braneto.Desktop.Services.PageChannel page, Braneto.Desktop.Security.Vault vault, PageBoot boot, HistoryHandler history,
    CommandHistory commands, HistorySync sync) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        router.On<FromPage.SecurityRecover>(m => Guard(() =>
        {
            // Recovery is tried only while locked, and a null code is sent as an empty string; an
            // unlocked vault gets the same error message.
            if (vault.IsLocked && vault.TryRecover(m.Code ?? ""))
            {
                boot.SendAsync();
            }
            else
            {
                page.Post(new ToPage.SecurityError("That recovery code doesn't unlock this history."));
            }
        }));

        router.On<FromPage.SecurityStartFresh>(fresh => Guard(() =>
        {
            // When the vault is unlocked the message is ignored; when locked, the vault, the
            // command history and the sync state are reset before boot is resent.
            if (vault.IsLocked)
            {
                vault.StartFresh();
                commands.Reset();
                sync.Reset();
                boot.SendAsync();
            }
        }));

        router.On<FromPage.SecuritySaved>(_ => Guard(vault.ConfirmCodeSaved));

        // A locked vault answers with a null code rather than an error.
        router.On<FromPage.SecurityCode>(_ => Guard(() => page.Post(new ToPage.RecoveryCode(vault.IsLocked ? null : vault.RecoveryCode()))));

        router.On<FromPage.SecurityRegenerate>(_ => Guard(() => page.Post(new ToPage.RegeneratedCode(vault.RegenerateRecoveryCode()))));

        router.On<FromPage.SecurityRestore>(m => Guard(() =>
        {
            // The page is told how many archives were restored and how many remain, and the
            // history is resent only when at least one was restored.
            var taken = vault.RestoreArchives(m.Code ?? "");
            page.Post(new ToPage.SecurityRestored(taken, vault.Archives.Count));
            if (taken > 0)
            {
                history.SendHistory();
            }
        }));
    }
}

/// <summary>Window actions, notifications, links and folder picking the page asks for.</summary>
internal sealed class WindowHandler : IMessageHandler
{
    private const string FolderPickerTitle = "Choose the folder new terminals start in";

    private static readonly string[] WebSchemes = [Uri.UriSchemeHttp, Uri.UriSchemeHttps];

    private readonly global::Braneto.Desktop.Services.PageChannel _page;
    private readonly IAppWindow _window;
    private readonly IFileDialogs _dialogs;
    private readonly IDesktopShell _desktop;
    private readonly INotifier _notifier;
    private readonly PageApi _api;
    private readonly TmuxClients _tmux;
    private readonly QuitGate _quit;

    public WindowHandler(
        global::Braneto.Desktop.Services.PageChannel page, IAppWindow window, IFileDialogs dialogs, IDesktopShell desktop, INotifier notifier,
        PageApi api, TmuxClients tmux, QuitGate quit)
    {
        _page = page;
        _window = window;
        _dialogs = dialogs;
        _desktop = desktop;
        _notifier = notifier;
        _api = api;
        _tmux = tmux;
        _quit = quit;
        // This subscription lasts as long as the notifier: a click raises the window and focuses
        // the terminal the notification came from.
        notifier.Clicked += terminal =>
        {
            window.BringToFront();
            page.Post(new ToPage.FocusTerminal(terminal));
        };
    }

    public void Register(MessageRouter router)
    {
        router.On<FromPage.Window>(_window.Act);

        router.On<FromPage.Ready>(_ => Ready());

        router.On<FromPage.QuitAnswer>(m =>
        {
            // "asking" means the page is putting a question to the user, so the window is raised
            // before QuitGate gets the answer.
            if (m.Answer == "asking")
            {
                _window.BringToFront();
            }
            _quit.Answer(m.Answer);
        });

        router.On<FromPage.PageError>(m => Console.Error.WriteLine($"braneto page: {m.Message} ({m.Where})"));

        // A missing title falls back to the app name and a missing body to an empty string.
        router.On<FromPage.Notify>(m => _notifier.Notify(m.Id, m.Title ?? "Braneto", m.Body ?? ""));
        router.On<FromPage.NotifyWithdraw>(m => _notifier.Withdraw(m.Id));
        router.On<FromPage.Badge>(m => _window.ShowBadge(m.Count));

        router.On<FromPage.OpenUrl>(m =>
        {
            // http(s) only.
            if (Uri.TryCreate(m.Url, UriKind.Absolute, out var uri) && WebSchemes.Contains(uri.Scheme))
            {
                _desktop.OpenUrl(uri);
            }
        });
        router.On<FromPage.OpenPath>(m => _desktop.ShowPath(m.Path));
        router.On<FromPage.DataDirOpen>(_ => _desktop.OpenFolder(AppPaths.DataDirectory));

        // The request id goes back with the picked folder so the page can match the answer to its
        // own request.
        router.On<FromPage.PickFolder>(m => PickFolderAsync(m.RequestId, m.Initial));
    }

    private void Ready()
    {
        // tmux clients are stopped first, and the API is told last, so queued requests reach a
        // page that is already marked ready.
        _tmux.StopAll();
        _window.PageReady();
        _api.PageReady();
    }

    private async Task PickFolderAsync(string requestId, string initial)
    {
        var picked = await _dialogs.PickFolderAsync(FolderPickerTitle, AppPaths.ResolveWorkingDirectory(initial)).ConfigureAwait(false);
        _page.Post(new ToPage.FolderPicked(requestId, picked));
    }
}

/// <summary>
/// Requests from scripts and agents: most are handed to the page and the reply comes back
/// through it. A few are answered here without asking it.
/// </summary>
internal sealed class PageApi(global::Braneto.Desktop.Services.PageChannel page, ISettingsStore settings, IAppWindow window, Braneto.Desktop.Security.Vault vault, CommandHistory commands)
    : IMessageHandler
{
    /// <summary>How long a plain page method gets.</summary>
    private static readonly TimeSpan PageWait = TimeSpan.FromSeconds(5);

    /// <summary>Typing and waiting get the script's own wait, less a margin.</summary>
    private static readonly TimeSpan TypingWait = ApiWaiting - TimeSpan.FromSeconds(5);

    /// <summary>The methods the page answers.</summary>
    private static readonly string[] PageMethods = ["list", "state", "status", "open", "send", "snippets", "snippet", "read", "wait"];

    /// <summary>The methods whose terminal output is cleaned up for the agent.</summary>
    private static readonly string[] OutputMethods = ["read", "wait"];

    /// <summary>
    /// Calls waiting for a page reply, keyed by request id; an entry exists only between posting
    /// the call and the reply or the timeout.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FromPage.ApiResult>> _calls = new();
    /// <summary>
    /// Set once by PageReady; volatile so HandleAsync, which may run on other threads, sees the
    /// change.
    /// </summary>
    private volatile bool _pageReady;
    /// <summary>
    /// Activating "open" requests that came before the page was ready, replayed in arrival order by
    /// PageReady.
    /// </summary>
    private readonly ConcurrentQueue<JsonObject> _early = new();

    public void Register(MessageRouter router) =>
        router.On<FromPage.ApiResult>(m =>
        {
            // Replies with no id, or whose caller has already timed out and been removed, are
            // dropped.
            if (m.RequestId is { } id && _calls.TryRemove(id, out var waiting))
            {
                waiting.TrySetResult(m);
            }
        });

    public void PageReady()
    {
        _pageReady = true;
        // The start folder's open is sent before any queued requests.
        if (window.StartFolder is { } cwd)
        {
            // Launched from a folder: open onto it (reusing a tab that already is there).
            _ = HandleAsync(new JsonObject { ["api"] = "open", ["cwd"] = cwd, ["reuse"] = true });
        }
        while (_early.TryDequeue(out var request))
        {
            // Replies to replayed requests are discarded; the callers were already answered with
            // "queued".
            _ = HandleAsync(request);
        }
    }

    public async Task<JsonObject> HandleAsync(JsonObject request)
    {
        // The request must carry an "api" member; otherwise ToString is called on null and this
        // throws.
        var api = request["api"]!.ToString();
        // Only a JSON literal true counts: "true" as a string, or 1, leaves activate false.
        var activate = request["activate"] is { } a && a.GetValueKind() == JsonValueKind.True;
        var current = settings.Current;
        switch (api)
        {
            case "activate":
                window.BringToFront();
                return Reply(null);
            // Only an activating open is queued before Ready; other methods go to the page anyway.
            case "open" when !_pageReady && activate:
                _early.Enqueue(request);
                window.BringToFront();
                return Reply(new JsonObject { ["queued"] = true });
            case "capabilities":
                return Reply(new JsonObject { ["allowInput"] = current.Agents.ApiAllowInput });
            case "history":
                // History is answered here from the command store, never from the page.
                return vault.IsLocked ? Fail("History is locked.") : Reply(ApiHistory.Search(commands.List(current.Session.HistoryDays), request));
        }
        // The typing permission is checked before the method list, so a typing method is refused
        // even when the page would answer it.
        if (ApiMethods.Typing.Contains(api) && !current.Agents.ApiAllowInput)
        {
            return Fail("Typing into terminals from scripts and agents is off. Turn it on in Braneto: Settings › Terminal › Let scripts and agents type.");
        }
        if (!PageMethods.Contains(api))
        {
            return Fail($"Unknown method {api}.");
        }
        try
        {
            // Typing methods and "wait" get TypingWait; every other page method gets five seconds.
            var wait = ApiMethods.Typing.Contains(api) || api == "wait" ? TypingWait : PageWait;
            // The request is deep-cloned so the caller's object is not attached as a child of the
            // new call object.
            var result = await AskPageAsync("api", new JsonObject { [CallFields.Method] = api, [CallFields.Args] = request.DeepClone() }, wait).ConfigureAwait(false);
            if (OutputMethods.Contains(api))
            {
                result = TerminalOutput.ForAgent(result);
            }
            // The window is raised only after the page has answered without error.
            if (api == "open" && activate)
            {
                window.BringToFront();
            }
            return Reply(result);
        }
        catch (InvalidOperationException e)
        {
            return Fail(e.Message);
        }
    }

    /// <summary>Asks the page a question and waits for its <see cref="FromPage.ApiResult"/>.</summary>
    /// <param name="wait">How long to wait; a terminal wait asks the page to go and look, so it gets longer than a plain method.</param>
    public async Task<JsonNode?> AskPageAsync(string type, JsonObject fields, TimeSpan? wait = null)
    {
        var requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so TrySetResult in the router handler doesn't run this
        // method's remaining code inline.
        var answer = new TaskCompletionSource<FromPage.ApiResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is registered before posting, so a reply that comes back quickly still finds
        // its entry.
        _calls[requestId] = answer;
        page.PostJson(new ToPage.PageCall(type, requestId, fields).Json());
        var finished = await Task.WhenAny(answer.Task, Task.Delay(wait ?? PageWait)).ConfigureAwait(false);
        // The entry is removed whether the reply or the delay finished first, so a late reply is
        // dropped.
        _calls.TryRemove(requestId, out _);
        if (finished != answer.Task)
        {
            throw new InvalidOperationException("Braneto's window didn't answer.");
        }
        var result = answer.Task.Result;
        // An empty error string counts as success; the result is reparsed from raw JSON into a
        // JsonNode, and a missing result gives null.
        return result.Error is { Length: > 0 } problem
            ? throw new InvalidOperationException(problem)
            : result.Result is { } value ? JsonNode.Parse(value.GetRawText()) : null;
    }

    /// <summary>
    /// Every API answer has this shape: ok true with a result, or ok false with an error message.
    /// </summary>
    internal static JsonObject Reply(JsonNode? result) => new() { ["ok"] = true, ["result"] = result };
    internal static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };

    public static class CallFields
    {
        public const string Method = "method";
        public const string Args = "args";
    }
}
