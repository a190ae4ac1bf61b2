using System.Text;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Reads a Claude Code transcript line by line while Claude may still be writing it. A
/// transcript that is gone or can't be opened reads as no lines.
/// </summary>
internal static class TranscriptPrompts
{
    /// <summary>Each line of the transcript, in file order.</summary>
    public static void EachLine(string path, Action<string> line)
    {
        try
        {
            // Claude keeps the file open for writing, and may remove it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } text)
                line(text);
        }
        catch (Exception e) when (Storage.IsFileError(e)) { }
    }
}
