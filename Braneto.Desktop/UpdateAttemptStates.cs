namespace Braneto.Desktop;

// UpdateAttempts.Record's `state` argument. UpdateGate names each handoff's state when it
// records it, so the vocabulary is down to the ones that no longer end the run. A wrong spelling
// is a run of UpdateGateTests; the cost of a constant is when the names waver, which is late.
internal static class UpdateAttemptStates
{
    public const string Downloading = "downloading";
    /// <summary>
    /// Camel case, unlike the others, so spell it exactly as written when recording.
    /// </summary>
    public const string HandedOff = "handedOff";
    public const string Done = "done";
    public const string Failed = "failed";
}
