using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>
/// A Claude tool call as the compact view shows it while its result is awaited: the tool, the
/// verb and subject its line carries, and what the result is read against (the shell command,
/// the to-do progress, the questions asked).
/// </summary>
internal sealed record ClaudeCall(
    string Name,
    string Verb,
    string Subject,
    string? Command,
    string? Progress,
    IReadOnlyList<CompactQuestion>? Questions);
