using System.Text.Json;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <param name="Group">Which tab is being saved. One of <c>profiles</c>, <c>advanced</c>, <c>defaults</c>, <c>notifications</c>, <c>shortcuts</c>, <c>updates</c>.</param>
    /// <param name="Values">Group-shaped values. Structure depends on <paramref name="Group"/>.</param>
#if LEFT_OUT // a copy: FromPage.SettingsSave is built from FromPage.LogSyncSecurity.cs
    internal sealed record SettingsSave(string Group, JsonElement Values) : IPageMessage
    {
        public static string Type => "settings:save";
    }
#endif

    /// <summary>Ask the host to re-read profiles.yml from disk and rebuild the side panel + dropdown.</summary>
    internal sealed record ProfilesRefresh() : IPageMessage
    {
        public static string Type => "profiles:refresh";
    }

    /// <summary>Ask the host for the list of discovered plugins (metadata only, no side effects).</summary>
    internal sealed record PluginsList() : IPageMessage
    {
        public static string Type => "plugins:list";
    }

    /// <summary>Ask the host to open the plugins directory in the platform's file manager.</summary>
    internal sealed record PluginsOpen() : IPageMessage
    {
        public static string Type => "plugins:open";
    }

    /// <summary>Ask the updater to check for a new version.</summary>
    internal sealed record CheckForUpdates() : IPageMessage
    {
        public static string Type => "update:check";
    }

    /// <summary>Status probe; the host replies with the current update status.</summary>
    internal sealed record AskUpdateStatus() : IPageMessage
    {
        public static string Type => "update:status";
    }

    /// <summary>Ask the updater to download the pending release.</summary>
    internal sealed record DownloadUpdate() : IPageMessage
    {
        public static string Type => "update:download";
    }

    /// <summary>Cancel an in-flight download.</summary>
    internal sealed record CancelUpdate() : IPageMessage
    {
        public static string Type => "update:cancel";
    }

    /// <summary>Ask the updater to apply the downloaded release.</summary>
    internal sealed record InstallUpdate() : IPageMessage
    {
        public static string Type => "update:install";
    }

    /// <summary>
    /// UI state blob — a single JSON object the host persists.
    /// </summary>
    internal sealed record StateSave(JsonElement State = default) : IPageMessage
    {
        public static string Type => "state:save";
    }

    /// <summary>
    /// Full session snapshot — the tab/leaf layout to persist.
    /// </summary>
    internal sealed record SnapshotSave(JsonElement Snapshot = default, bool Final = false) : IPageMessage
    {
        public static string Type => "snapshot:save";
    }

    /// <summary>Append a runnable command to the persistent history.</summary>
    internal sealed record HistoryAdd(JsonElement Entry = default) : IPageMessage
    {
        public static string Type => "history:add";
    }

    /// <summary>Ask the host for the history entries.</summary>
    internal sealed record HistoryList() : IPageMessage
    {
        public static string Type => "history:list";
    }

    /// <summary>Send a history entry's command to a terminal.</summary>
    internal sealed record HistoryCommand(JsonElement Entry = default) : IPageMessage
    {
        public static string Type => "history:command";
    }

    internal sealed record HistoryCommands() : IPageMessage
    {
        public static string Type => "history:commands";
    }

    /// <summary>Remove a history row by id.</summary>
    internal sealed record HistoryDelete(string Id = "") : IPageMessage
    {
        public static string Type => "history:delete";
    }

    /// <summary>Wipe all history entries.</summary>
    internal sealed record HistoryClear() : IPageMessage
    {
        public static string Type => "history:clear";
    }
}
