namespace Braneto.Desktop;

/// <summary>What a run of lines did. Numbers, since runs travel to the page as [kind, count] pairs.</summary>
internal static class DiffOpKind
{
    public const int Equal = 0, Delete = 1, Insert = 2;
}

/// <summary>
/// Compares two texts line by line: the shortest edit script (Myers, in linear space), as runs of
/// equal, deleted and inserted lines; within a change the deleted lines come first, as git shows them.
/// </summary>
internal static class LineDiff
{
    /// <summary>The fewest edits a split looks through before taking the furthest path, as git's xdiff does.</summary>
    private const int MinCost = 256;

    /// <summary><paramref name="Count"/> lines of one <see cref="DiffOpKind"/>.</summary>
    public readonly record struct Run(int Kind, int Count);

    /// <summary>The runs, the lines added and removed, and whether the texts differ only in line endings.</summary>
    public sealed record Result(IReadOnlyList<Run> Runs, int Added, int Removed, bool EolOnly);

    /// <summary>The lines of <paramref name="text"/>, split at \n and keeping any \r; a final line ending starts no line of its own.</summary>
    public static string[] Lines(string text)
    {
        if (text.Length == 0)
            return [];
        string[] lines = text.Split('\n');
        return text.EndsWith('\n') ? lines[..^1] : lines;
    }

    public static Result Diff(string before, string after)
    {
        string[] oldLines = Lines(before), newLines = Lines(after);
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] a = [.. oldLines.Select(Id)], b = [.. newLines.Select(Id)];
        var runs = new Runs();
        Compare(a, 0, a.Length, b, 0, b.Length, runs);
        runs.Flush();
        bool eolOnly = before != after && oldLines.Select(l => l.TrimEnd('\r'))
            .SequenceEqual(newLines.Select(l => l.TrimEnd('\r')), StringComparer.Ordinal);
        return new(runs.List, runs.Added, runs.Removed, eolOnly);

        int Id(string line) => ids.TryGetValue(line, out int id) ? id : ids[line] = ids.Count;
    }

    // a[aLo..aHi) against b[bLo..bHi): the common ends as they are, the middle split where a
    // shortest path goes through, and each side compared again.
    private static void Compare(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi, Runs runs)
    {
        int start = aLo;
        while (aLo < aHi && bLo < bHi && a[aLo] == b[bLo]) { aLo++; bLo++; }
        runs.Add(DiffOpKind.Equal, aLo - start);
        int end = aHi;
        while (aLo < aHi && bLo < bHi && a[aHi - 1] == b[bHi - 1]) { aHi--; bHi--; }

        var (x, y) = aLo == aHi || bLo == bHi ? (aLo, bLo) : Middle(a, aLo, aHi, b, bLo, bHi);
        if (x == aLo && y == bLo || x == aHi && y == bHi)
        {
            runs.Add(DiffOpKind.Delete, aHi - aLo);
            runs.Add(DiffOpKind.Insert, bHi - bLo);
        }
        else
        {
            Compare(a, aLo, x, b, bLo, y, runs);
            Compare(a, x, aHi, b, y, bHi, runs);
        }
        runs.Add(DiffOpKind.Equal, end - aHi);
    }

    // Myers' middle snake: paths from both ends, one edit further each step, until they meet; where
    // the forward one got to is on a shortest path. Past git's cost limit the forward path that got
    // furthest is taken instead: a good split if not the best one.
    private static (int X, int Y) Middle(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi)
    {
        int n = aHi - aLo, m = bHi - bLo, delta = n - m, steps = (n + m + 1) / 2, offset = steps + 1;
        int limit = Math.Max(MinCost, (int)Math.Sqrt(n + m));
        bool odd = (delta & 1) != 0;
        int[] forward = new int[2 * offset + 1], backward = new int[2 * offset + 1];
        Array.Fill(forward, -1);
        Array.Fill(backward, -1);
        forward[offset + 1] = backward[offset + 1] = 0;
        int fStart = 0, fEnd = 0, bStart = 0, bEnd = 0;
        for (int d = 0; d <= steps; d++)
        {
            if (d > limit)
            {
                int best = -1;
                for (int k = -(d - 1) + fStart; k <= d - 1 - fEnd; k += 2)
                    if (forward[offset + k] is var x and >= 0 && x <= n && x - k <= m
                        && (best < 0 || 2 * x - k > 2 * forward[best] - (best - offset)))
                        best = offset + k;
                return best < 0 ? (aLo, bLo) : (aLo + forward[best], bLo + forward[best] - (best - offset));
            }
            for (int k = -d + fStart; k <= d - fEnd; k += 2)
            {
                int x = k == -d || k != d && forward[offset + k - 1] < forward[offset + k + 1]
                    ? forward[offset + k + 1] : forward[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[aLo + x] == b[bLo + y]) { x++; y++; }
                forward[offset + k] = x;
                if (x > n) fEnd += 2;
                else if (y > m) fStart += 2;
                else if (odd && offset + delta - k is var other && other >= 0 && other < backward.Length
                    && backward[other] >= 0 && x >= n - backward[other])
                    return (aLo + x, bLo + y);
            }
            for (int k = -d + bStart; k <= d - bEnd; k += 2)
            {
                int x = k == -d || k != d && backward[offset + k - 1] < backward[offset + k + 1]
                    ? backward[offset + k + 1] : backward[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[aHi - 1 - x] == b[bHi - 1 - y]) { x++; y++; }
                backward[offset + k] = x;
                if (x > n) bEnd += 2;
                else if (y > m) bStart += 2;
                else if (!odd && offset + delta - k is var other && other >= 0 && other < forward.Length
                    && forward[other] >= 0 && forward[other] >= n - x)
                    return (aLo + forward[other], bLo + forward[other] - (other - offset));
            }
        }
        return (aLo, bLo); // No path met: all of one replaced by all of the other.
    }

    // Runs as they come, a change's deletions put before its insertions.
    private sealed class Runs
    {
        public List<Run> List { get; } = [];
        public int Added { get; private set; }
        public int Removed { get; private set; }
        private int _deleted, _inserted;

        public void Add(int kind, int count)
        {
            if (count == 0)
                return;
            if (kind == DiffOpKind.Delete) { _deleted += count; Removed += count; }
            else if (kind == DiffOpKind.Insert) { _inserted += count; Added += count; }
            else { Flush(); Append(kind, count); }
        }

        public void Flush()
        {
            Append(DiffOpKind.Delete, _deleted);
            Append(DiffOpKind.Insert, _inserted);
            _deleted = _inserted = 0;
        }

        private void Append(int kind, int count)
        {
            if (count == 0)
                return;
            if (List.Count > 0 && List[^1].Kind == kind)
                List[^1] = new(kind, List[^1].Count + count);
            else
                List.Add(new(kind, count));
        }
    }
}
