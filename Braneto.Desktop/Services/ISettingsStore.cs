using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop.Services;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Reads and saves settings, and announces each save.</summary>
internal interface ISettingsStore
{
    /// <summary>The settings as they stand now.</summary>
    AppSettings Current { get; }

    /// <summary>Raised after each save.</summary>
    event Action<SettingsSaved> Saved;

    /// <summary>Saves the settings and announces the change.</summary>
    void Save(AppSettings settings);
}
