using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop.Platform;

/// <summary>
/// Every family the system has installed, for the settings window's terminal
/// font picker.
/// </summary>
internal interface IFontCatalog
{
    InstalledFonts Read();
}
