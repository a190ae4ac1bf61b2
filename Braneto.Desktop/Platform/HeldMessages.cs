namespace Braneto.Desktop.Platform;

/// <summary>
/// What the host sends a window's page before the page can hear it: held in order until the page is ready, then sent;
/// after that each message goes straight through. Both windows hold this way, each sending in its own way.
/// </summary>
internal sealed class HeldMessages
{
    private readonly Lock _sending = new();

    /// <summary>What was sent before the page was ready, in order; null once it is.</summary>
    private List<string>? _held = [];

    /// <summary>Hands the page a message, from any thread: held while the page isn't ready, else sent.</summary>
    public void Send(string json, Action<string> send)
    {
        lock (_sending)
        {
            if (_held is { } held)
            {
                held.Add(json);
                return;
            }
        }

        send(json);
    }

    /// <summary>Sends what was held, in order, and lets later messages straight through.</summary>
    public void Release(Action<string> send)
    {
        lock (_sending)
        {
            foreach (var json in _held ?? [])
            {
                send(json);
            }

            _held = null;
        }
    }
}
