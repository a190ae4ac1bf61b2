using System.Text;

namespace Braneto.Desktop;

/// <summary>
/// A file's bytes as read, from the disk or from git: whether it was there, its size, and its bytes
/// unless it was too large, or binary and not asked to be kept (pictures are).
/// </summary>
internal sealed record Blob(bool TooLarge, byte[]? Bytes, bool Binary, bool Exists, long Size)
{
    /// <summary>git's own test: a NUL in the first 8000 bytes makes a file binary.</summary>
    private const int BinaryProbe = 8000;

    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private static readonly Encoding Utf8Marked = new UTF8Encoding(true);

    /// <summary>Nothing there.</summary>
    public static Blob Missing { get; } = new(false, null, false, false, 0);

    /// <summary>The bytes, where they were kept.</summary>
    public byte[]? Raw => Bytes;

    /// <summary>There, whole and not binary: its lines can be shown.</summary>
    public bool IsText => Exists && !TooLarge && !Binary && Bytes is not null;

    /// <summary>The bytes read: too large past <paramref name="maxBytes"/>, and a binary file's kept only when <paramref name="keep"/>.</summary>
    public static Blob From(byte[] bytes, long maxBytes, bool keep = false)
    {
        if (bytes.Length > maxBytes)
            return new(true, null, false, true, bytes.Length);
        bool binary = bytes.AsSpan(0, Math.Min(bytes.Length, BinaryProbe)).Contains((byte)0);
        return new(false, binary && !keep ? null : bytes, binary, true, bytes.Length);
    }

    /// <summary>The file at <paramref name="path"/>, Missing when there is none; a larger file than <paramref name="maxBytes"/> isn't loaded.</summary>
    public static Blob Read(string path, long maxBytes, bool isImage = false)
    {
        if (!File.Exists(path))
            return Missing;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > maxBytes)
                return new(true, null, false, true, stream.Length);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return From(bytes.ToArray(), maxBytes, isImage);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return Missing; // Gone between the look and the read.
        }
    }

    /// <summary>The text, decoded as <see cref="EncodeLike"/> writes it back; null for a binary or unread file.</summary>
    public string? Text()
    {
        if (Bytes is null || Binary)
            return null;
        Encoding encoding = EncodingOf(Bytes);
        return encoding.GetString(Bytes, encoding.Preamble.Length, Bytes.Length - encoding.Preamble.Length);
    }

    /// <summary><paramref name="text"/> encoded as <paramref name="like"/> is: UTF-8, with its byte order mark if it had
    /// one, or byte for byte (Latin-1) when it isn't UTF-8, so the lines not picked come back unchanged.</summary>
    public static byte[] EncodeLike(byte[] like, string text)
    {
        Encoding encoding = EncodingOf(like);
        return [.. encoding.Preamble, .. encoding.GetBytes(text)];
    }

    /// <summary>The same contents: both missing, or the same bytes.</summary>
    public bool SameAs(Blob other) =>
        Exists == other.Exists && TooLarge == other.TooLarge && Size == other.Size
        && (Bytes ?? []).AsSpan().SequenceEqual(other.Bytes ?? []);

    private static Encoding EncodingOf(byte[] bytes) =>
        bytes.AsSpan().StartsWith(Utf8Marked.Preamble) ? Utf8Marked
        : System.Text.Unicode.Utf8.IsValid(bytes) ? Utf8 : Encoding.Latin1;
}
