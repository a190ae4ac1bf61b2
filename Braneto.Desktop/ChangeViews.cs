namespace Braneto.Desktop;

// One file's before and after, as the preview draws them: both texts, the
// runs of lines between them, and what stopped a comparison.
internal static class ChangeViews
{
    private const long BytesPerKb = 1024;

    // Errors are stated, not thrown: a binary or too-large file still comes
    // back with everything that can be shown.
    public static ChangeView Build(string path, string display, Blob before, Blob after,
        int edits, string? source, string? note)
    {
        if (!before.Exists && !after.Exists)
            return new ChangeView(path, display, "missing", null, null, [], 0, 0, false, 0, 0,
                edits, source, note, "The file isn't there.");

        string? ended = before.Binary || after.Binary
            ? "A binary file: there are no lines to compare."
            : before.TooLarge || after.TooLarge
                ? $"Too large to show ({Math.Max(before.Size, after.Size) / BytesPerKb:N0} KB)."
                : null;
        string? oldText = ended is null && before.Exists ? before.Text() : null;
        string? newText = ended is null && after.Exists ? after.Text() : null;
        LineDiff.Result? result = ended is null ? LineDiff.Diff(oldText ?? "", newText ?? "") : null;

        return new ChangeView(path, display, ChangeKinds.Of(before, after, live: false),
            oldText, newText,
            [.. result?.Runs.Select(r => new[] { r.Kind, r.Count }) ?? []],
            result?.Added ?? 0, result?.Removed ?? 0, result?.EolOnly ?? false,
            before.Size, after.Size, edits, source, ended ?? note, null);
    }
}
