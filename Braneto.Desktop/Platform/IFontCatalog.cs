using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Reads the fonts this computer has installed.</summary>
internal interface IFontCatalog
{
    /// <summary>Reads the installed fonts.</summary>
    InstalledFonts Read();
}

/// <summary>The installed font families, those of them that are monospace, and the monospace ones with a real bold face.</summary>
internal sealed record InstalledFonts(IReadOnlyList<string> Families, IReadOnlyList<string> Monospace, IReadOnlyList<string> Bold);
