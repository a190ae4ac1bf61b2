using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The desktop app's connection to the background host - the process we spawn that owns the
/// terminal sessions when background shells are on. Off, this returns nothing and every session
/// stays inside the app, exactly as it always has.
/// </summary>
internal sealed class BackgroundHost : IDisposable
{
    /// <summary>
    /// The name every BackgroundHost.exe listens on - one host per user, with this fixed and
    /// returned by PipeName, it can't drift from the one the desktop app connects to.
    /// </summary>
    private const string FixedPipeName = "braneto-main";

    /// <summary>How long Current waits for the background host to answer.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(8);

    private readonly ISettingsStore _settings;

    /// <summary>
    /// Connecting starts the host if it isn't already running, which takes a moment - so the
    /// desktop app does this once, early, in the background, and the first terminal that wants a
    /// session just waits (briefly at most) for the answer.
    /// </summary>
    private Task<HostClient> _host;

    public BackgroundHost(ISettingsStore settings)
    {
        _settings = settings;
        // Read once here; when off, a finished null task stands in, so LiveSessionsAsync yields
        // empty and a later switch-on lets Current start connecting.
        _host = settings.Current.Session.BackgroundShells ? Task.Run(HostClient.Connect) : Task.FromResult<HostClient>(null);
    }

    /// <summary>The pipe name to hand to Session, or null while background shells are off.</summary>
    public string PipeName => _settings.Current.Session.BackgroundShells ? FixedPipeName : null;

    /// <summary>
    /// The connection to the background host, or null if background shells are off or it can't be
    /// reached right now - in which case the terminal just runs its session in-process instead.
    /// Blocks (briefly, at most) on the very first call while the host starts up.
    /// </summary>
    public HostClient Current()
    {
        if (!_settings.Current.Session.BackgroundShells) return null;

        // A connection that dropped (the host was stopped or crashed) is worth reconnecting,
        // rather than staying with a dead one for the rest of the app's run.
        if (_host.IsCompletedSuccessfully && _host.Result is { IsConnected: true } connected) return connected;
        // Reaching here, a finished attempt failed, returned null or dropped, so it is replaced;
        // one still in progress is kept and waited on.
        if (_host.IsCompleted) _host = Task.Run(HostClient.Connect);

        // On timeout the attempt keeps running, and the next call waits on it rather than starting
        // another.
        return _host.Wait(ConnectWait) ? _host.Result : null;
    }

    /// <summary>
    /// The sessions already running in the background host - empty when there is no host to
    /// ask, because background shells are off.
    /// </summary>
    public async Task<string[]> LiveSessionsAsync() =>
        (await _host.ConfigureAwait(false))?.Running.Where(s => s.Value.live).Select(s => s.Key).ToArray() ?? [];

    /// <summary>
    /// Asks the running background host to stop. False when it wasn't running at all.
    /// </summary>
    public bool ShutDown()
    {
        // A connect still in progress counts as not running; this never blocks on it.
        if (_host.IsCompletedSuccessfully && _host.Result is { } running) { running.Shutdown(); return true; }
        return false;
    }

    public void Dispose()
    {
        // A connect still in flight is not awaited.
        if (_host.IsCompletedSuccessfully) _host.Result?.Dispose();
    }
}
