namespace Braneto.Desktop.Messaging;

/// <summary>
/// A user prompt to the per-repo AI assistant.
/// <see cref="At"/> is the time the prompt was made.
/// </summary>
internal sealed record AgentPrompt(string Text, string At);
