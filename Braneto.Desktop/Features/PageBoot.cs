using System.Text.Json;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>Sends the page its boot message: the full settings, detected profiles, and the shells the background host still keeps.</summary>
internal sealed class PageBoot
{
    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly Vault _vault;
    private readonly WorkspaceStore _workspaces;
    private readonly SessionSnapshot _snapshot;
    private readonly ProfileCatalog _profiles;
    private readonly BackgroundHost _host;
    private readonly IFontCatalog _fonts;
    // The font list goes out only once per launch — every hidden window's page boots again.
    private bool _fontsSent;

    public PageBoot(
        PageChannel page, ISettingsStore settings, Vault vault, WorkspaceStore workspaces,
        SessionSnapshot snapshot, ProfileCatalog profiles, BackgroundHost host, IFontCatalog fonts)
    {
        _page = page; _settings = settings; _vault = vault; _workspaces = workspaces;
        _snapshot = snapshot; _profiles = profiles; _host = host; _fonts = fonts;
    }

    public async Task SendAsync()
    {
        if (_vault.IsLocked)
        {
            // Saved history is locked — nothing else loads until the page unlocks it.
            _page.Post(new SecurityLocked());
            return;
        }

        AppSettings settings = _settings.Current;
        // Dispose as soon as the message is sent: the host calls below and the font cache read
        // are slow, and a JSON document of a real history is megabytes of memory every one of
        // them would keep alive behind the closing browser.
        using (JsonDocument saved = _workspaces.Load())
        {
            // The host's query is the boot window's biggest leg: it waits on an earlier instance
            // still replying, and that reply races a terminal starting to write — meanwhile the
            // other instance reports a healthy host for a terminal that doesn't exist yet.
            StartupLog.Mark("boot: waiting for the background host");
            string[] live = await _host.LiveSessionsAsync().ConfigureAwait(false);
            StartupLog.Mark($"boot: the host keeps {live.Length} shell(s)");

            JsonDocument? snapshot = settings.Session.Restore == "scrollback" ? _snapshot.Load() : null;
            try
            {
                _profiles.Detect();
                _page.Post(new Boot(
                    settings, _profiles.Summaries(),
                    saved?.RootElement, snapshot?.RootElement, live,
                    // The code leaves this process even on a plain boot: the window shows it once,
                    // and the unhide into that window delivers this very message. The archive count
                    // is how many past codes will still unlock something.
                    new SecurityInfo(_vault.IsNew ? _vault.RecoveryCode() : null, _vault.Archives.Count),
                    new AboutInfo(
                        AppVersion.Current, AppPaths.DataDirectory, RemoteIntegration.VersionIn(null),
                        CrashLog.Recent(AppPaths.DataDirectory, DateTimeOffset.Now - CrashLog.RecentFor))));
                StartupLog.Mark("boot sent to the page");
            }
            finally
            {
                snapshot?.Dispose();
            }
        }

        // The font list rides in its own message, once — every window asking for it again would
        // duplicate the picker options for the whole launch.
        if (!_fontsSent)
        {
            _fontsSent = true;
            (IReadOnlyList<string> families, IReadOnlyList<string> mono, IReadOnlyList<string> bold) =
                await Task.Run(_fonts.Read).ConfigureAwait(false);
            _page.Post(new Fonts(mono, families, bold));
        }
    }
}
