namespace Braneto.Desktop.Messaging;

// What a compact:terminals payload carries per terminal, and where it starts cutting
// lines. In one place so the three sides — Sessions (produces), Bridge (reads),
// compact-terminals.js — stay in step. Compact verticalTail shows 160 lines; 2000 covers
// many of them per pane, which Dispose releases once the outline goes.
// IncomingMessages' cap is set from this, past the ~2.38 MB a full payload reached.
internal static class CompactLimits
{
    public const int MaxLines = 2000;
}
