using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>"I need a settings object", "save these settings", "rescan the shells", "list the plugins", "open the plugins folder".</summary>
internal sealed class SettingsHandler : IMessageHandler
{
    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly PageBoot _boot;
    private readonly ProfileCatalog _profiles;
    private readonly ISignInStart _signInStart;
    private readonly IDesktopShell _desktop;

    public SettingsHandler(
        PageChannel page, ISettingsStore settings, PageBoot boot, ProfileCatalog profiles,
        ISignInStart signInStart, IDesktopShell desktop)
    {
        _page = page;
        _settings = settings;
        _boot = boot;
        _profiles = profiles;
        _signInStart = signInStart;
        _desktop = desktop;
    }

    public void Register(MessageRouter router)
    {
        router.On<SettingsLoad>(_ => _boot.SendAsync());
        router.On<SettingsSave>(m => Save(m.Group, m.Values));
        router.On<ProfilesRefresh>(_ => _profiles.Refresh());

        // Reading the plugin folder waits on a file open every few seconds while a download is
        // unfinished; that cannot hold the window's one message thread.
        router.On<PluginsList>(_ => Task.Run(() => _page.Post(new PluginList(Plugins.Load()))));
        // The folder can be deleted since the list was last asked for.
        router.On<PluginsOpen>(_ =>
        {
            Directory.CreateDirectory(Plugins.FolderPath);
            _desktop.OpenFolder(Plugins.FolderPath);
        });
    }

    private void Save(string group, JsonElement values)
    {
        AppSettings next;
        try
        {
            next = _settings.Current.WithGroup(group, values);
        }
        catch (JsonException)
        {
            return;
        }

        _settings.Save(next);
        // The host process reads the startup service, so the page applying the setting is not
        // enough — this is what actually brings a daemon up or takes it down.
        SessionSettings session = next.Session;
        _signInStart.Set(
            session.BackgroundShells && session.BackgroundAtSignIn && File.Exists(HostClient.HostExe),
            HostClient.HostExe);
    }
}
