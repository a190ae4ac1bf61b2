using System.IO.Enumeration;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Find files for the "@" reference: the files under a working directory whose
/// path matches what was typed. One walk on a background thread per request; a
/// request that arrives while the previous walk is still running cancels it,
/// because only the answer to the newest text is worth having.
/// </summary>
internal sealed class CompactFiles(PageChannel page) : IMessageHandler, IDisposable
{
    public const int MostFound = 40;

    // How many names are looked at in order to find them, not how many match:
    // a large tree answers once its walk is this far in.
    private const int MostVisited = 50_000;

    // Directories that are not worth reading: dependencies are downloaded,
    // build output is regenerated, and none of either is a path anyone means
    // when they type a name.
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
        {
            ".git", ".hg", ".svn", "node_modules", "bin", "obj", "dist", "build", "out",
            "target", ".venv", "venv", "__pycache__", ".next", ".cache", ".idea", ".vs", "packages"
        };

    /// <summary>
    /// This holds the source of the newest walk, which is the only one a new request cancels.
    /// </summary>
    private CancellationTokenSource? _walking;

    public void Register(MessageRouter router)
    {
        router.On<FromPage.CompactFiles>(m =>
        {
            var cancel = new CancellationTokenSource();
            // The new source is in place before the old one is cancelled, so a request that
            // follows this one always cancels this walk.
            Interlocked.Exchange(ref _walking, cancel)?.Cancel();
            _ = Task.Run(() => page.Post(new ToPage.CompactFilesFound(m.RequestId,
                Find(m.Dir ?? "", m.Text ?? "", cancel.Token))));
        });
    }

    /// <summary>
    /// Every file under <paramref name="dir"/> whose relative path contains
    /// <paramref name="text"/>. Not a fuzzy match: what is typed is a piece of
    /// a path, and a match must be a piece of one, not its letters in order.
    /// </summary>
    public static IReadOnlyList<string> Find(string dir, string text, CancellationToken stop = default)
    {
        if (!Directory.Exists(dir)) return [];

        var visited = 0;
        var found = new List<string>();
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        var walk = new FileSystemEnumerable<string>(dir, (ref FileSystemEntry e) => e.ToFullPath(), options)
        {
            ShouldRecursePredicate = (ref FileSystemEntry e) =>
                !Skipped.Contains(e.FileName.ToString()) && visited < MostVisited,
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
                ++visited > MostVisited || stop.IsCancellationRequested || !e.IsDirectory,
        };

        try
        {
            foreach (var path in walk)
            {
                if (visited > MostVisited || stop.IsCancellationRequested) break;
                // Separators become '/' so that typed forward slashes match on Windows too.
                var relative = Path.GetRelativePath(dir, path).Replace('\\', '/');
                // Empty text is in every path, so every file is listed up to the limits.
                if (relative.Contains(text, StringComparison.OrdinalIgnoreCase)) found.Add(relative);
            }
        }
        catch (Exception e) when (Storage.IsFileError(e)) { }

        // Nearest first: a name that matches before a path that does, then the shorter.
        return found
            .OrderBy(path => Rank(path, text))
            .ThenBy(path => path.Length)
            .ThenBy(path => path, StringComparer.Ordinal)
            .Take(MostFound)
            .ToList();
    }

    /// <summary>
    /// Say "feed" is typed: "Feed.cs" ranks 0, "CompactFeed.cs" 1, and "feed/a.cs" 2, where only a
    /// directory matched.
    /// </summary>
    private static int Rank(string path, string text)
    {
        var name = Path.GetFileName(path);

        // A name that begins with what was typed is what was being looked for
        // when enough of it has been typed.
        if (name.StartsWith(text, StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.Contains(text, StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _walking, null)?.Cancel();
    }
}
