using System.Diagnostics;
using System.Windows;
using Braneto.Linux.Internal;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>The Windows program's start: a second start hands its folder to the running one and
/// ends; the first asks once whether there's a newer version, then opens the window.</summary>
public partial class App : Application
{
    private static readonly TimeSpan HandOverTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Held while this is the running instance.</summary>
    private IDisposable? _claim;

    /// <summary>The folder the program was started in, or was asked to open.</summary>
    public static string StartFolder { get; private set; } = "";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashLog.Install("crash.log");
        StartFolder = OpenFolder.Argument(e.Args);
        _claim = OpenFolder.ClaimInstance(out var first);
        if (!first && OpenFolder.TryForward(StartFolder, HandOverTimeout))
        {
            Shutdown();
            return;
        }
        var update = new StartupUpdateWindow();
        if (await new StartupUpdateGate(UpdateParts(), update).RunAsync())
        {
            Shutdown();
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
        update.Close();
    }

    /// <summary>What the startup update check works with: this program's folder and version, the signed manifest and
    /// its Windows package, the download and its hash, the background host, this program's other instances, and Setup.</summary>
    private static StartupUpdateParts UpdateParts()
    {
        var download = UpdateDownload.Create();
        var installer = new WindowsUpdateInstaller();
        return new StartupUpdateParts(
            AppContext.BaseDirectory,
            AppVersion.Current,
            UpdateCheck.FetchAsync,
            manifest => UpdateCheck.Package(manifest, linux: false),
            download.DownloadAsync,
            UpdateDownload.IsIntact,
            HostClient.HasKeptShells,
            () => Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1,
            HostClient.StopIdleHost,
            file => installer.InstallAsync(file, CancellationToken.None),
            () => DateTimeOffset.Now,
            Task.Delay);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _claim?.Dispose();
        base.OnExit(e);
    }
}
