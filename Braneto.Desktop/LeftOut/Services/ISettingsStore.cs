/*
 * Holds the current app settings, accepts replacements through Save, and offers a nullable Saved
 * event.
 */
namespace Braneto.Desktop.Services;

internal interface ISettingsStore
{
    AppSettings Current { get; }
    event Action<SettingsSaved>? Saved;
    void Save(AppSettings settings);
}
