namespace Braneto.Desktop.Services;

/// <summary>A settings save: Previous replaced by Current.</summary>
internal sealed record SettingsSaved(AppSettings Previous, AppSettings Current);

/// <summary>
/// Holds the current settings, saves them, and says when they change.
/// </summary>
internal sealed class SettingsStore : ISettingsStore
{
    /// <summary>Raised when settings are saved, carrying what was replaced.</summary>
    public event Action<SettingsSaved>? Saved;

    /// <summary>
    /// Loaded once, when the store is built.
    /// </summary>
    public AppSettings Current { get; private set; } = SettingsFile.Load();

    public void Save(AppSettings settings)
    {
        // Taken before the swap, so the event can carry what was replaced.
        var previous = Current;
        Current = settings;

        Storage.Try(() => SettingsFile.Save(settings));
        Saved?.Invoke(new SettingsSaved(previous, settings));
    }
}
