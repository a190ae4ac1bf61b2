using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Photino.NET;
using Braneto.App;
using Braneto.Desktop;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Linux.Internal;
using Braneto.Shared;

namespace Braneto.Linux;

/// <summary>Desktop that runs on Linux and macOS.</summary>
internal static class Program
{
    private static readonly TimeSpan HandOverTimeout = TimeSpan.FromSeconds(30);

    [STAThread]
    private static int Main(string[] args)
    {
        CrashLog.Install("crash.log");
        var folder = OpenFolder.Argument(args);
        using var claim = OpenFolder.ClaimInstance(out var first);
        if (!first && OpenFolder.TryForward(folder, HandOverTimeout))
            return 0;
        PipeFiles.ClearDead();
        var window = new LinuxWindow();
        PhotinoPlatform platform;
        IServiceCollection services;
        if (OperatingSystem.IsMacOS())
        {
            // The menu bar reads the name at construction, before any window.
            MacAppName.Set($"Braneto {AppVersion.Current}");
            services = MacServices(window, folder, out platform);
        }
        else if (OperatingSystem.IsLinux())
        {
            services = LinuxServices(window, folder, out platform);
        }
        else
        {
            throw new PlatformNotSupportedException("This build of Braneto runs on Linux and macOS.");
        }

        using var provider = services.BuildServiceProvider();
        OpenFolder.NamePipe(provider);
        var settings = provider.GetRequiredService<ISettingsStore>();
        window.SetZoom(settings.Current.Interface.Zoom);
        // A zoom change saved from the settings has to reach the window as well.
        settings.Saved += _ => window.SetZoom(settings.Current.Interface.Zoom);
        if (OperatingSystem.IsLinux() && settings.Current.Interface.RunAsX11)
            GtkWindow.UseX11();
        window.Run(platform, provider.GetRequiredService<WindowTheme>(),
            provider.GetRequiredService<PageChannel>(), provider.GetRequiredService<PageHost>(),
            provider.GetRequiredService<QuitGate>());
        return 0;
    }

    [SupportedOSPlatform("linux")]
    private static IServiceCollection LinuxServices(
        LinuxWindow window, string folder, out PhotinoPlatform platform)
    {
        GtkWindow.SetProgramName("braneto", "Braneto");

        // The platform's output goes to the page through the window.
        platform = new LinuxPlatform(window.Send, folder);
        return new ServiceCollection()
            .AddBraneto()
            .AddPlatform(platform)
            .AddSingleton<ICredentialStore, LinuxKeyringStore>()
            .AddSingleton<IClipboardWatch, LinuxClipboard>()
            .AddSingleton<IFontCatalog, LinuxFonts>()
            .AddSingleton<IAudioOutputs, LinuxAudio>()
            .AddSingleton<IUpdateInstaller, LinuxUpdateInstaller>();
    }

    /// <summary>
    /// The Mac composition. The keychain holds the passwords.
    /// </summary>
    [SupportedOSPlatform("macos")]
    private static IServiceCollection MacServices(
        LinuxWindow window, string folder, out PhotinoPlatform platform)
    {
        platform = new MacPlatform(window.Send, folder, new ProcessRunner());

        // The pasteboard is NSPasteboard, and AppKit does not let a second thread near it;
        // every touch of it has to come back to the window thread.
        Action<Action> onWindowThread = platform.OnWindowThread;

        return new ServiceCollection()
            .AddBraneto()
            .AddPlatform(platform)
            .AddSingleton<ICredentialStore, MacKeychainStore>()
            .AddSingleton<IClipboardWatch>(new MacClipboard(onWindowThread))
            .AddSingleton<IFontCatalog, MacFonts>()
            .AddSingleton<IAudioOutputs, MacAudio>()
            .AddSingleton<IUpdateInstaller, LinuxUpdateInstaller>();
    }
}
