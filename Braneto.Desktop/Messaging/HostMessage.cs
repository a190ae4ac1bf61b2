using System.Text.Json;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>The C#-side contract for a host → page message: its type name and its JSON shape.</summary>
internal interface IHostMessage
{
    /// <summary>The message's type name on the wire.</summary>
    static abstract string Type { get; }
}

/// <summary>Shared pieces of the JSON messages the host posts.</summary>
internal static class HostMessage
{
    /// <summary>The property carrying a message's type name.</summary>
    public const string TypeProperty = "type";
    private const string EmptyObject = "{}";

    /// <summary>The message as JSON, its type first: <c>{"type":T.Type, ...its fields}</c>.</summary>
    public static string Json<T>(T message, JsonSerializerOptions options) where T : IHostMessage
    {
        var body = JsonSerializer.Serialize(message, options);
        var type = "{" + JsonSerializer.Serialize(TypeProperty) + ":" + JsonSerializer.Serialize(T.Type);
        return body == EmptyObject ? type + "}" : type + "," + body[1..];
    }
}
