namespace Braneto.Desktop.Messaging;

/// <summary>
/// An input variable a task asks for. <see cref="Options"/> non-null marks a select (the answer
/// is one of those values); <see cref="Password"/> a masked free text.
/// </summary>
internal sealed record TaskInput(string Id, string? Description, string? Default, IReadOnlyList<string>? Options, bool Password, string? File);
