using System.Text.Json;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

internal sealed partial class HistoryHandler
{
    /// <summary>Posts the closed tabs kept within the history window, newest first; none while the vault is locked.</summary>
    public void SendHistory()
    {
        JsonDocument? list = null;
        Storage.Try(() => list = _vault.IsLocked ? null : _history.List(_settings.Current.Session.HistoryDays));
        using (list)
        {
            _page.Post(new History(list?.RootElement ?? JsonElement.Parse(NoEntries)));
        }
    }
}
