using System.Text.Json;
using Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Reads the fonts this computer has installed.</summary>
internal interface IFontCatalog
{
    /// <summary>Reads the installed fonts.</summary>
    InstalledFonts Read();
}
