namespace Braneto.Pty;

using System.Collections.Generic;

// A bounded buffer of a session's recent output.
// Safe for one writer plus any number of readers.
public sealed class OutputRing
{
    public const int DefaultCapacity = 512 * 1024; // Default scrollback: 512K characters per session.

    private int capacity;

    // Whole chunks, so eviction preserves escape boundaries; a chunk is up
    // to one read's worth of output, which keeps the bookkeeping cost off
    // the per-byte path while the ring stays bounded by capacity plus one
    // chunk.
    private readonly LinkedList<string> _chunks = new();
    private int _length;

    public OutputRing(int capacity = DefaultCapacity)
    {
        this.capacity = capacity;
    }

    public void Add(string text)
    {
        lock (_chunks)
        {
            _chunks.AddLast(text);
            _length += text.Length;
            // Count > 1 keeps the newest chunk even when it alone exceeds capacity: with capacity
            // 10, adding 15 characters evicts everything older and leaves length 15.
            while (_length > capacity && _chunks.Count > 1)
            {
                _length -= _chunks.First!.Value.Length;
                _chunks.RemoveFirst();
            }
        }
    }

    public string Text()
    {
        // Concatenating under the lock keeps readers from seeing the list mid-eviction.
        lock (_chunks) return string.Concat(_chunks);
    }
}
