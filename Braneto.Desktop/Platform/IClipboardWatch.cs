using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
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

/// <summary>What was copied: its text, and what kind of thing it is where the clipboard says.</summary>
internal sealed record ClipboardContent(string Text, string? Kind = null);
