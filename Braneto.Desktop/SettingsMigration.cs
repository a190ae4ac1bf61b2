/*
 * Turns a parsed settings object in the flat first layout into the grouped layout. IsVersion1
 * decides whether a file needs this, and ToVersion2 builds a new object by walking the old fields
 * and placing each one under the group and member named in the Moves table. SettingsFile.Load
 * calls them in that order, deserializes the result and saves it back, so a migrated file carries
 * a version and is not migrated again. Fields with no table entry are dropped instead of carried
 * over; for example, the retired "ai" group has no entry.
 */
using System.Text.Json.Nodes;

namespace Braneto.Desktop;

/// <summary>Migrates the settings file from its first layout to this one.
/// The migration is a table of old names to groups and members; the existing
/// defaults apply to anything a file leaves out.</summary>
internal static class SettingsMigration
{
    /// <summary>
    /// A first-layout file is recognised by this field being absent or JSON null. ToVersion2 writes
    /// 2 here, so the rewritten file passes the check in Load on the next read.
    /// </summary>
    private const string VersionField = "version";

    /// <summary>
    /// Keys are matched ordinally and therefore case-sensitively, so an old field spelled
    /// "FontSize" instead of "fontSize" finds no entry and is dropped. Each old name maps to
    /// exactly one destination, while many names share a group. Group and member are given as
    /// PascalCase names and go through AppSettings.GroupName before they are used as JSON keys.
    /// </summary>
    private static readonly Dictionary<string, (string Group, string Member)> Moves = new(StringComparer.Ordinal)
    {
        ["fontFamily"] = ("Terminal", "FontFamily"),
        ["fontSize"] = ("Terminal", "FontSize"),
        ["cursorStyle"] = ("Terminal", "CursorStyle"),
        ["cursorBlink"] = ("Terminal", "CursorBlink"),
        ["lineHeight"] = ("Terminal", "LineHeight"),
        ["scrollback"] = ("Terminal", "Scrollback"),
        ["textSmoothing"] = ("Terminal", "TextSmoothing"),
        ["inlineImages"] = ("Terminal", "InlineImages"),
        ["programClipboard"] = ("Terminal", "ProgramClipboard"),
        ["terminalColors"] = ("Terminal", "Colors"),
        ["terminalPorts"] = ("Terminal", "Ports"),
        ["theme"] = ("Interface", "Theme"),
        ["uiFontFamily"] = ("Interface", "Font"),
        ["showActivity"] = ("Interface", "ShowActivity"),
        ["confirmCloseWorkspace"] = ("Interface", "ConfirmCloseWorkspace"),
        ["gitStatus"] = ("Interface", "GitStatus"),
        ["checkForUpdates"] = ("Interface", "CheckForUpdates"),
        ["disabledPlugins"] = ("Interface", "DisabledPlugins"),
        ["defaultProfile"] = ("Shells", "DefaultProfile"),
        ["profiles"] = ("Shells", "Profiles"),
        ["profileNotes"] = ("Shells", "Notes"),
        ["shellIntegration"] = ("Shells", "Integration"),
        ["dynamicSources"] = ("Shells", "DynamicSources"),
        ["serialPorts"] = ("Shells", "SerialPorts"),
        ["networkConsoles"] = ("Shells", "NetworkConsoles"),
        ["snippets"] = ("Commands", "Snippets"),
        ["triggers"] = ("Commands", "Triggers"),
        ["notifyNeedsInput"] = ("Notifications", "NeedsInput"),
        ["notifyError"] = ("Notifications", "Error"),
        ["notifyDone"] = ("Notifications", "Done"),
        ["globalJumpHotkey"] = ("Notifications", "JumpHotkey"),
        ["restoreSession"] = ("Session", "Restore"),
        ["historyDays"] = ("Session", "HistoryDays"),
        ["hiddenScrollback"] = ("Session", "HiddenScrollback"),
        ["saveOutput"] = ("Session", "SaveOutput"),
        ["redactSecrets"] = ("Session", "RedactSecrets"),
        ["backgroundShells"] = ("Session", "BackgroundShells"),
        ["backgroundAtSignIn"] = ("Session", "BackgroundAtSignIn"),
        ["environments"] = ("Safety", "Environments"),
        ["prodPaste"] = ("Safety", "ProdPaste"),
        ["prodTint"] = ("Safety", "ProdTint"),
        ["pasteWarning"] = ("Safety", "PasteWarning"),
        ["pasteWarningOff"] = ("Safety", "PasteWarningOff"),
        ["logFolder"] = ("Logging", "Folder"),
        ["logFormat"] = ("Logging", "Format"),
        ["logTimestamps"] = ("Logging", "Timestamps"),
        ["logRedact"] = ("Logging", "Redact"),
        ["logKeepDays"] = ("Logging", "KeepDays"),
        ["logTags"] = ("Logging", "Tags"),
        ["logProfiles"] = ("Logging", "Profiles"),
        ["recordFolder"] = ("Recording", "Folder"),
        ["recordRedact"] = ("Recording", "Redact"),
        ["recordAgents"] = ("Recording", "Agents"),
        ["recordMaxMb"] = ("Recording", "MaxMb"),
        ["sshKeepAlive"] = ("Ssh", "KeepAlive"),
        ["sshReconnect"] = ("Ssh", "Reconnect"),
        ["sshAttach"] = ("Ssh", "Attach"),
        ["sshConnections"] = ("Ssh", "Connections"),
        ["forwards"] = ("Ssh", "Forwards"),
        ["agentIntegration"] = ("Agents", "Integration"),
        ["agentLimit"] = ("Agents", "Limit"),
        ["agentReadDefault"] = ("Agents", "ReadDefault"),
        ["apiAllowInput"] = ("Agents", "ApiAllowInput"),
        ["agentLine"] = ("Agents", "Line"),
        ["costDisplay"] = ("Agents", "CostDisplay"),
        ["claudeUsage"] = ("Agents", "ClaudeUsage"),
        ["claudeLimits"] = ("Agents", "ClaudeLimits"),
        ["changePreview"] = ("Changes", "Enabled"),
        ["changePlacement"] = ("Changes", "Placement"),
        ["changeLinks"] = ("Changes", "Links"),
        ["changeButton"] = ("Changes", "Button"),
        ["changeShortcut"] = ("Changes", "Shortcut"),
        ["changeSource"] = ("Changes", "Source"),
        ["changeCompare"] = ("Changes", "Compare"),
        ["changeKeep"] = ("Changes", "Keep"),
        ["changeContext"] = ("Changes", "Context"),
        ["changeHighlight"] = ("Changes", "Highlight"),
        ["changeWrap"] = ("Changes", "Wrap"),
        ["changeMaxFileKb"] = ("Changes", "MaxFileKb"),
        ["changeLayout"] = ("Changes", "Layout"),
        ["changeFollow"] = ("Changes", "Follow"),
        ["changeNewFile"] = ("Changes", "NewFile"),
        ["changeShellFiles"] = ("Changes", "ShellFiles"),
        ["remoteSetup"] = ("Remote", "Setup"),
        ["tourSeen"] = ("UiState", "TourSeen"),
        ["remotePinned"] = ("UiState", "RemotePinned"),
        ["remoteRecent"] = ("UiState", "RemoteRecent"),
        ["windowColors"] = ("UiState", "WindowColors"),
        ["stopAgentConfirmed"] = ("UiState", "StopAgentConfirmed"),
        ["skippedVersion"] = ("UiState", "SkippedVersion"),
        ["costLedger"] = ("Data", "CostLedger"),
        ["snippetValues"] = ("Data", "SnippetValues"),
    };

    /// <summary>Whether a file holds the first layout (no version field).</summary>
    public static bool IsVersion1(JsonObject file) => file[VersionField] is null;

    /// <summary>The first layout, moved field by field into the grouped one.
    /// Fields the file never wrote, or that have no move, are left out and take
    /// the existing defaults.</summary>
    public static JsonObject ToVersion2(JsonObject version1)
    {
        // The version goes in first. An empty first-layout object comes out as just this version
        // field, and every group then takes its defaults.
        var output = new JsonObject { [VersionField] = 2 };

        // Iterating the JsonObject yields its top-level name/value pairs in file order. Nested
        // objects such as terminalColors are moved whole, not entry by entry.
        foreach (var (name, value) in version1)
        {
            // Copies are detached before reuse; ``value`` still has its original parent.
            if (!Moves.TryGetValue(name, out var moved)) continue;
            // Group and member names both go through the same AppSettings.GroupName conversion.
            // For example, "fontSize" lands under the converted "Terminal" group with the
            // converted "FontSize" member.
            var groupName = AppSettings.GroupName(moved.Group);
            // The group object is created only for the first field that belongs to it. Later
            // fields of the same group, such as "fontSize" after "fontFamily", are added to that
            // same object.
            output[groupName] ??= new JsonObject();
            var group = (JsonObject)output[groupName]!;
            // A JsonNode can have only one parent, and value is still attached to version1, so
            // assigning it directly would throw. A field stored as JSON null stays null here and
            // is written as an explicit null member rather than being left out.
            group[AppSettings.GroupName(moved.Member)] = value?.DeepClone();
        }

        // The result holds the version plus only those groups that received at least one moved
        // field.
        return output;
    }
}
