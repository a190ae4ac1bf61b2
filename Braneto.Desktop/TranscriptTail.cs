using System.Buffers;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// Follows a growing transcript file, handing over each complete line once; a line longer than the cap is
/// skipped whole.
/// </summary>
sealed class TranscriptTail(string path, int maxLine) {
    public delegate bool LineReader(ReadOnlySpan<byte> line);

    /// <summary>
    /// The file is read in chunks of 1,048,576 bytes; a line that crosses chunks is carried over in
    /// _pending.
    /// </summary>
    private const int Chunk = 1 << 20;

    private readonly ArrayBufferWriter<byte> _pending = new();
    private long _offset;
    private bool _skipping;

    public string Path { get; } = path;

    /// <summary>Every complete line's bytes added since the last read, in order. The span is only valid during
    /// the call. True when any call returned true.</summary>
    public bool Read(LineReader line) {
        FileStream stream;
        try {
            // The writer keeps the file open, so it is shared for writing and deletion.
            stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        } catch (Exception ex) when (Storage.IsFileError(ex)) {
            return false;
        }

        using (stream) {
            // Nothing new since the last read, so there is nothing to deliver.
            if (stream.Length <= _offset) return false;
            stream.Seek(_offset, SeekOrigin.Begin);

            bool delivered = false;
            byte[] chunk = new byte[Chunk];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                delivered |= Feed(chunk.AsSpan(0, read), line);
                // The offset covers every byte fed, including a partial last line held in
                // _pending, so no byte is read twice.
                _offset += read;
            }
            return delivered;
        }
    }

    private bool Feed(ReadOnlySpan<byte> span, LineReader line) {
        bool delivered = false;
        while (span.Length > 0) {
            int newline = span.IndexOf((byte)'\n');
            ReadOnlySpan<byte> piece = newline < 0 ? span : span[..newline];
            if (!_skipping) {
                // The cap applies to the bytes gathered so far plus this piece. With maxLine 100,
                // 60 pending and a 50-byte piece, the line starts skipping.
                if (_pending.WrittenCount + piece.Length > maxLine) {
                    // A line over the cap is dropped whole: the rest of it is skipped up to the next newline.
                    _skipping = true;
                    _pending.ResetWrittenCount();
                } else {
                    _pending.Write(piece);
                }
            }

            if (newline < 0) break;
            if (!_skipping) delivered |= line(_pending.WrittenSpan);
            // Reset at every newline, so the end of a skipped line leaves the next line starting
            // clean.
            _pending.ResetWrittenCount();
            _skipping = false;
            span = span[(newline + 1)..];
        }

        return delivered;
    }
}
