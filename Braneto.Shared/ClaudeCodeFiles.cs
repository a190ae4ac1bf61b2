namespace Braneto.Shared;

/// <summary>Where Claude Code keeps its per-user files.</summary>
/// <remarks>Claude Code relocates this directory when CLAUDE_CONFIG_DIR is set, so
/// that variable is honoured rather than assuming <c>%USERPROFILE%\.claude</c>.</remarks>
internal static class ClaudeCodeFiles
{
    /// <summary>Overrides the per-user directory.</summary>
    public const string ConfigVariable = "CLAUDE_CONFIG_DIR";

    /// <summary>Points Claude Code's bash tool at Git Bash.</summary>
    public const string GitBashVariable = "CLAUDE_CODE_GIT_BASH_PATH";

    public const string Folder = ".claude";
    public const string Settings = "settings.json";
    public const string LocalSettings = "settings.local.json";

    /// <summary>Claude Code's per-project state folder beneath the config directory.</summary>
    public const string Projects = "projects";

    /// <summary>The directory Claude Code keeps its settings in, honouring a relocated installation.</summary>
    public static string ConfigDirectory()
    {
        string? configured = Environment.GetEnvironmentVariable(ConfigVariable);
        return configured is null || string.IsNullOrWhiteSpace(configured) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Folder) : configured;
    }
}
