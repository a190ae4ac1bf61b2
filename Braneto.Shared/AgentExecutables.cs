namespace Braneto.Shared;

/// <summary>Executable names.</summary>
internal static class AgentExecutables
{
    /// <summary>The lifecycle-hook executable.</summary>
    public const string Hook = "braneto-hook";

    /// <summary>Claude Code.</summary>
    public const string Claude = "claude";
    /// <summary>OpenAI Codex.</summary>
    public const string Codex = "codex";
    /// <summary>
    /// The Braneto command-line executable; the hook and askpass names add a suffix to it.
    /// </summary>
    public const string Cli = "braneto";

    /// <summary>The askpass executable.</summary>
    public const string Askpass = "braneto-askpass";
}
