using System.Net.WebSockets;
using System.Text.Json.Nodes;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Phone;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

internal sealed partial class RemotePcsHandler
{
    /// <summary>
    /// What one tab's connection says, passed on to its card until the connection ends: the
    /// screen, the output after it, the room taken back, and typing the other computer refused.
    /// An end the tab didn't ask for is told to it.
    /// </summary>
    private async Task ReadWatchAsync(string tab, RemotePc pc, Watch watch)
    {
        var error = pc.Name + " closed the connection.";
        try
        {
            var stop = watch.Stop.Token;
            while (await PcConnection.ReceiveAsync(watch.Socket, stop).ConfigureAwait(false) is { } message)
            {
                var type = message[Fields.Type].AsText();
                if (type is Kinds.Screen or Kinds.Output)
                    _page.Post(new PcOutput(tab, message[Fields.Data].AsText() ?? "", type == Kinds.Screen));
                else if (type == PhoneLive.Kinds.Released)
                    _page.Post(new PcPaused(tab, message[PhoneLive.ByField].AsText()));
                else if (type == Kinds.Answered && ErrorOf(message) is { } refused)
                    _page.Post(new PcRefused(tab, refused));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                       or ObjectDisposedException)
        {
            error = pc.Name + " can’t be reached now.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashLog.Caught(ex);
            error = pc.Name + " can’t be reached now.";
        }

        // A tab that was closed has already taken its watch away; only a watch still in place
        // was lost.
        if (_watches.TryRemove(new KeyValuePair<string, Watch>(tab, watch)))
        {
            watch.Socket.Dispose();
            watch.Stop.Dispose();
            _page.Post(new PcLost(tab, error));
        }
    }
}
