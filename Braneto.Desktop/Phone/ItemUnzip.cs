using System.IO.Compression;

namespace Braneto.Desktop.Phone;

/// <summary>Opens the zip a copy arrives in (see <see cref="Features.RemotePcFiles"/>): a file, or a folder
/// with everything in it, under its own name.</summary>
internal static class ItemUnzip
{
    private const int Chunk = 81920;

    /// <summary>What the zip says it holds once unpacked, in bytes.</summary>
    public static long Size(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Sum(entry => entry.Length);
    }

    /// <summary>Unpacks <paramref name="zip"/> into <paramref name="folder"/>. Nothing lands outside
    /// it, and no more than <paramref name="size"/> bytes are written, whatever the entries claim.</summary>
    public static void Extract(string zip, string folder, long size)
    {
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using var archive = ZipFile.OpenRead(zip);
        var left = size;
        foreach (var entry in archive.Entries)
        {
            var path = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!path.StartsWith(root, StringComparison.Ordinal))
            {
                throw new IOException("The copy names a place outside its folder.");
            }

            // A name ending in a slash is a folder, so an empty one still arrives.
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var from = entry.Open();
            using var to = File.Create(path);
            left -= Copy(from, to, left);
        }
    }

    /// <summary>Copies at most <paramref name="most"/> bytes, and fails past that.</summary>
    private static long Copy(Stream from, Stream to, long most)
    {
        var buffer = new byte[Chunk];
        long copied = 0;
        int read;
        while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > most)
            {
                throw new IOException("The copy is bigger than it said.");
            }
            to.Write(buffer, 0, read);
        }
        return copied;
    }
}
