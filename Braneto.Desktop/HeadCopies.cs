using System.Globalization;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

// A file as the last commit has it, read through git: what stands in for a
// copy from before when none was kept.
internal sealed class HeadCopies(LocalGit git)
{
    private const string NotInRepository = "Not in a git repository: showing the file as it is now.";
    private const string Unread = "The last commit's copy couldn't be read: showing the file as it is now.";

    // Before is null, with a note saying why, when there is no commit to read
    // it from; a file the last commit doesn't have is Blob.Missing.
    public (Blob? Before, string? Note) Read(string path, long max, bool isImage = false)
    {
        string? folder = Path.GetDirectoryName(path);
        while (folder is not null && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        if (folder is null) return (null, NotInRepository);

        string name;
        try
        {
            string root = git.Text(folder, "rev-parse", "--show-toplevel");
            name = "HEAD:" + ChangePaths.RelativeForGit(root, path);
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            return (null, NotInRepository);
        }

        long size;
        try
        {
            size = long.Parse(git.Text(folder, "cat-file", "-s", name), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is IOException or FormatException)
        {
            return (Blob.Missing, null); // Not in the last commit: new since.
        }

        if (size > max)
            return (new Blob(TooLarge: true, Bytes: null, Binary: false, Exists: true, Size: size), null);
        return git.Raw(folder, (int)size + 1, "cat-file", "blob", name) is { } bytes
            ? (Blob.From(bytes, max, isImage), null)
            : (null, Unread);
    }
}
