namespace Braneto.Pty;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

// Messages the host sends back.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "ev")]
[JsonDerivedType(typeof(HostEvent.Hello), "hello")]
[JsonDerivedType(typeof(HostEvent.Started), "started")]
[JsonDerivedType(typeof(HostEvent.Failed), "failed")]
[JsonDerivedType(typeof(HostEvent.Output), "out")]
[JsonDerivedType(typeof(HostEvent.Replay), "replay")]
[JsonDerivedType(typeof(HostEvent.Exited), "exit")]
public abstract record HostEvent
{
    // Exit status reported when a session's real one is not known.
    public const int UnknownExitCode = -1;

    public sealed record Hello(int V, IReadOnlyList<Session> Sessions) : HostEvent;

    public sealed record Session(string Id, int Pid, bool Alive, int? Exit);

    public sealed record Started(string Id, int Pid) : HostEvent;
    public sealed record Failed(string Id, string Message) : HostEvent;

    public sealed record Output(string Id, [property: JsonPropertyName("d")] string Data) : HostEvent;
    public sealed record Replay(string Id, [property: JsonPropertyName("d")] string Data) : HostEvent;
    public sealed record Exited(string Id, int Code) : HostEvent;
}

internal static class HostJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // The discriminator need not be the first property of a message.
        AllowOutOfOrderMetadataProperties = true,
    };
}

// Length-prefixed JSON frames: a 4-byte little-endian length, then the UTF-8
// body of one message.
public static class HostProtocol
{
    public const int Version = 1;
    private const int MaxFrame = 8 * 1024 * 1024;
    private const int HeaderSize = 4;

    public static string PipeName { get; } = Environment.GetEnvironmentVariable("BRANETO_HOST_PIPE") is { Length: > 0 } custom
        ? custom
        : "braneto-host-" + (OperatingSystem.IsWindows()
            ? WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName
            : geteuid().ToString(CultureInfo.InvariantCulture));

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    public static void Write(Stream stream, HostRequest message) =>
        WriteFrame(stream, JsonSerializer.SerializeToUtf8Bytes(message, HostJson.Options));

    public static void Write(Stream stream, HostEvent message) =>
        WriteFrame(stream, JsonSerializer.SerializeToUtf8Bytes(message, HostJson.Options));

    public static HostRequest? ReadRequest(Stream stream) => Read<HostRequest>(stream);
    public static HostEvent? ReadEvent(Stream stream) => Read<HostEvent>(stream);

    private static void WriteFrame(Stream stream, byte[] body)
    {
        var frame = new byte[HeaderSize + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, HeaderSize);
        stream.Write(frame);
        stream.Flush();
    }

    private static T? Read<T>(Stream stream) where T : class
    {
        var known = Kinds<T>.Known;
        while (true)
        {
            if (ReadFrame(stream) is not { } raw) return null;
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty(Kinds<T>.Property, out var tag)
                && tag.GetString() is { } kind
                && known.Contains(kind))
                return document.RootElement.Deserialize<T>(HostJson.Options);
            // An unrecognized discriminator is a newer peer's message; drop the
            // frame and keep reading rather than closing the connection.
        }
    }

    // Discriminator property and kind table derived from the serializer
    // attributes, so adding or renaming a variant needs no second place to
    // edit.
    private static class Kinds<T>
    {
        public static readonly string Property = typeof(T).GetCustomAttribute<JsonPolymorphicAttribute>()!.TypeDiscriminatorPropertyName!;

        public static readonly HashSet<string> Known = new(
            typeof(T).GetCustomAttributes<JsonDerivedTypeAttribute>().Select(t => (string)t.TypeDiscriminator!)!);
    }

    // A clean close mid-frame is EOF like any other read end; a corrupt
    // length is treated the same way rather than allocating for it.
    private static byte[]? ReadFrame(Stream stream)
    {
        var header = new byte[HeaderSize];
        if (!ReadExactly(stream, header)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxFrame) return null;
        var body = new byte[length];
        return ReadExactly(stream, body) ? body : null;
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = stream.Read(buffer, filled, buffer.Length - filled);
            if (read == 0) return false;
            filled += read;
        }
        return true;
    }
}
