using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Where the C# handlers send their answers to the page.</summary>
internal interface IPageSink
{
    /// <summary>Posts <paramref name="json"/> to the page.</summary>
    void Send(string json);
}
