using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Desktop.Phone;

/// <summary>What a phone says on its live socket: one whole message at a time, read and parsed.</summary>
internal static class LiveMessages
{
    private const int ReadChunk = 4 * 1024;

    /// <summary>One whole message as text: null once the phone closes, or once it says more than
    /// <paramref name="max"/> bytes in one message.</summary>
    public static async Task<string?> ReceiveAsync(WebSocket socket, int max, CancellationToken stop)
    {
        var buffer = new byte[ReadChunk];
        using var message = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            if (message.Length + received.Count > max) return null;
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);

        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    /// <summary>The message as a JSON object, or null for anything that isn't one.</summary>
    public static JsonObject? Parse(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
