using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>The C#-side contract for a page → host message: its type name and its JSON shape.</summary>
internal interface IPageMessage
{
    /// <summary>The message's type name on the wire.</summary>
    static abstract string Type { get; }
}
