using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// Turns one line of a session log into compact lines.
internal interface ICompactReader
{
    void Read(ReadOnlySpan<byte> line, CompactLog log);

    /// Called once a pass over the log has been read, so that an entry still
    /// being written out, like the next screenshot, is not shown as failed
    /// while it is. A line written afterwards simply replaces it.
    public void Settle(CompactLog log) { }
}
