namespace Braneto.Desktop;

// The `Changes` pane's own model: what we've seen the session do, and how the
// pane is framed. The shell draws it; nothing here assumes a window exists.
internal sealed class ChangePane
{
    // How many files the pane keeps in flight. The session's history can be
    // longer; the pane is a window onto the head of it.
    public const int MaxFiles = 1000;

    public OrderedDictionary<string, FileChange> Files { get; } = new(ChangePaths.Comparer);

    // What each file looked like the last time the pane read it, and when.
    public Dictionary<string, (Blob Seen, DateTime At)> Pending { get; } =
        new(ChangePaths.Comparer);

    public string? Session { get; set; }

    // The session's working directory.
    public string? Cwd { get; set; }

    public ShellWatch? Watch { get; set; }

    public FileChange FileOf(string path, string tool)
    {
        if (!Files.TryGetValue(path, out var f))
            Files[path] = f = new FileChange(path, tool ?? "Edit");
        // A null tool keeps the one already recorded; new entries start as "Edit".
        f.Tool = tool ?? f.Tool;
        // Every call refreshes At, so Trim drops the least recently touched file, not the first
        // added.
        f.At = DateTime.UtcNow;
        return f;
    }

    // Keep at most MaxFiles, dropping whichever changed longest ago.
    public void Trim()
    {
        while (Files.Count > MaxFiles)
            Files.Remove(Files.Values.MinBy(f => f.At)!.Path);
    }

    public void StopWatching()
    {
        Watch?.Dispose();
        // Cleared so a second call doesn't dispose the same watch again.
        Watch = null;
    }
}
