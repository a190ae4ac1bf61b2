namespace Braneto.Desktop;

/// <summary>
/// One step shown while an update is handled: the line to show, an optional
/// note and percentage, whether work is in progress, and whether the user may
/// put the update off.
/// </summary>
internal sealed record UpdateGateStep(string Line, string? Note = null, int? Percent = null,
    bool Busy = false, bool CanPutOff = false);
