using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Whole-folder sync's page verbs: the status read, the three ways a folder gets in (turn on, join, sync now), reading the
/// code, rotating it, and turning off. And the pulse: every two minutes the folder syncs, and a settings change reports
/// through <see cref="ShareSoon"/> within seconds. Every answer carries the status; a rotation marks the fresh code; a failure
/// says what could not happen.
/// </summary>
internal sealed class SyncHandler : IMessageHandler, IDisposable
{
    private readonly PageChannel _page;
    private readonly HistorySync _sync;
    private readonly System.Threading.Timer _timer;

    // The pulse, the first one shortly after start, and how soon a local change follows.
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan First = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Soon = TimeSpan.FromSeconds(5);

    public SyncHandler(PageChannel page, HistorySync sync)
    {
        _page = page;
        _sync = sync;
        _timer = new Timer(_ => Tick(), null, First, Interval);
    }

    public void Register(MessageRouter router)
    {
        router.On<Messaging.FromPage.SyncStatus>(_ => Answer(() => null));
        router.On<SyncOn>(m => Answer(() =>
                                          {
                                              string code = _sync.TurnOn(m.Folder ?? "");
                                              _sync.SyncNow();
                                              return code;
                                          }));
        router.On<SyncJoin>(m => Answer(() =>
                                            {
                                                _sync.Join(m.Folder ?? "", m.Code ?? "");
                                                _sync.SyncNow();
                                                return null;
                                            }));
        router.On<SyncNow>(_ => Answer(() =>
                                           {
                                               _sync.SyncNow();
                                               return null;
                                           }));
        router.On<SyncCode>(_ => Answer(_sync.Code));
        router.On<SyncRotate>(_ => Answer(_sync.Rotate, rotated: true));
        router.On<SyncOff>(_ => Answer(() =>
                                           {
                                               _sync.TurnOff();
                                               return null;
                                           }));
    }

    /// <summary>
    /// A local change to a shared file reports within seconds instead of at the next pulse.
    /// </summary>
    public void ShareSoon() => _timer.Change(Soon, Interval);

    /// <summary>The periodic share; a failed one waits for the next pulse.</summary>
    private void Tick()
    {
        try
        {
            _sync.SyncNow();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is InvalidOperationException)
        {
        }
    }

    /// <summary>Runs the share and answers with the status, or with what could not happen.</summary>
    private void Answer(Func<string?> work, bool rotated = false) => Task.Run(() =>
    {
        string? code = null;
        string? error = null;

        try
        {
            code = work();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is System.Security.Cryptography.CryptographicException
                                  || e is InvalidOperationException)
        {
            error = e.Message;
        }

        _page.Post(new Messaging.ToPage.SyncStatus(_sync.Status(), code, rotated, error));
    });

    public void Dispose() => _timer.Dispose();
}
