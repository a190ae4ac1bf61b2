using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

/// <summary>
/// Desktop notifications for agent panes, and the handoff back to a pane when
/// the user picks one.
/// </summary>
internal interface INotifier
{
    /// <summary>
    /// Fired when the user picks a notification. Its payload is the terminal's
    /// id: the handoff back to <see cref="Messaging.FromPage.FocusNotified"/>.
    /// </summary>
    event Action<string> Clicked;

    /// <summary>
    /// Keyed by terminal id. Withdraw takes only that id, so the terminal is how a posted
    /// notification is found again.
    /// </summary>
    void Notify(string terminal, string title, string body);

    /// <summary>
    /// Removes the notification posted for the terminal, if any. Harmless when
    /// there is none.
    /// </summary>
    void Withdraw(string terminal);
}
