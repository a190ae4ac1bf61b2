using System.Text.Json;
using Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Watches the clipboard for copies.</summary>
internal interface IClipboardWatch
{
    /// <summary>Raised whenever something new has been copied.</summary>
    event Action<ClipboardContent> Changed;

    /// <summary>Begins watching for copies.</summary>
    void Start();
}
