/*
 * Holds the application's settings as an immutable record: a version plus seventeen groups, each
 * starting as a fresh default instance. A partial update arrives as a group name and a JSON
 * element. WithGroup finds the setter for that name, which deserializes the element into the
 * group's type with the shared options and swaps it in through a with-expression, then normalizes
 * the whole record. Normalize puts a default in place of any null group, calls each group's own
 * Normalize and stamps the current version.
 */
using System.Text.Json;

namespace Braneto.Desktop;

internal sealed record AppSettings
{
    /// <summary>
    /// Normalize always overwrites Version with this value, so a loaded older Version is not kept.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading, and
    /// WriteIndented adds line breaks to written output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Keys are compared ordinally, so "uiState" matches but "UiState" does not, and WithGroup then
    /// leaves the settings unchanged. Each setter replaces its whole group, and Read builds a new
    /// instance, so fields missing from the JSON are not carried over from the current group.
    /// </summary>
    private static readonly Dictionary<string, Func<AppSettings, JsonElement, AppSettings>> Setters = new(StringComparer.Ordinal)
    {
        [GroupName(nameof(Terminal))] = (s, v) => s with { Terminal = Read<TerminalSettings>(v) },
        [GroupName(nameof(Interface))] = (s, v) => s with { Interface = Read<InterfaceSettings>(v) },
        [GroupName(nameof(Shells))] = (s, v) => s with { Shells = Read<ShellSettings>(v) },
        [GroupName(nameof(Commands))] = (s, v) => s with { Commands = Read<CommandSettings>(v) },
        [GroupName(nameof(Notifications))] = (s, v) => s with { Notifications = Read<NotificationSettings>(v) },
        [GroupName(nameof(Session))] = (s, v) => s with { Session = Read<SessionSettings>(v) },
        [GroupName(nameof(Safety))] = (s, v) => s with { Safety = Read<SafetySettings>(v) },
        [GroupName(nameof(Logging))] = (s, v) => s with { Logging = Read<LoggingSettings>(v) },
        [GroupName(nameof(Recording))] = (s, v) => s with { Recording = Read<RecordingSettings>(v) },
        [GroupName(nameof(Ssh))] = (s, v) => s with { Ssh = Read<SshSettings>(v) },
        [GroupName(nameof(Agents))] = (s, v) => s with { Agents = Read<AgentSettings>(v) },
        [GroupName(nameof(Changes))] = (s, v) => s with { Changes = Read<ChangeSettings>(v) },
        [GroupName(nameof(Remote))] = (s, v) => s with { Remote = Read<RemoteSettings>(v) },
        [GroupName(nameof(Phone))] = (s, v) => s with { Phone = Read<PhoneSettings>(v) },
        [GroupName(nameof(Clips))] = (s, v) => s with { Clips = Read<ClipSettings>(v) },
        [GroupName(nameof(UiState))] = (s, v) => s with { UiState = Read<UiState>(v) },
        [GroupName(nameof(Data))] = (s, v) => s with { Data = Read<SettingsData>(v) },
    };

    public int Version { get; init; } = CurrentVersion;
    public TerminalSettings Terminal { get; init; } = new();
    public InterfaceSettings Interface { get; init; } = new();
    public ShellSettings Shells { get; init; } = new();
    public CommandSettings Commands { get; init; } = new();
    public NotificationSettings Notifications { get; init; } = new();
    public SessionSettings Session { get; init; } = new();
    public SafetySettings Safety { get; init; } = new();
    public LoggingSettings Logging { get; init; } = new();
    public RecordingSettings Recording { get; init; } = new();
    public SshSettings Ssh { get; init; } = new();
    public AgentSettings Agents { get; init; } = new();
    public ChangeSettings Changes { get; init; } = new();
    public RemoteSettings Remote { get; init; } = new();
    public PhoneSettings Phone { get; init; } = new();
    public ClipSettings Clips { get; init; } = new();
    public UiState UiState { get; init; } = new();
    public SettingsData Data { get; init; } = new();

    /// <summary>
    /// A JSON null for a group sets that property to null and skips its initializer, so each group
    /// is null-checked before its Normalize is called.
    /// </summary>
    public AppSettings Normalize()
    {
        return this with
        {
            Version = CurrentVersion,
            Terminal = (Terminal ?? new()).Normalize(),
            Interface = (Interface ?? new()).Normalize(),
            Shells = (Shells ?? new()).Normalize(),
            Commands = (Commands ?? new()).Normalize(),
            Notifications = (Notifications ?? new()).Normalize(),
            Session = (Session ?? new()).Normalize(),
            Safety = (Safety ?? new()).Normalize(),
            Logging = (Logging ?? new()).Normalize(),
            Recording = (Recording ?? new()).Normalize(),
            Ssh = (Ssh ?? new()).Normalize(),
            Agents = (Agents ?? new()).Normalize(),
            Changes = (Changes ?? new()).Normalize(),
            Remote = (Remote ?? new()).Normalize(),
            Phone = (Phone ?? new()).Normalize(),
            Clips = (Clips ?? new()).Normalize(),
            UiState = (UiState ?? new()).Normalize(),
            Data = (Data ?? new()).Normalize(),
        };
    }

    /// <summary>
    /// For example, "UiState" becomes "uiState" and "Ssh" becomes "ssh". These are the same names
    /// the camelCase policy in Json writes, so setter keys match the saved groups.
    /// </summary>
    public static string GroupName(string property)
    {
        return JsonNamingPolicy.CamelCase.ConvertName(property);
    }

    public AppSettings WithGroup(string group, JsonElement values)
    {
        // An unknown group returns this same instance without normalizing it.
        return Setters.TryGetValue(group, out var set)
            ? set(this, values).Normalize()
            : this;
    }

    private static T Read<T>(JsonElement values) where T : new()
    {
        // A JSON null literal deserializes to null, so a default T takes its place. JSON that
        // doesn't fit T throws JsonException, and the exception passes out through WithGroup.
        return JsonSerializer.Deserialize<T>(values, Json) ?? new();
    }
}
