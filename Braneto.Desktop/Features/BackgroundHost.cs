using System.IO.Pipes;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The connection to the background shell host, reached over a fixed pipe name while
/// background shells are enabled in the settings.
/// </summary>
internal sealed class BackgroundHost : IDisposable
{
    private const string FixedPipeName = "braneto-main";
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(8);

    private readonly ISettingsStore _settings;
    private readonly string? _windowPipe;
    private Task<HostClient?> _host;

    // Kept off the startup path: the connection is made on a worker thread.
    /// <param name="windowPipe">The window's own pipe while background shells are off; null is its process's.</param>
    public BackgroundHost(ISettingsStore settings, string? windowPipe = null)
    {
        _settings = settings;
        _windowPipe = windowPipe;
        _host = settings.Current.Session.BackgroundShells
            ? Task.Run(HostClient.Connect)
            : Task.FromResult<HostClient?>(null);
    }

    public string? PipeName => _settings.Current.Session.BackgroundShells ? FixedPipeName : _windowPipe;

    /// <summary>
    /// The connected host; a finished connection that is missing or no longer connected
    /// is replaced once, waiting up to <see cref="ConnectWait"/> for the new one.
    /// </summary>
    public HostClient? Current()
    {
        if (!_settings.Current.Session.BackgroundShells)
            return null;
        if (_host.IsCompletedSuccessfully && _host.Result is { IsConnected: true } healthy)
            return healthy;
        if (_host.IsCompleted)
            _host = Task.Run(HostClient.Connect);
        return _host.Wait(ConnectWait) ? _host.Result : null;
    }

    public async Task<string[]> LiveSessionsAsync()
    {
        var host = await _host.ConfigureAwait(false);
        return host?.Running.Where(s => s.Value.Alive).Select(s => s.Key).ToArray() ?? [];
    }

    /// <summary>True if a host was reached and told to shut down.</summary>
    public bool ShutDown()
    {
        if (!_host.IsCompletedSuccessfully || _host.Result is not { } host)
            return false;
        host.Shutdown();
        return true;
    }

    public void Dispose()
    {
        if (_host.IsCompletedSuccessfully)
            _host.Result?.Dispose();
    }
}
