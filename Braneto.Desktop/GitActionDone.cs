namespace Braneto.Desktop;

/// <summary>
/// Outcome of a git action: whether it succeeded, and optionally the name something was kept under.
/// </summary>
internal sealed record GitActionDone(bool Ok, string? Kept = null);
