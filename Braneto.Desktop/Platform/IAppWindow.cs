using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>
/// The main window, which the page handlers act on.
/// </summary>
internal interface IAppWindow
{
    /// <summary>The folder the window started in.</summary>
    string StartFolder { get; }

    /// <summary>Brings the window to the front.</summary>
    void BringToFront();

    /// <summary>Does the window action the page asked for.</summary>
    void Act(Braneto.Desktop.Messaging.FromPage.Window action);

    /// <summary>Closes the window at once.</summary>
    void CloseNow();

    /// <summary>Quits the app.</summary>
    void Quit();

    /// <summary>Shows <paramref name="count"/> on the window's badge.</summary>
    void ShowBadge(int count);

    /// <summary>Tells the window the page is ready.</summary>
    void PageReady();

    Task<string> CapturePageAsync();

    /// <summary>Shows a drag's picture.</summary>
    void ShowDragPicture(Braneto.Desktop.Messaging.FromPage.DragPicture picture);
}
