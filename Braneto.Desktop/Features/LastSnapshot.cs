using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Asks the page for a final snapshot before the window closes, and closes the window once
/// that snapshot has been written.
/// </summary>
internal sealed class LastSnapshot
{
    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly TerminalSessions _terminals;
    private readonly IAppWindow _window;

    public LastSnapshot(PageChannel page, ISettingsStore settings, TerminalSessions terminals, IAppWindow window)
    {
        _page = page;
        _settings = settings;
        _terminals = terminals;
        _window = window;
    }

    /// <summary>Whether the page has already been asked for its final snapshot.</summary>
    public bool Requested { get; private set; }

    /// <summary>
    /// True when a final snapshot is worth waiting on: it has not been asked for yet, scrollback
    /// reopening is on, and there are terminals to save.
    /// </summary>
    public bool Wanted => !Requested && _settings.Current.Session.Restore == "scrollback" && !_terminals.IsEmpty;

    public void Request()
    {
        Requested = true;
        _page.Post(new SnapshotRequest());
    }

    /// <summary>
    /// Called once the page's final snapshot is written; the window closes if it asked for one.
    /// Reopening right after would otherwise rebuild from a state that has not been flushed yet.
    /// </summary>
    public void Arrived()
    {
        if (Requested)
        {
            _window.CloseNow();
        }
    }
}
