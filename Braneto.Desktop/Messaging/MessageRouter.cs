using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// Maps a page message's "type" to a handler, catches a reader that doesn't match the message it
// receives, and lets the message's files through. A message whose type no handler claims makes
// Dispatch return false, so the caller can handle it otherwise.
//
//   router.On<FilePair>(HandleFiles);          // the message *is* the reader
internal sealed partial class MessageRouter
{
    private JsonSerializerOptions _options;
    private readonly Dictionary<string, Action<JsonElement, IReadOnlyList<string>>> _handlers;

    public MessageRouter(JsonSerializerOptions options)
    {
        _options = options;
        _handlers = new Dictionary<string, Action<JsonElement, IReadOnlyList<string>>>(StringComparer.Ordinal);
    }

    // The message types something listens for.
    public IEnumerable<string> Types => _handlers.Keys;

    // A handler that has no use for the message's files.
    public void On<T>(Action<T> handle) where T : IPageMessage
    {
        On<T>((T message, IReadOnlyList<string> _) => handle(message));
    }

    // An async handler: started and not awaited, so the message loop goes on.
    public void On<T>(Func<T, Task> handle) where T : IPageMessage
    {
        On<T>((T message, IReadOnlyList<string> files) => { handle(message); });
    }

    // The handler is given the message, read as T, and the files it carries (null when none).
    // A type has one handler: a second one is a mistake, found at start.
    public void On<T>(Action<T, IReadOnlyList<string>> handle) where T : IPageMessage
    {
        if (!_handlers.TryAdd(T.Type, (message, files) => handle(message.Deserialize<T>(_options)!, files)))
            throw new InvalidOperationException($"Two handlers take the page's {T.Type} message.");
    }

    // Run the handler for this message's type; false when nothing listens for it. A reader that
    // doesn't match the message that arrived is reported to stderr rather than thrown.
    public bool Dispatch(JsonElement message, IReadOnlyList<string> files)
    {
        var type = message.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString()!
            : "";
        if (!_handlers.TryGetValue(type, out var handle)) return false;

        try { handle(message, files); }
        catch (JsonException e)
        {
            Console.Error.WriteLine($"braneto: the page's {type} message doesn't read: {e.Message}");
        }
        return true;
    }
}
