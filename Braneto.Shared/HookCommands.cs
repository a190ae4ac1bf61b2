namespace Braneto.Shared;

/// <summary>Command words understood by the bundled lifecycle hook executable.</summary>
internal static class HookCommands
{
    /// <summary>
    /// These are command words the hook executable parses, so keep both sides identical.
    /// </summary>
    public const string Hook = "hook";
    public const string StatusLine = "statusline";
}
