using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The lock screen's conversation with the vault, and the main page's single question carried
/// over — what the current code is, handing out a new one, or getting saved history back from
/// an older code's archive.
/// </summary>
internal sealed partial class SecurityHandler : IMessageHandler
{
    private readonly PageChannel _page;
    private readonly Vault _vault;
    private readonly PageBoot _boot;
    private readonly HistoryHandler _history;
    private readonly CommandHistory _commands;
    private readonly HistorySync _sync;

    public SecurityHandler(
        PageChannel page, Vault vault, PageBoot boot, HistoryHandler history,
        CommandHistory commands, HistorySync sync)
    {
        _page = page;
        _vault = vault;
        _boot = boot;
        _history = history;
        _commands = commands;
        _sync = sync;
    }

    public void Register(MessageRouter router)
    {
        router.On<SecurityRecover>(m => Guard(() =>
        {
            if (_vault.IsLocked && _vault.TryRecover(m.Code ?? ""))
            {
                _boot.SendAsync();
            }
            else
            {
                _page.Post(new SecurityError("That recovery code doesn't unlock this history."));
            }
        }));
        // Only honoured while locked: once the store opens, its contents outrank anything a
        // page says, and a page's own stale message must not be able to wipe them.
        router.On<SecurityStartFresh>(_ => Guard(() =>
        {
            if (_vault.IsLocked)
            {
                _vault.StartFresh();
                _commands.Reset();
                _sync.Reset();
                _boot.SendAsync();
            }
        }));
        router.On<SecuritySaved>(_ => Guard(_vault.ConfirmCodeSaved));
        router.On<SecurityCode>(_ => Guard(() => _page.Post(new RecoveryCode(_vault.IsLocked ? null : _vault.RecoveryCode()))));
        router.On<SecurityRegenerate>(_ => Guard(() => _page.Post(new RegeneratedCode(_vault.RegenerateRecoveryCode()))));
        router.On<SecurityRestore>(m => Guard(() =>
        {
            int restored = _vault.RestoreArchives(m.Code ?? "");
            _page.Post(new SecurityRestored(restored, _vault.Archives.Count));
            if (restored > 0)
            {
                _history.SendHistory();
            }
        }));
    }
}
