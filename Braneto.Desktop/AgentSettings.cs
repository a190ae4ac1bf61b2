/*
 * Four settings records, each built with defaults on init-only properties and each offering a
 * Normalize that returns a copy made with `with`. Those Normalize methods hand each checked choice
 * to the helpers in SettingChecks, with its allowed set from SettingValues and a fallback equal to
 * the property's own default, so the fallback stays in step only if both are changed together.
 */
using System.Collections.Generic;
using System.Linq;

namespace Braneto.Desktop
{
    // Local agent log tracking and how much of it is shown.
    internal sealed record AgentSettings
    {
        // Off: no Claude or Codex talk sessions are watched.
        public bool Integration { get; init; } = true;
        // Most agents watched at once.
        public int Limit { get; init; } = 12;
        public bool ReadDefault { get; init; } = true;
        public bool ApiAllowInput { get; init; }
        public string Line { get; init; } = "on";
        public string CostDisplay { get; init; } = "cost";
        public bool ClaudeUsage { get; init; } = true;
        public bool CodexUsage { get; init; } = true;
        public bool ClaudeLimits { get; init; } = true;
        public bool RefreshLimits { get; init; } = true;

        /// <summary>
        /// Only Limit is checked here; Line, CostDisplay and every flag pass through unchanged,
        /// whatever text or value they hold.
        /// </summary>
        public AgentSettings Normalize() => this with { Limit = SettingChecks.OneOf(Limit, SettingValues.AgentLimit.All, 12) };
    }

    // Review of what local work changed here and how it is shown.
    internal sealed record ChangeSettings
    {
        public bool Enabled { get; init; } = true;
        public string Placement { get; init; } = "split";
        public bool Links { get; init; } = true;
        public bool Button { get; init; } = true;
        // Off: no keystroke of its own.
        public bool Shortcut { get; init; } = true;
        // Where the list comes from.
        public string Source { get; init; } = "path";
        // What the list is drawn against.
        public string Compare { get; init; } = "session";
        public string Keep { get; init; } = "terminal";
        // Context lines around each change.
        public int Context { get; init; } = 3;
        public bool Highlight { get; init; } = true;
        // Off: long lines run to the side instead.
        public bool Wrap { get; init; }
        /// <summary>
        /// Normalize checks this against the allowed sizes, with 2048 as the fallback it passes.
        /// </summary>
        public int MaxFileKb { get; init; } = 2048;
        public string Layout { get; init; } = "inline";
        public string Follow { get; init; } = "offer";
        public string NewFile { get; init; } = "file";
        public bool ShellFiles { get; init; } = true;

        /// <summary>
        /// Each string or number choice is checked with its own allowed set and a fallback matching
        /// its initializer, such as "split" for Placement and 3 for Context; the flags Enabled,
        /// Links, Button, Shortcut, Highlight, Wrap and ShellFiles are copied unchanged.
        /// </summary>
        public ChangeSettings Normalize() => this with
        {
            Placement = SettingChecks.OneOf(Placement, SettingValues.ChangePlacement.All, "split"),
            Source = SettingChecks.OneOf(Source, SettingValues.ChangeSource.All, "path"),
            Compare = SettingChecks.OneOf(Compare, SettingValues.ChangeCompare.All, "session"),
            Keep = SettingChecks.OneOf(Keep, SettingValues.ChangeKeep.All, "terminal"),
            Context = SettingChecks.OneOf(Context, SettingValues.ChangeContext.All, 3),
            MaxFileKb = SettingChecks.OneOf(MaxFileKb, SettingValues.ChangeMaxFileKb.All, 2048),
            Layout = SettingChecks.OneOf(Layout, SettingValues.ChangeLayout.All, "inline"),
            Follow = SettingChecks.OneOf(Follow, SettingValues.ChangeFollow.All, "offer"),
            NewFile = SettingChecks.OneOf(NewFile, SettingValues.ChangeNewFile.All, "file")
        };
    }

    internal sealed record RemoteSettings
    {
        /// <summary>
        /// Has no initializer and Normalize does not fill it, so code reading it gets whatever the
        /// creator supplied.
        /// </summary>
        public IReadOnlyDictionary<string, string> Setup { get; init; }

        // Nothing to clamp.
        public RemoteSettings Normalize() => this;
    }

    internal sealed record UiState
    {
        public bool TourSeen { get; init; }
        public IReadOnlyList<string> RemotePinned { get; init; }
        public IReadOnlyDictionary<string, long> RemoteRecent { get; init; }
        public ThemeWindowColors? WindowColors { get; init; }
        public bool StopAgentConfirmed { get; init; }
        public string? SkippedVersion { get; init; }
        public string WhatsNewSeen { get; init; }
        public bool WhatsNewOff { get; init; }

        /// <summary>
        /// The four window colours are kept or dropped together: if Background, Frame and Text pass
        /// IsHexColour but Accent does not, WindowColors becomes null and the other three are lost
        /// too; every other field is copied unchanged.
        /// </summary>
        public UiState Normalize() => this with
        {
            WindowColors = WindowColors is { } c
                && new[] { c.Background, c.Frame, c.Text, c.Accent }.All(SettingChecks.IsHexColour)
                    ? c
                    : null
        };
    }
}
