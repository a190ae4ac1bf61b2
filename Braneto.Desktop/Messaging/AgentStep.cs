namespace Braneto.Desktop.Messaging;

/// <summary>
/// One step of the assistant's response: a final <c>reply</c> or a <c>tool</c> call (the
/// latter carrying the <see cref="Tool"/> name).
/// <see cref="At"/> is the time the step was made.
/// </summary>
internal sealed record AgentStep(string Kind, string Text, string At, string? Tool = null, bool Failed = false);

/// <summary>The step kinds carried by <see cref="Messaging.AgentStep.Kind"/>.</summary>
internal static class AgentStepKind
{
    public const string Reply = "reply";
    public const string Tool = "tool";
    /// <summary>
    /// Holds every constant this class defines; a kind added above must also be added here to be
    /// listed.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Reply, Tool };
}
