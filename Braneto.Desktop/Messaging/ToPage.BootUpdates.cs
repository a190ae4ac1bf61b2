using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braneto.Shared;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// The notifications the desktop host posts TO the web UI, each carrying a <c>Type</c> tag.
/// </summary>
internal static partial class ToPage
{
    /// <summary>Everything the page needs before it can lay itself out.</summary>
    internal sealed partial record Boot : IHostMessage;

    /// <summary>Security details for the page.</summary>
    internal sealed record SecurityInfo(
        string NewRecoveryCode,
        int Archives);

    /// <summary>About — version, data directory, remote version and recent crashes.</summary>
    internal sealed record AboutInfo(
        string Version,
        string DataDir,
        int RemoteVersion,
        IReadOnlyList<RecentCrash> Crashes);

    /// <summary>The machine's installed fonts for the pickers.</summary>
    internal sealed record Fonts([property: JsonPropertyName("fonts")] IReadOnlyList<string> Monospace, IReadOnlyList<string> UiFonts, IReadOnlyList<string> BoldFonts) : IHostMessage
    {
        public static string Type => "fonts";
    }

    /// <summary>The available terminal profiles.</summary>
    internal sealed record ProfileList(IEnumerable<ProfileSummary> Profiles) : IHostMessage
    {
        public static string Type => "profiles";
    }

    /// <summary>The loaded plugins.</summary>
    internal sealed record PluginList(object Plugins) : IHostMessage
    {
        public static string Type => "plugins";
    }

    /// <summary>A terminal profile as the settings page shows it.</summary>
    internal sealed record ProfileSummary(string Id, string Name, string Description, string Icon, string Source, IReadOnlyList<string> Tags, string? StartCommand = null, string? ShellIcon = null);

    /// <summary>A background update check has begun.</summary>
    internal sealed record UpdateChecking() : IHostMessage
    {
        public static string Type => "update:status";
        public bool Checking { get; } = true;
    }

    /// <summary>The settled update state, pushed to the page after a check finishes.</summary>
#if LEFT_OUT // a copy: ToPage.UpdateStatus is built from ToPage.UpdatesHistory.cs
    internal sealed partial record UpdateStatus(
        string Current,
        long? CheckedAt,
        bool Failed,
        UpdateAvailable? Available,
        UpdateProgress? Progress) : IHostMessage;
#endif
}
