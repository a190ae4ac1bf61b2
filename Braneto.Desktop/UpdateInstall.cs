using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>The outcome of starting an update: running, failed with an error, or a command to run by hand.</summary>
internal sealed record UpdateInstallResult(bool Started, string? Error = null, string? Command = null) {
    /// <summary>
    /// Started is true only in this shared instance. The other two outcomes carry an Error or a
    /// Command instead.
    /// </summary>
    public static readonly UpdateInstallResult Running = new(true);

    public static UpdateInstallResult Failed(string error) => new(false, Error: error);

    public static UpdateInstallResult ByHand(string command) => new(false, Command: command);
}
