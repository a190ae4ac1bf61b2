namespace Braneto.Desktop;

internal interface IUpdateInstaller
{
    /// <summary>
    /// True when installing the update ends shells that would otherwise be kept running across it.
    /// </summary>
    bool EndsKeptShells { get; }
    Task<UpdateInstallResult> InstallAsync(string file, CancellationToken cancel);
}

/// <summary>
/// The states an update passes through.
/// </summary>
internal static class UpdateStates
{
    public const string Downloading = "downloading";
    public const string Ready = "ready";
    public const string Installing = "installing";
    public const string Failed = "failed";

    // An install the app will not update itself: a development build, or a
    // package format it does not drive.
    public const string ByHand = "byHand";
}
