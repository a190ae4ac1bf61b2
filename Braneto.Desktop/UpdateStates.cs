namespace Braneto.Desktop;

// update-state.json's `state` — one state, two writers across a run (the check writes
// downloading, then ready if the file lands). updater.js reads the value; the spellings have to
// stay in step with it.
internal static class UpdateStates
{
    public const string Downloading = "downloading";
    public const string Ready = "ready";
    public const string Installing = "installing";
    public const string Failed = "failed";
    /// <summary>
    /// Camel case; updater.js reads this spelling, so changing it needs a matching change there.
    /// </summary>
    public const string ByHand = "byHand";
}
