namespace Braneto.Desktop;

/// <summary>Where Codex keeps its per-user files.</summary>
/// <remarks>Codex moves this directory when CODEX_HOME is set, so that variable is honoured
/// rather than assuming <c>~/.codex</c>.</remarks>
internal static class CodexFiles
{
    /// <summary>Overrides the per-user directory.</summary>
    private const string HomeVariable = "CODEX_HOME";

    private const string Folder = ".codex";

    /// <summary>The session logs, one <c>rollout-*.jsonl</c> a session, in folders by date.</summary>
    private const string Sessions = "sessions";

    /// <summary>The models Codex last fetched for its picker.</summary>
    private const string ModelsCacheFile = "models_cache.json";

    /// <summary>The user's settings, the model Codex starts with among them.</summary>
    private const string ConfigFile = "config.toml";

    /// <summary>The directory Codex keeps its files in, honouring a moved one.</summary>
    public static string Home()
    {
        string? configured = Environment.GetEnvironmentVariable(HomeVariable);
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Folder)
            : configured;
    }

    public static string SessionsDirectory() => Path.Combine(Home(), Sessions);

    public static string ModelsCache() => Path.Combine(Home(), ModelsCacheFile);

    public static string Config() => Path.Combine(Home(), ConfigFile);
}
