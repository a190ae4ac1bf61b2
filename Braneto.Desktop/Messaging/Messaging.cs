/*
 * Declares immutable records carrying a clip's fields and a rule's text, decision and command, and
 * gathers the three clip kind strings into one list.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

/// <summary>A clip as the phone sees it.</summary>
internal sealed record ClipView(
    string Id, string Kind, string Text, int Lines, int Chars, string Source,
    long At, bool Pinned, int Width, int Height, long Bytes, bool? Folder);

internal static class ClipForms {
    public const string Text = "text", Path = "path", Picture = "picture";
    /// <summary>
    /// A new kind constant is only in All once it is also listed here.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Text, Path, Picture];
}

/// <summary>A standing rule's agent-neutral projection.</summary>
internal sealed record AgentRuleView(
    string Text, string Decision, string Source, string Command, string Why);

/// <summary>
/// Every field defaults to an empty string, so a choice can be built from only the fields it sets.
/// </summary>
internal sealed record AgentRuleChoice(
    string Text = "", string Decision = "", string Command = "");
