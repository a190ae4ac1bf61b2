using System.Globalization;
namespace Braneto.Desktop;

internal static class LocalFiles
{
    private const string ModifiedFormat = "yyyy-MM-dd HH:mm";
    private const long Gigabyte = 1073741824L;

    /// <summary>What <see cref="List"/> asks the OS for: inaccessible entries are skipped, and so are
    /// system entries.</summary>
    public static readonly EnumerationOptions ListOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System,
    };

    /// <summary>Folders first, each group case-insensitive by name — the column's reading order.
    /// System entries stay out. <paramref name="folder"/> is <c>drives:</c> for the drive list,
    /// <c>~</c> or empty for home, else a path, and <c>~/</c> inside one means that folder under home.</summary>
    public static FolderListing List(string folder)
    {
        if (folder == "drives:")
        {
            return new FolderListing(folder, Drives());
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // "~" or empty gives home, "~/Documents" gives home/Documents, and any other text is made
        // a full path against the current directory.
        DirectoryInfo directory = new(Path.GetFullPath(string.IsNullOrEmpty(folder) || folder == "~" ? home : folder.StartsWith("~/", StringComparison.Ordinal) ? Path.Combine(home, folder[2..]) : folder));
        if (!directory.Exists)
        {
            throw new IOException(directory.FullName + " isn't there.");
        }
        try
        {
            // Folders get size 0, and the invariant culture keeps the time's digits and separators
            // independent of the UI locale.
            var entries = (from entry in directory.EnumerateFileSystemInfos("*", ListOptions)
                           select new FolderEntry(entry.Name, entry is DirectoryInfo, entry is FileInfo file ? file.Length : 0, entry.LastWriteTime.ToString(ModifiedFormat, CultureInfo.InvariantCulture), ""))
                .OrderBy(e => !e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return new FolderListing(directory.FullName, entries);
        }
        catch (UnauthorizedAccessException)
        {
            throw new IOException(directory.FullName + " can't be read.");
        }
    }

    /// <summary>The ready drives, each row saying how full its volume is: "119 GB free of 374 GB".</summary>
    private static List<FolderEntry> Drives() => DriveInfo.GetDrives().Where(d => d.IsReady).Select(d =>
    {
        // Integer division by 2^30 truncates: 127,999,999,999 free bytes show as "119 GB".
        string space = $"{d.AvailableFreeSpace / Gigabyte:N0} GB free of {d.TotalSize / Gigabyte:N0} GB";
        return new FolderEntry(d.Name, true, 0, space, d.DriveType.ToString(), DriveLabel(d));
    }).ToList();

    /// <summary>The label for a volume: its own volume label when it has one, else "Network" for a
    /// network share and "Local Disk" for everything else.</summary>
    public static string DriveLabel(DriveInfo d)
    {
        string? label = d.VolumeLabel;
        if (!string.IsNullOrEmpty(label))
        {
            return label;
        }
        return d.DriveType == DriveType.Network ? "Network" : "Local Disk";
    }

    /// <summary>Rename moves a file or folder to its new name, refusing a name that's already there
    /// so nothing is overwritten.</summary>
    public static void Rename(string path, string to)
    {
        // Both kinds are checked, because a file can't take a folder's name and a folder can't
        // take a file's.
        if (File.Exists(to) || Directory.Exists(to))
        {
            throw new IOException(Path.GetFileName(to) + " is already there.");
        }
        Guarded(() =>
        {
            if (Directory.Exists(path))
            {
                Directory.Move(path, to);
            }
            else
            {
                // Anything that isn't a folder goes to File.Move, which reports a missing source
                // itself.
                File.Move(path, to);
            }
        });
    }

    public static void MakeDirectory(string path)
    {
        // CreateDirectory succeeds quietly on an existing folder, so this check is what turns a
        // duplicate name into an error.
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(Path.GetFileName(path) + " is already there.");
        }
        Guarded(() => Directory.CreateDirectory(path));
    }

    /// <summary>Copies one file into the folder under its own name, made unique with (1), (2)….
    /// Returns the full path of what was written.</summary>
    public static string CopyInto(string file, string folder)
    {
        if (!File.Exists(file))
        {
            throw new IOException("Only files can be copied, not folders.");
        }
        string target = FreeName(Path.Combine(folder, Path.GetFileName(file)));
        Guarded(() => File.Copy(file, target));
        return target;
    }

    /// <summary>Copies a file, or a folder whole, to <c>target</c>, overwriting what is there.
    /// Links are not followed, and a folder can't be copied into itself.</summary>
    public static void CopyTree(string source, string target)
    {
        if (File.Exists(source))
        {
            Guarded(() => File.Copy(source, target, true));
            return;
        }
        if (!Directory.Exists(source))
        {
            throw new IOException(Path.GetFileName(source) + " isn't there.");
        }
        // Both paths are made full first. Copying /x/a to /x/a/b is refused, but /x/ab is allowed.
        if (IsInside(Path.GetFullPath(target), Path.GetFullPath(source), Path.DirectorySeparatorChar))
        {
            throw new IOException("A folder can't be copied into itself.");
        }
        // Reparse points are skipped during recursion, so links are neither copied nor descended
        // into.
        EnumerationOptions options = new() { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        Guarded(() =>
        {
            Directory.CreateDirectory(target);
            // All folders are made before any file, so empty folders survive and every file's
            // folder already exists.
            foreach (string child in Directory.EnumerateDirectories(source, "*", options))
            {
                Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, child)));
            }
            foreach (string file in Directory.EnumerateFiles(source, "*", options))
            {
                File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
            }
        });
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> itself or anything nested
    /// in it; the separator keeps <c>/x/ab</c> out of <c>/x/a</c>.</summary>
    public static bool IsInside(string path, string folder, char separator)
    {
        // Trimming lets "/x/a/" and "/x/a" compare the same.
        string inside = folder.TrimEnd(separator);
        // Case is ignored on every platform, including case-sensitive file systems.
        return path.Equals(inside, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(inside + separator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary><c>Team.csv</c> becomes <c>Team (1).csv</c>, the next one <c>Team (2).csv</c>, when
    /// the name is already taken.</summary>
    public static string FreeName(string path)
    {
        string? folder = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
        // Every candidate is built from the original name, so the next one is "Team (2).csv",
        // never "Team (1) (1).csv".
        for (int n = 1; File.Exists(path) || Directory.Exists(path); n++)
        {
            path = Path.Combine(folder!, $"{name} ({n}){extension}");
        }
        return path;
    }

    /// <summary>A denied access becomes an <c>IOException</c> with the OS's own message.</summary>
    private static void Guarded(Action change)
    {
        try
        {
            change();
        }
        catch (UnauthorizedAccessException problem)
        {
            // The original exception is kept as the inner one.
            throw new IOException(problem.Message, problem);
        }
    }
}
