/*
 * Defines the messages the desktop host sends to the page about logging, sync, security and
 * startup. Each is a sealed record implementing IHostMessage, with a static Type string that names
 * the message kind. Several records share one Type, so a page handler must also look at which
 * fields are present.
 */
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

internal static partial class ToPage
{
    internal sealed record LogStatus(string Id, string Path, bool Raw)
        : IHostMessage
    {
        public static string Type => "log:status";
    }

    /// <summary>
    /// LogStopped shares "log:status" with LogStatus and LogFailed. The page tells them apart by
    /// which of Raw or Error is present.
    /// </summary>
    internal sealed record LogStopped(string Id) : IHostMessage
    {
        public static string Type => "log:status";

        public string Path { get; }
    }

    internal sealed record LogFailed(string Id, string Error)
        : IHostMessage
    {
        public static string Type => "log:status";

        public string Path { get; }
    }

    /// <summary>
    /// Status is typed object, so any value can be passed through unchanged.
    /// </summary>
    internal sealed record SyncStatus(
        object Status,
        string Code,
        bool Rotated,
        string Message
    ) : IHostMessage
    {
        public static string Type => "sync:status";
    }

    // security

    internal sealed record SecurityLocked : IHostMessage
    {
        public static string Type => "security:locked";
    }

    internal sealed record SecurityError(string Message)
        : IHostMessage
    {
        public static string Type => "security:error";
    }

    internal sealed record RecoveryCode(string Code)
        : IHostMessage
    {
        public static string Type => "security:code";
    }

    /// <summary>
    /// Shares "security:code" with RecoveryCode. The Regenerated flag, fixed at true, marks a
    /// replaced code rather than the first one.
    /// </summary>
    internal sealed record RegeneratedCode(string Code)
        : IHostMessage
    {
        public static string Type => "security:code";

        public bool Regenerated { get; } = true;
    }

    internal sealed record SecurityRestored(
        int Count,
        int Archives
    ) : IHostMessage
    {
        public static string Type => "security:restored";
    }

    internal sealed partial record Boot(
        AppSettings Settings,
        object Profiles,
        JsonElement? Workspaces,
        JsonElement? Snapshot,
        string[] LiveSessions,
        SecurityInfo Security,
        AboutInfo About
    ) : IHostMessage
    {
        /// <summary>
        /// The startup state goes out under the "settings" kind, not a boot-specific name.
        /// </summary>
        public static string Type => "settings";
    }
}
