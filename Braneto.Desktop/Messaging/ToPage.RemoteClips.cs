using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Outbound messages to the page.
/// </summary>
internal static partial class ToPage
{
    /// <summary>Report one session's context use.</summary>
    internal sealed record ContextReport(string Id, string Session, double Used, long Size, long? Tokens)
        : IHostMessage
    {
        public static string Type => "claude:context";
    }

    /// <summary>Hand the page a pairing's install command and payload.</summary>
    internal sealed record RemoteInstall(string Id, string Command, string Payload)
        : IHostMessage
    {
        public static string Type => "remote:install";
    }

    /// <summary>Tell the page a pairing's install failed.</summary>
    internal sealed record RemoteInstallFailed(string Id, string Error) : IHostMessage
    {
        public static string Type => "remote:install";
    }

    /// <summary>Hand the page a pairing's remove command.</summary>
    internal sealed record RemoteRemove(string Id, string Command) : IHostMessage
    {
        public static string Type => "remote:remove";
    }
    /// <summary>A browser call, written out with its request id and fields.</summary>
    internal sealed record PageCall(string Type, string RequestId, JsonObject Fields)
    {
        private const string RequestIdProperty = "requestId";

        public string Json()
        {
            var message = new JsonObject { ["type"] = Type, [RequestIdProperty] = RequestId };
            foreach (var (name, value) in Fields)
                message[name] = value?.DeepClone();
            return message.ToJsonString();
        }
    }


    /// <summary>The browser calls.</summary>
    internal static class Calls
    {
        public const string Api = "api";
        public const string PhoneAnswer = "phone:answer";
        public const string PhoneScreen = "phone:screen";
        public const string PhoneManage = "phone:manage";
        public const string PcSessions = "pc:sessions";

        public static readonly string[] All =
        [
            Api,
            PhoneAnswer,
            PhoneScreen,
            PhoneManage,
            PcSessions,
        ];
    }

    /// <summary>The clipboard history.</summary>
    internal sealed record Clips(IReadOnlyList<ClipView> Items, bool Keeping) : IHostMessage
    {
        public static string Type => "clip:clips";
    }

    /// <summary>A requested clipboard read finished — the text, or why there is none.</summary>
    internal sealed record ClipTaken(string RequestId, string Text, string? Error = null)
        : IHostMessage
    {
        public static string Type => "clip:taken";
    }

    /// <summary>New screen content for a session — <see cref="Reset" /> first repaints it whole.</summary>
#if LEFT_OUT // a copy: ToPage.CompactLines is built from ToPage.CompactSsh.cs
    internal sealed record CompactLines(string Id, string Session, IReadOnlyList<CompactLine> Lines, bool Reset)
        : IHostMessage
    {
        public static string Type => "compact:lines";
    }
#endif
}
