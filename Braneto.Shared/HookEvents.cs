namespace Braneto.Shared;

/// <summary>The agents' hook events Braneto listens to, and whether each is about a tool (and so takes a matcher).</summary>
internal static class HookEvents
{
    public static readonly IReadOnlyList<(string Name, bool Tool)> Claude =
    [
        ("SessionStart", false), ("UserPromptSubmit", false), ("PreToolUse", true), ("PostToolUse", true),
        ("PermissionRequest", true), ("PreCompact", false), ("Stop", false), ("StopFailure", false),
        ("SubagentStop", false), ("SessionEnd", false),
    ];

    public static readonly IReadOnlyList<(string Name, bool Tool)> Codex =
    [
        ("SessionStart", false), ("UserPromptSubmit", false), ("PreToolUse", true), ("PostToolUse", true), ("Stop", false),
    ];
}
