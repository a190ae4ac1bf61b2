using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Watches the history's size: when it grows past the Settings limit the app says
/// so once, checking a minute after start and then every hour.
/// </summary>
internal sealed class HistoryWatch(PageChannel page, ISettingsStore settings, Vault vault,
                                   HistoryManager history) : IStartable, IDisposable
{
  private const long BytesPerGb = 1 << 30;

  private static readonly TimeSpan First = TimeSpan.FromMinutes(1);
  private static readonly TimeSpan Every = TimeSpan.FromHours(1);

  private Timer _timer;
  private bool _said;

  public void Start() => _timer = new Timer(_ => Check(), null, First, Every);

  public void Check()
  {
    var session = settings.Current.Session;
    if (!session.HistoryWarn || vault.IsLocked) return;

    long bytes = 0;
    Storage.Try(() => bytes = history.TotalBytes());
    var limit = session.HistoryWarnGb * BytesPerGb;
    if (bytes <= limit) { _said = false; return; }

    if (!_said)
    {
      _said = true; // once per crossing: a timer the user ignores does not repeat
      page.Post(new HistoryOverLimit(bytes, limit));
    }
  }

  public void Dispose() => _timer?.Dispose();
}
