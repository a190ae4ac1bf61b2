using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Registers handling for a group of page messages onto the <see cref="MessageRouter"/>.</summary>
internal interface IMessageHandler
{
    /// <summary>Registers this group's page-message handlers on <paramref name="router"/>.</summary>
    void Register(MessageRouter router);
}
