using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>How the page names certain folder paths.</summary>
internal static class FolderPaths
{
    /// <summary>The virtual location that lists the drives.</summary>
    public const string Drives = "drives:";
}
