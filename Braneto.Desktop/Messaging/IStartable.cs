using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>A service that begins its work once the app starts.</summary>
internal interface IStartable
{
    /// <summary>Begins the service.</summary>
    void Start();
}
