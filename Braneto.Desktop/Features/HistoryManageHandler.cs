using System.Linq;
using System.IO;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The History's housekeeping: counts and sizes, deleting what is ticked (or a dry
/// run of it), and the one-zip export. The history can hold the secrets of a closed
/// terminal, so while the vault is locked none of it reaches the page.
/// </summary>
internal sealed class HistoryManageHandler(PageChannel page, Vault vault, HistoryManager history,
                                           IFileDialogs dialogs, HistoryWatch watch) : IMessageHandler
{
  private const string Locked = "History is locked.";

  public void Register(MessageRouter router)
  {
    router.On<HistoryStatsRequest>(async m =>
      await Task.Run(() =>
      {
        HistoryStats stats = null;
        Storage.Try(() => stats = vault.IsLocked ? null : history.Stats(m.Open ?? Array.Empty<string>()));
        page.Post(new HistoryStatsResult(m.RequestId, stats));
      }));

    router.On<HistoryRemove>(async m =>
      await Task.Run(() =>
      {
        HistoryRemoval result = null;
        Storage.Try(() => result = vault.IsLocked || m.Plan is null ? null : history.Remove(m.Plan, m.DryRun));
        page.Post(new HistoryRemoved(m.RequestId, result, m.DryRun));
        if (!m.DryRun) watch.Check(); // back under the limit says so again later
      }));

    router.On<HistoryExport>(async m =>
    {
      if (vault.IsLocked) { page.Post(new HistoryExported(m.RequestId, null, Locked)); return; }

      var file = await dialogs.PickZipToSaveAsync($"braneto-history-{DateTime.Now:yyyy-MM-dd}.zip").ConfigureAwait(false);
      if (file is null) { page.Post(new HistoryExported(m.RequestId, null, null)); return; } // cancelled

      string error = null;
      await Task.Run(() =>
      {
        try
        {
          var names = (m.Open ?? Array.Empty<HistoryOpenTerminal>())
            .GroupBy(o => o.Id)
            .ToDictionary(g => g.Key, g => g.First().Name); // a duplicated id can't break export
          history.Export(file, names);
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is InvalidDataException) { error = e.Message; }
      }).ConfigureAwait(false);
      page.Post(new HistoryExported(m.RequestId, error is null ? file : null, error));
    });
  }
}
