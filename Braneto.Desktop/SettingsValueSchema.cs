/*
 * Immutable settings records for sessions, safety, logging, recording and SSH, each with defaults
 * set on init-only properties and a Normalize method that returns a copy built with `with`. Only
 * the session and SSH records change values in Normalize; the others return themselves, so callers
 * should keep the returned record.
 */
using System;
using System.Collections.Generic;

namespace Braneto.Desktop;

internal sealed record SessionSettings
{
    public string Restore { get; init; } = "scrollback";
    public int HistoryDays { get; init; } = 30;
    public bool HistoryWarn { get; init; } = true;
    public int HistoryWarnGb { get; init; } = 2;
    /// <summary>
    /// Defaults to 0, the same value Normalize uses as its fallback.
    /// </summary>
    public int HiddenScrollback { get; init; }
    public bool SaveOutput { get; init; } = true;
    public bool RedactSecrets { get; init; }
    public bool BackgroundShells { get; init; }
    public bool BackgroundAtSignIn { get; init; }

    /// <summary>
    /// HistoryDays treats any negative value as 30 and caps large values, so -5 becomes 30 and
    /// 40000 becomes 36500, while 0 is kept. HistoryWarnGb is clamped to 1–1000, so 0 becomes 1 and
    /// 5000 becomes 1000.
    /// </summary>
    public SessionSettings Normalize() => this with
    {
        Restore = SettingChecks.OneOf(Restore, SettingValues.RestoreSession.All, "scrollback"),
        HistoryDays = HistoryDays < 0 ? 30 : Math.Min(HistoryDays, 36500),
        HistoryWarnGb = Math.Clamp(HistoryWarnGb, 1, 1000),
        HiddenScrollback = SettingChecks.OneOf(HiddenScrollback, SettingValues.HiddenScrollback.All, 0),
    };
}

internal sealed record SafetySettings
{
    public IReadOnlyList<EnvironmentSetting> Environments { get; init; }
    public string ProdPaste { get; init; } = "always";
    public bool ProdTint { get; init; }
    public bool PasteWarning { get; init; } = true;
    public IReadOnlyList<string> PasteWarningOff { get; init; }

    /// <summary>
    /// Returns this same instance with no value checks.
    /// </summary>
    public SafetySettings Normalize() => this;
}

internal sealed record LoggingSettings
{
    public string Folder { get; init; }
    public string Format { get; init; } = "plain";
    public bool Timestamps { get; init; }
    public bool Redact { get; init; } = true;
    public int KeepDays { get; init; }
    public IReadOnlyList<string> Tags { get; init; }
    public IReadOnlyList<string> Profiles { get; init; }

    public LoggingSettings Normalize() => this;
}

internal sealed record RecordingSettings
{
    /// <summary>
    /// Also serves as MaxMb's default, which Normalize leaves unchanged.
    /// </summary>
    public const int DefaultMaxMb = 100;

    public string Folder { get; init; }
    public bool Redact { get; init; } = true;
    public bool Agents { get; init; }
    public int MaxMb { get; init; } = DefaultMaxMb;

    public RecordingSettings Normalize() => this;
}

internal sealed record SshSettings
{
    public bool KeepAlive { get; init; } = true;
    public bool Reconnect { get; init; } = true;
    public IReadOnlyDictionary<string, string> Attach { get; init; }
    public IReadOnlyList<SshConnection> Connections { get; init; }
    public IReadOnlyList<PortForward> Forwards { get; init; }

    /// <summary>
    /// Connections and forwards are both passed through SshConnections.Normalize; KeepAlive,
    /// Reconnect and Attach are kept as they are.
    /// </summary>
    public SshSettings Normalize() => this with
    {
        Connections = SshConnections.Normalize(Connections),
        Forwards = SshConnections.Normalize(Forwards),
    };
}
