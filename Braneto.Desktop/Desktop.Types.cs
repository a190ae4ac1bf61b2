/*
 * Immutable record types that carry context-size figures and file-edit details; they hold values
 * and define no behavior.
 */
using System.Collections.Generic;

namespace Braneto.Desktop;

/// <summary>
/// Tokens is nullable, so a token count may be absent.
/// </summary>
internal sealed record ContextFigures(double Used, long Size, long? Tokens);

internal sealed record EditReplace(string Old, string New, bool ReplaceAll);

internal sealed record EditContent(string Pane, string Session, string Tool, string File, string Cwd, IReadOnlyList<EditReplace> Edits, string Content, string NewSource, string Original, bool Truncated);
