using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>Everything that reads or writes what was saved before this launch: the old states, the snapshot, and the two histories.</summary>
internal sealed partial class HistoryHandler : IMessageHandler
{
    // What a lock that found nothing to show answers a list query with: the page's own empty
    // state, read off a fresh install the same way.
    private const string NoEntries = "[]";

    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly Vault _vault;
    private readonly WorkspaceStore _workspaces;
    private readonly SessionSnapshot _snapshot;
    private readonly HistoryStore _history;
    private readonly CommandHistory _commands;
    private readonly PromptHistory _prompts;
    private readonly SyncHandler _sync;
    private readonly LastSnapshot _last;
    // Snapshot writes serialise on one task: the text is several megabytes, and writing the same
    // window's shape twice off two message threads could land them out of order.
    private Task _snapshotWrite;

    public HistoryHandler(
        PageChannel page, ISettingsStore settings, Vault vault, WorkspaceStore workspaces,
        SessionSnapshot snapshot, HistoryStore history, CommandHistory commands, PromptHistory prompts,
        SyncHandler sync, LastSnapshot last)
    {
        _page = page; _settings = settings; _vault = vault; _workspaces = workspaces;
        _snapshot = snapshot; _history = history; _commands = commands; _prompts = prompts;
        _sync = sync; _last = last;
        _snapshotWrite = Task.CompletedTask;
    }

    private async Task SaveSnapshotAsync(Task before, JsonElement saved, bool redact, bool final)
    {
        await before.ConfigureAwait(false);
        await Task.Run(() => Storage.Try(() => _snapshot.Save(saved, redact))).ConfigureAwait(false);
        // Only the window's own final save answers the request: a regular snapshot arriving by
        // luck would otherwise close the window over grid state that was never flushed.
        if (final)
        {
            _last.Arrived();
        }
    }

    public void Register(MessageRouter router)
    {
        router.On<StateSave>(m => Storage.Try(() => _workspaces.Save(m.State)));
        router.On<SnapshotSave>(m =>
            _snapshotWrite = SaveSnapshotAsync(_snapshotWrite, m.Snapshot.Clone(), _settings.Current.Session.RedactSecrets, m.Final));

        router.On<HistoryAdd>(m => Storage.Try(() => _history.Add(m.Entry, _settings.Current.Session.RedactSecrets)));
        router.On<HistoryList>(_ => SendHistory());
        router.On<HistoryCommand>(m =>
        {
            Storage.Try(() => _commands.Add(m.Entry, _settings.Current.Session.RedactSecrets));
            _sync.ShareSoon();
        });
        router.On<HistoryCommands>(_ => SendCommands());
        router.On<HistoryDelete>(m => Storage.Try(() => _history.Delete(m.Id)));
        router.On<HistoryClear>(_ =>
        {
            Storage.Try(_history.Clear);
            Storage.Try(_commands.Clear);
            // Prompts feed the same suggestions command history does, so one clear empties both.
            Storage.Try(_prompts.Clear);
            SendHistory();
        });
    }

    private void SendCommands()
    {
        string json = NoEntries;
        Storage.Try(() => json = _vault.IsLocked ? NoEntries : _commands.List(_settings.Current.Session.HistoryDays));
        _page.Post(new CommandList(JsonElement.Parse(json)));
    }
}
