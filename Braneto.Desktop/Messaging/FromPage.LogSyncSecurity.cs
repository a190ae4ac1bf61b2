/*
 * Defines the messages the page sends about logs, sync, security and settings as records, each
 * with a static Type string in prefix:action form. Because Type is static, the tag belongs to the
 * record type rather than to each instance. Records with empty parameter lists carry nothing but
 * that tag.
 */
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    internal sealed partial record LogLines : IPageMessage;
    /// <summary>
    /// Id defaults to an empty string rather than null; LogReveal follows the same pattern.
    /// </summary>
    internal sealed record LogStop(string Id = "") : IPageMessage { public static string Type => "log:stop"; }
    internal sealed record LogReveal(string Id = "") : IPageMessage { public static string Type => "log:reveal"; }
    internal sealed record SyncStatus() : IPageMessage { public static string Type => "sync:status"; }
    /// <summary>
    /// Folder defaults to null, as do the optional folder and code fields of the sync and security
    /// records below.
    /// </summary>
    internal sealed record SyncOn(string? Folder = null) : IPageMessage { public static string Type => "sync:on"; }
    internal sealed record SyncJoin(string? Folder = null, string? Code = null) : IPageMessage { public static string Type => "sync:join"; }
    internal sealed record SyncNow() : IPageMessage { public static string Type => "sync:now"; }
    internal sealed record SyncCode() : IPageMessage { public static string Type => "sync:code"; }
    internal sealed record SyncRotate() : IPageMessage { public static string Type => "sync:rotate"; }
    internal sealed record SyncOff() : IPageMessage { public static string Type => "sync:off"; }
    internal sealed record SecurityRecover(string? Code = null) : IPageMessage { public static string Type => "security:recover"; }
    internal sealed record SecurityStartFresh() : IPageMessage { public static string Type => "security:startFresh"; }
    internal sealed record SecuritySaved() : IPageMessage { public static string Type => "security:saved"; }
    internal sealed record SecurityCode() : IPageMessage { public static string Type => "security:code"; }
    internal sealed record SecurityRegenerate() : IPageMessage { public static string Type => "security:regenerate"; }
    internal sealed record SecurityRestore(string? Code = null) : IPageMessage { public static string Type => "security:restore"; }
    /// <summary>
    /// Unlike the records above, SettingsSave below declares parameters without defaults, so Group
    /// and Values must both be supplied.
    /// </summary>
    internal sealed record SettingsLoad() : IPageMessage { public static string Type => "settings:load"; }
    internal sealed partial record SettingsSave(string Group, JsonElement Values) : IPageMessage { public static string Type => "settings:save"; }
}
