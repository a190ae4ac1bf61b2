using System.Text.Json;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop.Services;

// The one pipe of outbound messages to every window, forwarded through the page sink.
internal sealed class PageChannel
{
    // Built here once for every post rather than allocated once per message.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IPageSink _sink;

    public PageChannel(IPageSink sink)
    {
        _sink = sink;
    }

    // One message in, serialised and forwarded out through the page sink.
    public void Post<T>(T message) where T : IHostMessage
    {
        // Web defaults give camelCase property names.
        _sink.Send(HostMessage.Json(message, Json));
    }

    // An outbound message already serialised.
    public void PostJson(string json)
    {
        // Sent unchanged; nothing here checks that it is valid JSON or a host message.
        _sink.Send(json);
    }
}
