using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Desktop;

/// <summary>
/// The settings file: a missing/broken file is defaults.
/// </summary>
internal static class SettingsFile
{
    /// <summary>Names in the retired assistant settings group.</summary>
    private static class RetiredAssistant
    {
        public const string Group = "ai";
        public const string Provider = "provider";
        public const string Anthropic = "anthropic";
    }

    private const string FileName = "settings.json";
    private const string Version1Copy = "settings.v1.json";

    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, FileName);

    /// <summary>Reads settings.json. A missing or invalid file is treated as defaults.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;

        try
        {
            var root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                : null;
            if (root == null) return Defaults();

            if (!SettingsMigration.IsVersion1(root))
                return (JsonSerializer.Deserialize<AppSettings>(root, AppSettings.Json) ?? new()).Normalize();

            // The original layout is kept on disk once, then the file is rewritten
            // in the current one.
            var copy = Path.Combine(Path.GetDirectoryName(path)!, Version1Copy);
            if (!File.Exists(copy)) File.Copy(path, copy);

            var settings = (JsonSerializer.Deserialize<AppSettings>(SettingsMigration.ToVersion2(root), AppSettings.Json) ?? new()).Normalize();
            Save(settings, path);
            return settings;
        }
        catch (Exception ex) when (Services.Storage.IsFileError(ex) || ex is JsonException)
        {
            return Defaults();
        }
    }

    private static AppSettings Defaults() => new AppSettings().Normalize();

    /// <summary>Whether the file's retired assistant group chose Anthropic. A missing or unreadable file didn't.</summary>
    public static bool NamesAnthropicAssistant(string? path)
    {
        path ??= DefaultPath;

        try
        {
            return File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
                && root[RetiredAssistant.Group] is JsonObject group
                && group[RetiredAssistant.Provider] is JsonValue provider
                && provider.TryGetValue<string>(out var name)
                && name == RetiredAssistant.Anthropic;
        }
        catch (Exception ex) when (Services.Storage.IsFileError(ex) || ex is JsonException)
        {
            return false;
        }
    }

    /// <summary>Writes the settings atomically, creating the folder first.</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AppPaths.WriteAtomically(path, JsonSerializer.Serialize(settings, AppSettings.Json));
    }
}
