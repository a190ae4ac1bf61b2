namespace Braneto.Desktop;

// One hit: the file, its shown path, and the line that matched.

internal sealed record ChangeHit(string Path, string Display, bool Outside, int Line, string Text);

// The changed files' lines, as the disk has them now, that hold the text
// searched for, in any case.
internal static class ChangeSearch
{
    private const int MaxHits = 200;
    private const int MaxShown = 300;

    public static IReadOnlyList<ChangeHit> Search(IReadOnlyList<ChangeItem> items, string query, long max)
    {
        List<ChangeHit> hits = [];
        if (string.IsNullOrWhiteSpace(query)) return hits;

        foreach (var item in items)
        {
            if (Blob.Read(item.Path, max).Text() is not { } text) continue;

            string[] lines = LineDiff.Lines(text);
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

                string line = lines[i].Trim();
                hits.Add(new(item.Path, item.Display, item.Outside, i + 1,
                    line.Length > MaxShown ? line[..MaxShown] : line));
                if (hits.Count == MaxHits) return hits;
            }
        }

        return hits;
    }
}
