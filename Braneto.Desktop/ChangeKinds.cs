namespace Braneto.Desktop;

// The word a changed file's row shows, from its two sides.
internal static class ChangeKinds
{
    private const string Created = "created";
    private const string Deleted = "deleted";
    private const string Modified = "modified";

    // A live file keeps no copy after: the disk holds it, so only the before
    // can tell that it is new.
    public static string Of(Blob? before, Blob? after, bool live) =>
        !live && after is { Exists: false } ? Deleted
        : before is { Exists: false } ? Created
        : Modified;
}
