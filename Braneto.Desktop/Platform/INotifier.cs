using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Desktop notifications — what an agent shows when it asks for permission, or has finished.</summary>
internal interface INotifier
{
    /// <summary>Raised with the terminal id of the agent asked for, when its notification is clicked.</summary>
    event Action<string> Clicked;

    /// <summary>Shows a notification from <paramref name="terminal"/>'s agent.</summary>
    void Notify(string terminal, string title, string body);

    /// <summary>Takes that terminal's notification back.</summary>
    void Withdraw(string terminal);
}
