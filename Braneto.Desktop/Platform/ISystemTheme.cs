using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Whether the Windows account is set to the light apps colour.</summary>
internal interface ISystemTheme
{
    /// <summary>True when the account is set to the light apps colour, false for Windows' dark default.</summary>
    bool PrefersLight { get; }
}
