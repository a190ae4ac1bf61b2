namespace Braneto.Desktop.Phone;

/// <summary>Room on a disk set aside for a copy still to be written. Copies running side by side
/// each see the free space less what the others have already claimed, so two of them can't both
/// count on the same room.</summary>
internal sealed class DiskBudget
{
    public static DiskBudget Shared { get; } = new();

    private readonly Lock _lock = new();
    private readonly Dictionary<string, long> _claimed = new(StringComparer.Ordinal);

    /// <summary>Sets <paramref name="bytes"/> aside on the disk holding <paramref name="path"/>, until
    /// the answer is disposed; null when that disk doesn't have the room.</summary>
    public IDisposable? TryReserve(string path, long bytes)
    {
        if (DiskOf(path) is not { } disk) return null;

        lock (_lock)
        {
            var claimed = _claimed.GetValueOrDefault(disk.RootDirectory.FullName);
            if (disk.AvailableFreeSpace - claimed < bytes) return null;

            _claimed[disk.RootDirectory.FullName] = claimed + bytes;
            return new Room(this, disk.RootDirectory.FullName, bytes);
        }
    }

    private void Give(string root, long bytes)
    {
        lock (_lock)
        {
            var left = _claimed.GetValueOrDefault(root) - bytes;
            if (left > 0) _claimed[root] = left;
            else _claimed.Remove(root);
        }
    }

    /// <summary>The mounted disk whose root is the longest one <paramref name="path"/> lies under.</summary>
    private static DriveInfo? DiskOf(string path)
    {
        var full = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return DriveInfo.GetDrives()
            .Where(d => d.IsReady && Under(full, d.RootDirectory.FullName, comparison))
            .MaxBy(d => d.RootDirectory.FullName.Length);
    }

    /// <summary>Whether <paramref name="full"/> is <paramref name="root"/> or lies inside it — not
    /// merely beside it with a longer name.</summary>
    private static bool Under(string full, string root, StringComparison comparison) =>
        full.StartsWith(root, comparison) && (full.Length == root.Length
            || Path.EndsInDirectorySeparator(root) || full[root.Length] == Path.DirectorySeparatorChar);

    /// <summary>One reservation; given back once, however often it is disposed.</summary>
    private sealed class Room(DiskBudget budget, string root, long bytes) : IDisposable
    {
        private int _given;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _given, 1) == 0) budget.Give(root, bytes);
        }
    }
}
