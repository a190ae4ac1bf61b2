using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>One front-end plugin: a script in the plugins folder, known by its file name.</summary>
internal sealed record Plugin(string Id, string Source);

/// <summary>
/// The page's plugins: the scripts in the plugins folder of the app's data. The page runs each
/// one whose id Settings hasn't switched off.
/// </summary>
internal static class Plugins
{
    private const string FolderName = "plugins";
    private const string Extension = ".js";

    public static string FolderPath => Path.Combine(AppPaths.DataDirectory, FolderName);

    /// <summary>Every plugin in the folder, by id. One that can't be read yet (still being copied in) is left for the next list.</summary>
    public static IReadOnlyList<Plugin> Load()
    {
        if (!Directory.Exists(FolderPath))
        {
            return [];
        }

        var plugins = new List<Plugin>();
        foreach (var file in Directory.EnumerateFiles(FolderPath, "*" + Extension).Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                plugins.Add(new Plugin(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file)));
            }
            catch (Exception e) when (Storage.IsFileError(e))
            {
            }
        }

        return plugins;
    }
}
