using System.Windows;
using Braneto.Linux.Internal;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>The Windows program's start: a second start hands its folder to the running one and
/// ends; the first opens the window.</summary>
public partial class App : Application
{
    private static readonly TimeSpan HandOverTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Held while this is the running instance.</summary>
    private IDisposable? _claim;

    /// <summary>The folder the program was started in, or was asked to open.</summary>
    public static string StartFolder { get; private set; } = "";

    protected override void OnStartup(StartupEventArgs e)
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
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _claim?.Dispose();
        base.OnExit(e);
    }
}
