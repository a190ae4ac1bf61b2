using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The updates part of Settings: checking the signed manifest for a newer version, downloading its package for this
/// machine with progress (which Cancel stops), and handing it to the platform's installer. Every step ends with the whole
/// state sent as <see cref="ToPage.UpdateStatus"/>, so the page only ever draws the last one it got.
/// </summary>
/// <remarks>
/// An installer that ends the shells the host keeps (<see cref="IUpdateInstaller.EndsKeptShells"/>) runs only once the
/// page has said so (<see cref="ToPage.UpdateAvailable.EndsShells"/>), with an idle host stopped first so it doesn't
/// stand in Setup's way. Once Setup has started, the app closes so its files can be replaced.
/// </remarks>
internal sealed class UpdateHandler(PageChannel page, UpdateDownload download, IUpdateInstaller installer, IAppWindow window)
    : IMessageHandler
{
    private const int Done = 100;

    // The package a machine takes: the Windows installer, or the .deb everywhere else (the installer the platforms register
    // says the same).
    private static readonly bool Linux = !OperatingSystem.IsWindows();

    private readonly Lock _gate = new();
    private long? _checkedAt;
    private bool _failed;
    private UpdateManifest? _available;
    private UpdatePackage? _package;
    private bool _endsShells;
    private ToPage.UpdateProgress? _progress;
    private CancellationTokenSource? _downloading;
    private string? _file;

    public void Register(MessageRouter router)
    {
        router.On<FromPage.CheckForUpdates>(_ => CheckAsync());
        router.On<FromPage.AskUpdateStatus>(_ => Send());
        router.On<FromPage.DownloadUpdate>(_ => DownloadAsync());
        router.On<FromPage.CancelUpdate>(_ =>
        {
            using (_gate.EnterScope())
            {
                _downloading?.Cancel();
            }
        });
        router.On<FromPage.InstallUpdate>(_ => InstallAsync());
    }

    /// <summary>Asks the manifest again. A manifest that can't be had or doesn't check out is a failed check, not an update.</summary>
    private async Task CheckAsync()
    {
        page.Post(new ToPage.UpdateChecking());

        var manifest = await UpdateCheck.FetchAsync().ConfigureAwait(false);
        var newer = manifest is not null && UpdateCheck.IsNewer(manifest.Version, AppVersion.Current) ? manifest : null;
        var endsShells = newer is not null && installer.EndsKeptShells && await Task.Run(HostClient.HasKeptShells).ConfigureAwait(false);

        using (_gate.EnterScope())
        {
            _checkedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _failed = manifest is null;
            _endsShells = endsShells;

            // A different version (or none) makes what was downloaded for the last one worthless.
            if (newer?.Version != _available?.Version)
            {
                _downloading?.Cancel();
                _progress = null;
                _file = null;
            }

            _available = newer;
            _package = newer is null ? null : UpdateCheck.Package(newer, Linux);
        }

        Send();
    }

    private async Task DownloadAsync()
    {
        UpdatePackage package;
        CancellationTokenSource cancel;

        using (_gate.EnterScope())
        {
            if (_package is null || _downloading is not null)
            {
                return;
            }

            package = _package;
            _downloading = cancel = new CancellationTokenSource();
            _file = null;
            _progress = Progress(UpdateStates.Downloading, 0);
        }

        Send();

        try
        {
            var file = await download.DownloadAsync(package, new DirectProgress(Downloaded), cancel.Token).ConfigureAwait(false);

            Set(Progress(UpdateStates.Ready, Done), file);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Cancelled: back to offering it.
            Set(null, null);
        }
        catch (OperationCanceledException)
        {
            Set(Progress(UpdateStates.Failed, 0, "The download took too long and was stopped."), null);
        }
        catch (Exception e) when (e is UpdateDownloadException || Storage.IsFileError(e))
        {
            Set(Progress(UpdateStates.Failed, 0, e.Message), null);
        }
        finally
        {
            using (_gate.EnterScope())
            {
                _downloading = null;
            }

            cancel.Dispose();
        }

        Send();
    }

    private void Downloaded(int percent)
    {
        using (_gate.EnterScope())
        {
            if (_progress?.State != UpdateStates.Downloading)
            {
                return;
            }

            _progress = Progress(UpdateStates.Downloading, percent);
        }

        Send();
    }

    private async Task InstallAsync()
    {
        string file;
        UpdatePackage package;
        bool warned;

        using (_gate.EnterScope())
        {
            if (_progress?.State != UpdateStates.Ready || _file is null || _package is null)
            {
                return;
            }

            file = _file;
            package = _package;
            warned = _endsShells;
            _progress = Progress(UpdateStates.Installing, Done);
        }

        Send();

        if (installer.EndsKeptShells)
        {
            // Shells kept since the check that the page didn't warn about: it warns now, and the next Install goes ahead.
            if (!warned && await Task.Run(HostClient.HasKeptShells).ConfigureAwait(false))
            {
                using (_gate.EnterScope())
                {
                    _endsShells = true;
                    _progress = Progress(UpdateStates.Ready, Done);
                }

                Send();
                return;
            }

            await Task.Run(HostClient.StopIdleHost).ConfigureAwait(false);
        }

        // The file on disk decides, not the download that made it: it may have been changed since.
        var result = UpdateDownload.IsIntact(file, package.Sha256)
            ? await installer.InstallAsync(file, CancellationToken.None).ConfigureAwait(false)
            : UpdateInstallResult.Failed("The download didn't match the update, so it wasn't run.");

        using (_gate.EnterScope())
        {
            _progress = result switch
            {
                { Started: true } => Progress(UpdateStates.Installing, Done),
                { Command: { } command } => Progress(UpdateStates.ByHand, Done, command: command),
                _ => Progress(UpdateStates.Failed, 0, result.Error ?? "Setup didn't start."),
            };
        }

        Send();

        if (result.Started)
        {
            window.CloseNow();
        }
    }

    private void Set(ToPage.UpdateProgress? progress, string? file)
    {
        using (_gate.EnterScope())
        {
            _progress = progress;
            _file = file;
        }
    }

    private void Send()
    {
        ToPage.UpdateStatus status;

        using (_gate.EnterScope())
        {
            status = new ToPage.UpdateStatus(AppVersion.Current, _checkedAt, _failed,
                _available is { } m
                    ? new ToPage.UpdateAvailable(m.Version, m.Date ?? "", m.Notes ?? "", _package is not null, _endsShells, Linux)
                    : null,
                _progress);
        }

        page.Post(status);
    }

    private static ToPage.UpdateProgress Progress(string state, int percent, string message = "", string command = "") =>
        new(state, percent, message, command);
}
