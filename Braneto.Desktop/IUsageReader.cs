namespace Braneto.Desktop;

// The Claude Code OAuth usage figure, kept behind its own interface so a test can stand a reader
// in for the real one rather than redirecting the user's profile. One reader, one service — this
// backs the desktop meanwhile modal and the quit prompt.
internal interface IUsageReader
{
    // Rereads `.credentials.json` and refreshes if the token is near expiry. `false` means the
    // figure could not be made current — missing sign-in, no network, a refusal — and the caller
    // shows an empty state or falls back to plain Quit.
    bool Read();

    /// <summary>
    /// Trust this as current only after Read returned true; a false Read means it could not be
    /// refreshed.
    /// </summary>
    ClaudeUsage? Usage { get; }
}
