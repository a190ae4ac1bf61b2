using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The Earlier view's window onto the saved terminal transcripts: writing each tab's
/// finished lines, searching and reading them back, moving and deleting them, and pruning
/// the record. The record is secret-bearing, so every write and read answers only while
/// the store is unlocked - a locked store turns an answer into an empty one.
/// </summary>
internal sealed class EarlierHandler(
    PageChannel page,
    ISettingsStore settings,
    Vault vault,
    EarlierOutput earlier,
    HistoryStore history) : IMessageHandler
{
    /// <summary>The saved history record's field naming the transcript behind each entry.</summary>
    public const string EntryField = "earlier";

    public void Register(MessageRouter router)
    {
        router.On<EarlierAdd>(add =>
        {
            if (!vault.IsLocked && add.Lines is { Length: > 0 })
            {
                Storage.Try(() => earlier.Append(add.Id, add.Lines, settings.Current.Session.RedactSecrets));
            }
        });

        router.On<EarlierSearch>(search => Task.Run(() =>
        {
            IReadOnlyList<EarlierHit> hits = [];

            Storage.Try(() => hits = vault.IsLocked ? [] : earlier.Search(search.Query ?? ""));

            page.Post(new EarlierFound(search.RequestId, hits));
        }));

        router.On<EarlierTail>(tail => Task.Run(() =>
        {
            IReadOnlyList<string> lines = [];

            Storage.Try(() => lines = vault.IsLocked ? [] : earlier.Tail(tail.Id, tail.Count));

            page.Post(new EarlierTailLines(tail.RequestId, lines));
        }));

        router.On<EarlierMove>(move => Storage.Try(() => earlier.Move(move.From, move.To)));
        router.On<EarlierDelete>(delete => Storage.Try(() => earlier.Delete(delete.Id)));
        router.On<EarlierKeep>(keep => Task.Run(() => Keep(keep.Ids ?? [])));
    }

    /// <summary>
    /// Keeps only the transcripts of the open tabs and of the entries within the saved
    /// history's window, then prunes the record to the history's number of days.
    /// </summary>
    private void Keep(string[] open)
    {
        if (vault.IsLocked)
        {
            return;
        }

        Storage.Try(() =>
        {
            var days = settings.Current.Session.HistoryDays;
            var ids = new HashSet<string>(open);

            using (var document = history.List(days))
            {
                foreach (var entry in document.RootElement.EnumerateArray())
                {
                    if (entry.TryGetProperty(EntryField, out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        ids.Add(id.GetString()!);
                    }
                }
            }

            earlier.KeepOnly(ids);
            earlier.Prune(days);
        });
    }
}
