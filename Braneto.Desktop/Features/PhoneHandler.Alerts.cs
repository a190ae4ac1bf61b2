using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Braneto.Desktop.Phone;

namespace Braneto.Desktop.Features;

internal sealed partial class PhoneHandler
{
    /// <summary>Pushes <paramref name="alert"/> to one paired device, or to every one that has alerts
    /// on when <paramref name="device"/> is null: how many took it, and why none did.</summary>
    private async Task<(int Sent, string? Reason)> AlertAsync(string? device, JsonObject alert)
    {
        var targets = _store.PushTargets(device);
        if (targets.Count == 0)
        {
            return (0, "No phone has alerts on: turn them on in Braneto on the phone.");
        }

        using var vapid = _store.Vapid();
        var json = alert.ToJsonString();
        var sent = 0;
        string? reason = null;
        foreach (var (id, push) in targets)
        {
            try
            {
                var status = await WebPush.SendAsync(Http, vapid, push, json, CancellationToken.None).ConfigureAwait(false);
                if (status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    // The phone's subscription is over: it signs up again when its alerts are turned on.
                    _store.SetPush(id, null);
                    reason = "A phone's alerts have lapsed: turn them on again in Braneto on the phone.";
                }
                else if ((int)status is >= 200 and < 300)
                {
                    sent++;
                }
                else
                {
                    reason = $"The push service answered {(int)status}.";
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                          or CryptographicException or FormatException or ArgumentException)
            {
                reason = "The alert couldn't be sent: " + e.Message;
            }
        }

        return (sent, sent > 0 ? null : reason);
    }
}
