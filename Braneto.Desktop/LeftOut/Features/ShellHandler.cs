using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Desktop.Security;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Builds the shell snapshot the page needs at startup - settings, the workspace, the profiles,
/// the installed-fonts list, and whether the page must lock before it paints anything.
/// </summary>
/// <remarks>
/// The font list is read on a thread-pool thread - nothing about painting the window should
/// wait for it.
/// </remarks>
internal sealed class PageBoot
{
    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly Vault _vault;
    private readonly WorkspaceStore _workspaces;
    private readonly SessionSnapshot _snapshots;
    private readonly ProfileCatalog _profiles;
    private readonly BackgroundHost _host;
    private readonly IFontCatalog _fonts;

    /// <summary>Fonts go out with the first Boot only.</summary>
    private bool _fontsSent;

    public PageBoot(PageChannel page, ISettingsStore settings, Vault vault, WorkspaceStore workspaces,
        SessionSnapshot snapshot, ProfileCatalog profiles, BackgroundHost host, IFontCatalog fonts)
    {
        _page = page;
        _settings = settings;
        _vault = vault;
        _workspaces = workspaces;
        _snapshots = snapshot;
        _profiles = profiles;
        _host = host;
        _fonts = fonts;
    }

    public async Task SendAsync()
    {
        // Until unlock succeeds, the page must show nothing of "your" terminal, workspace, or
        // settings, which is why none of it is read, let alone sent, while the vault is locked.
        if (_vault.IsLocked)
        {
            _page.Post(new SecurityLocked());
        }
        else
        {
            var settings = _settings.Current;
            using var workspace = _workspaces.Load();
            var liveSessions = await _host.LiveSessionsAsync().ConfigureAwait(false);
            using var sessions = settings.Session.Restore == "scrollback" ? _snapshots.Load() : null;
            _profiles.Detect();
            _page.Post(new Boot(settings, _profiles.Summaries(), workspace?.RootElement, sessions?.RootElement, liveSessions,
                new SecurityInfo(_vault.IsNew ? _vault.RecoveryCode() : null, _vault.Archives.Count),
                new AboutInfo(Braneto.Shared.AppVersion.Current, AppPaths.DataDirectory, RemoteIntegration.VersionIn(null),
                    Braneto.Shared.CrashLog.Recent(AppPaths.DataDirectory, DateTimeOffset.Now - Braneto.Shared.CrashLog.RecentFor))));
        }

        if (!_fontsSent)
        {
            _fontsSent = true;
            var (installed, mono, symbol) = await Task.Run(_fonts.Read).ConfigureAwait(false);
            _page.Post(new Fonts(mono, installed, symbol));
        }
    }
}

/// <summary>
/// Handles the settings page - save, one group at a time, profile rediscovery, and the plugins list.
/// </summary>
/// <remarks>
/// SettingsSave replaces the whole group that page object owns. A failed re-parse (e.g. a
/// hand-edited value of the wrong type) just leaves the current settings untouched, so a save
/// never crashes the shell.
/// </remarks>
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
        ISignInStart signInStart, IDesktopShell desktop
    )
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
        router.On<PluginsList>(async _ => await Task.Run(() => _page.Post(new PluginList(Plugins.Load()))).ConfigureAwait(false));
        router.On<PluginsOpen>(_ => { Directory.CreateDirectory(Plugins.FolderPath); _desktop.OpenFolder(Plugins.FolderPath); });
    }

    private void Save(string group, JsonElement values)
    {
        AppSettings next;
        try { next = _settings.Current.WithGroup(group, values); }
        catch (JsonException) { return; }

        _settings.Save(next);

        // Starting the background host at sign-in follows the background-shell settings, so
        // every save brings the sign-in entry in line with them again.
        var session = next.Session;
        var wanted = session.BackgroundShells && session.BackgroundAtSignIn && File.Exists(HostClient.HostExe);
        _signInStart.Set(wanted, HostClient.HostExe);
    }
}
