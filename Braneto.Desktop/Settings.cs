using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braneto.Desktop;

internal sealed record CommandSettings
{
    public IReadOnlyList<SnippetSetting> Snippets { get; init; }
    public IReadOnlyList<TriggerSetting> Triggers { get; init; }

    /// <summary>The user's commands (design §4.13). A missing field — an older settings file — is the built-in
    /// set, so nothing has to migrate; a list the user cleared stays cleared.</summary>
    public IReadOnlyList<ActionSetting> Actions { get; init; }

    public const int MaxTriggers = 40;
    private const int MaxPattern = 300;

    public CommandSettings Normalize() => this with
    {
        Triggers = NormalizeTriggers(Triggers),
        Actions = NormalizeActions(Actions),
    };

    private static List<ActionSetting> NormalizeActions(IReadOnlyList<ActionSetting>? actions)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);

        return (actions ?? Desktop.Actions.Defaults)
            .Where(a => !string.IsNullOrWhiteSpace(a.Id) && !string.IsNullOrWhiteSpace(a.Name)
                && !string.IsNullOrWhiteSpace(a.Target) && ids.Add(a.Id))
            .Take(Desktop.Actions.MaxActions)
            .Select(a => a with
            {
                Name = a.Name.Trim(),
                Target = a.Target.Trim(),
                Arguments = SettingChecks.Trimmed(a.Arguments),
                Shortcut = SettingChecks.Trimmed(a.Shortcut),
            })
            .ToList();
    }

    private static List<TriggerSetting> NormalizeTriggers(IReadOnlyList<TriggerSetting>? triggers)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);

        return (triggers ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t.Pattern) && !string.IsNullOrWhiteSpace(t.Id) && ids.Add(t.Id))
            .Take(MaxTriggers)
            .Select(t => t with
            {
                Pattern = t.Pattern.Length > MaxPattern ? t.Pattern[..MaxPattern] : t.Pattern,
                Action = SettingChecks.OneOf(t.Action, SettingValues.TriggerAction.All, "highlight"),
                Scope = SettingValues.TriggerScope.IsValid(t.Scope) ? t.Scope : "all",
                Name = SettingChecks.Trimmed(t.Name),
                Color = SettingChecks.HasColourShape(t.Color) ? t.Color : null,
            }).ToList();
    }
}

/// <summary>Automatic history (design §4.4) — separate from Snippets (§2.6), which is curated reusable text.</summary>
internal sealed record ClipSettings
{
    public bool Enabled { get; init; } = true;
    /// <summary>Copies from other applications (browsers, editors), not just the terminal.</summary>
    public bool OtherApps { get; init; } = true;
    /// <summary>Keep the history through a restart, and let Sync include it (design §4.4.1).</summary>
    public bool Keep { get; init; } = true;
    /// <summary>Maximum entries.</summary>
    public int Limit { get; init; } = 100;

    public ClipSettings Normalize() => this with { Limit = Math.Clamp(Limit, 10, 1000) };
}

/// <summary>Settings → Phone Access (design §4.10): share this instance with a phone on the same network.</summary>
internal sealed record PhoneSettings
{
    public const int DefaultPort = 8765;
    public const int MinPort = 1024, MaxPort = 65535;

    public bool Enabled { get; init; }
    public int Port { get; init; } = DefaultPort;
    /// <summary>Which events get a push: "always" | "needs-input" | "off".</summary>
    public string Alerts { get; init; } = "always";
    /// <summary>Paired clients see only "waiting" / "done" — never text, paths, URLs or clips.</summary>
    public bool HideDetails { get; init; }
    /// <summary>Master switch for any input from a phone; when on, open/close default to it too unless the
    /// flags below override.</summary>
    public bool AllowTyping { get; init; }
    /// <summary>Master switch for Open and New terminal.</summary>
    public bool? AllowOpening { get; init; }
    /// <summary>Master switch for Close and its confirmation.</summary>
    public bool? AllowClosing { get; init; }
    /// <summary>Clipboard sync (design §4.10.6): both directions, available alongside Sync (design §4.12) but
    /// independent of it.</summary>
    public bool Clips { get; init; } = true;
    /// <summary>Counter-prompt relay (design §4.10.7): a phone's own prompts flow both ways once paired.</summary>
    public bool SharePrompts { get; init; } = true;
    /// <summary>What a big monitor does when a phone attaches (design §4.33): "keep" leaves the PC as captured,
    /// "phone" rewidens it to the phone's viewport so the TUI stays full, "halves" multiplies the phone's width
    /// by two (design §4.16.4) — the same redraw reflowed to two columns, room to read without readout control.</summary>
    public string PcSize { get; init; } = "keep";

    public PhoneSettings Normalize() => this with
    {
        Port = Port is >= MinPort and <= MaxPort ? Port : DefaultPort,
        AllowOpening = AllowOpening ?? AllowTyping,
        AllowClosing = AllowClosing ?? AllowTyping,
        Alerts = SettingChecks.OneOf(Alerts, SettingValues.PhoneAlerts.All, "always"),
        PcSize = SettingChecks.OneOf(PcSize, SettingValues.PcSize.All, "keep"),
    };
}

/// <summary>Settings → Notifications and Sounds (design §4.35).</summary>
internal sealed record NotificationSettings
{
    public bool NeedsInput { get; init; } = true;
    public bool Error { get; init; } = true;
    public bool Done { get; init; } = true;
    /// <summary>Whether the reserved jump hotkey (design §4.21.3) is offered on this machine.</summary>
    public bool JumpHotkey { get; init; }
    public string SoundNeedsInput { get; init; } = "ping-1";
    public string SoundError { get; init; } = "none";
    public string SoundDone { get; init; } = "none";
    public string SoundQuit { get; init; } = "none";
    public int SoundVolume { get; init; } = 60;
    /// <summary>Output device for cues — empty for the system's default (design §4.35.4).</summary>
    public string SoundDevice { get; init; } = "";

    public NotificationSettings Normalize() => this with
    {
        SoundNeedsInput = SettingChecks.OneOf(SoundNeedsInput, SettingValues.Sound.All, "ping-1"),
        SoundError = SettingChecks.OneOf(SoundError, SettingValues.Sound.All, "none"),
        SoundDone = SettingChecks.OneOf(SoundDone, SettingValues.Sound.All, "none"),
        SoundQuit = SettingChecks.OneOf(SoundQuit, SettingValues.Sound.All, "none"),
        SoundVolume = Math.Clamp(SoundVolume, 0, 100),
        SoundDevice = SettingChecks.Trimmed(SoundDevice),
    };
}
