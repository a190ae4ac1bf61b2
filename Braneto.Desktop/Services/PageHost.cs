using System.Text.Json;
using Braneto.Desktop.Features;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Services;

// Where the page's messages come in: every handler registers on one router, every startable
// starts, and each message goes to the handler of its type.
internal sealed class PageHost(IEnumerable<IMessageHandler> handlers, IEnumerable<IStartable> startables, LastSnapshot snapshot)
{
    private readonly MessageRouter _router = new(PageChannel.Json);

    public void Start()
    {
        foreach (var handler in handlers) handler.Register(_router);
        foreach (var startable in startables) startable.Start();
    }

    // One message from the page, with the files it carries; a type nothing takes is reported.
    public void OnMessage(JsonElement message, IReadOnlyList<string>? files)
    {
        if (!_router.Dispatch(message, files!))
            Console.Error.WriteLine($"braneto: nothing takes the page's message {message.GetRawText()}");
    }

    public bool WantsLastSnapshot => snapshot.Wanted;

    public void RequestSnapshot() => snapshot.Request();
}
