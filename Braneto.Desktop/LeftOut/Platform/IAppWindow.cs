using static Braneto.Desktop.Messaging.FromPage;

namespace Braneto.Desktop.Platform;

/// <summary>
/// The window operations the services behind the page's messages use, so none
/// of them needs the window itself.
/// </summary>
internal interface IAppWindow
{
    string StartFolder { get; }
    void BringToFront();
    void Act(Window action);
    void CloseNow();
    void Quit();
    void ShowBadge(int count);
    void PageReady();
}
