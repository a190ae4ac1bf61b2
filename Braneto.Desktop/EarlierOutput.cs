using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

/// <summary>One match across the vault.</summary>
internal sealed record EarlierHit(string Id, IReadOnlyList<string> Lines, int Count);

/// <summary>
/// What a session said a long time ago, kept in the <see cref="Vault"/>'s history folder.
/// Lines are appended as sealed chunks, each stamped with the time it was written.
/// </summary>
internal sealed partial class EarlierOutput
{
    private const string Extension = ".tme";
    private const string FolderName = "earlier";
    private const int LengthSize = 4;
    private const string AtField = "at";
    private const string LinesField = "lines";

    /// <summary>How many of a session's matches a <c>Search</c> shows context for: the newest ones.</summary>
    public const int MaxShownHits = 300;

    /// <summary>Context either side of a match, in lines.</summary>
    public const int Before = 9, After = 12;

    /// <summary>Marks the lines skipped between two snippets.</summary>
    public const string Gap = "⋯";

    private readonly Vault vault;

    /// <summary>
    /// The buffer mirror AND the file behind it are changed under one gate.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Mirror of what's on disk, so a search or a tail doesn't decrypt the file again.</summary>
    private readonly Dictionary<string, List<string>> _read = new(StringComparer.Ordinal);

    public EarlierOutput(Vault vault) => this.vault = vault;

    private string Folder => Path.Combine(vault.HistoryDirectory, FolderName);
    private byte[] Key => vault.Key ?? throw new InvalidOperationException("History is locked.");

    private string PathOf(string id) => Path.Combine(Folder, id + Extension);

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex ValidId();

    /// <summary>
    /// Seals <paramref name="lines"/> as one chunk stamped with the current time and appends it to the session's file,
    /// redacting secrets first when asked to.
    /// </summary>
    public void Append(string id, IReadOnlyList<string> lines, bool redactSecrets)
    {
        if (!ValidId().IsMatch(id) || lines.Count == 0) return;
        var kept = redactSecrets ? SecretRedactor.Redact(lines) : lines;
        var chunk = new JsonObject
        {
            [AtField] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            [LinesField] = new JsonArray(kept.Select(l => (JsonNode?)l).ToArray()),
        };
        var sealedChunk = Security.Sealed.Seal(Key, chunk.ToJsonString());
        using var scope = _gate.EnterScope();
        Directory.CreateDirectory(Folder);
        using (var file = new FileStream(PathOf(id), FileMode.Append, FileAccess.Write, FileShare.Read))
            WriteChunk(file, sealedChunk);
        if (_read.TryGetValue(id, out var loaded)) loaded.AddRange(kept);
    }

    /// <summary>A chunk on disk: its length, little-endian, then the sealed bytes.</summary>
    private static void WriteChunk(Stream stream, byte[] sealedChunk)
    {
        var length = new byte[LengthSize];
        BinaryPrimitives.WriteInt32LittleEndian(length, sealedChunk.Length);
        stream.Write(length);
        stream.Write(sealedChunk);
    }

    /// <summary>
    /// Everything written so far, oldest first. A damaged tail is dropped rather than reported: every
    /// chunk before it decrypts, and the alternative to showing half the file is showing none of it.
    /// </summary>
    public IReadOnlyList<string> Lines(string id)
    {
        if (!ValidId().IsMatch(id)) return Array.Empty<string>();
        using var scope = _gate.EnterScope();
        return LinesLocked(id).ToList();
    }

    /// <summary>The newest <paramref name="count"/> lines.</summary>
    public IReadOnlyList<string> Tail(string id, int count)
    {
        var lines = Lines(id);
        if (lines.Count <= count) return lines;
        return lines.Skip(lines.Count - count).ToList();
    }

    private List<string> LinesLocked(string id)
    {
        if (!_read.TryGetValue(id, out var loaded))
            _read[id] = loaded = Chunks(id).SelectMany(c => c.Lines).ToList();
        return loaded;
    }

    /// <summary>Every intact chunk with the time it was written. A chunk that fails to decrypt is skipped; a length that
    /// runs past the end of the file ends the read.</summary>
    private IEnumerable<(long At, byte[] Chunk, string[] Lines)> Chunks(string id)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(PathOf(id)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { yield break; }

        var offset = 0;
        while (offset + LengthSize <= bytes.Length)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, LengthSize));
            if (length <= 0 || offset + LengthSize + length > bytes.Length) yield break;
            var chunk = bytes.AsSpan(offset + LengthSize, length).ToArray();
            offset += LengthSize + length;

            (long, string[])? parsed = null;
            try
            {
                using var document = JsonDocument.Parse(Security.Sealed.OpenText(Key, chunk));
                var root = document.RootElement;
                var at = root.TryGetProperty(AtField, out var a) && a.TryGetInt64(out var t) ? t : 0L;
                var lines = root.TryGetProperty(LinesField, out var l) && l.ValueKind == JsonValueKind.Array
                    ? l.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : Array.Empty<string>();
                parsed = (at, lines);
            }
            catch (Exception e) when (e is CryptographicException or JsonException or InvalidOperationException) { }
            if (parsed is { } p) yield return (p.Item1, chunk, p.Item2);
        }
    }

    /// <summary>Renames a pane's history when the session is: an old id's file left where it was would show up twice in a
    /// search, once per id.</summary>
    public void Move(string from, string to)
    {
        if (!ValidId().IsMatch(from) || !ValidId().IsMatch(to) || from == to) return;
        using var scope = _gate.EnterScope();
        if (!File.Exists(PathOf(from))) return;
        File.Move(PathOf(from), PathOf(to), overwrite: true);
        _read.Remove(from); _read.Remove(to);
    }

    public void Delete(string id)
    {
        if (!ValidId().IsMatch(id)) return;
        using var scope = _gate.EnterScope();
        File.Delete(PathOf(id));
        _read.Remove(id);
    }

    public IReadOnlyList<string> Ids()
    {
        using var scope = _gate.EnterScope();
        return Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, "*" + Extension).Select(Path.GetFileNameWithoutExtension).OfType<string>().ToList() : new();
    }

    /// <summary>Deletes every history whose id isn't in <paramref name="ids"/>.</summary>
    public void KeepOnly(IReadOnlySet<string> ids)
    {
        foreach (var id in Ids().Where(id => !ids.Contains(id))) Delete(id);
    }

    /// <summary>Drops, in every history, what is older than <paramref name="retentionDays"/> allow: <see cref="DropBefore"/>
    /// per id.</summary>
    public void Prune(int retentionDays)
    {
        var cutoff = Retention.CutoffMs(retentionDays);
        foreach (var id in Ids()) DropBefore(id, cutoff, dryRun: false);
    }

    public long Bytes(string id) => ValidId().IsMatch(id) && File.Exists(PathOf(id)) ? new FileInfo(PathOf(id)).Length : 0;

    /// <summary>When this pane's first saved line is from, or null for none.</summary>
    public long? Oldest(string id)
    {
        if (!ValidId().IsMatch(id)) return null;
        using var scope = _gate.EnterScope();
        return Chunks(id).Select(c => (long?)c.At).FirstOrDefault();     // chunks are written oldest first
    }

    /// <summary>
    /// Removes the chunks written before <paramref name="cutoff"/> and reports the lines and bytes that go.
    /// <paramref name="dryRun"/> decrypts the chunks but writes nothing.
    /// </summary>
    public (long Lines, long Bytes) DropBefore(string id, long cutoff, bool dryRun)
    {
        if (!ValidId().IsMatch(id)) return (0, 0);
        using var scope = _gate.EnterScope();
        var chunks = Chunks(id).ToList();
        var old = chunks.Where(c => c.At < cutoff).ToList();
        var report = (old.Sum(c => (long)c.Lines.Length), old.Sum(c => c.Chunk.Length + (long)LengthSize));
        if (old.Count == 0 || dryRun) return report;

        var kept = chunks.Where(c => c.At >= cutoff).ToList();
        if (kept.Count == 0) File.Delete(PathOf(id));
        else
        {
            using var file = new MemoryStream();
            foreach (var c in kept) WriteChunk(file, c.Chunk);
            AppPaths.WriteAtomically(PathOf(id), file.ToArray());
        }
        _read.Remove(id);
        return report;
    }

    /// <summary>
    /// Every pane with a line containing <paramref name="text"/>, each returned with its <b>surroundings</b> rather than
    /// the line alone: a match without its command, its flag and its output is the least useful thing a history search
    /// could show. The context shown is capped per pane to the most recent <see cref="MaxShownHits"/> matches.
    /// </summary>
    public IReadOnlyList<EarlierHit> Search(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<EarlierHit>();
        var hits = new List<EarlierHit>();
        foreach (var id in Ids())
        {
            List<string> lines;
            using (_gate.EnterScope()) lines = LinesLocked(id).ToList();
            var matches = new List<int>();
            for (var i = 0; i < lines.Count; i++) if (lines[i].Contains(text, StringComparison.OrdinalIgnoreCase)) matches.Add(i);
            if (matches.Count > 0) hits.Add(new(id, Around(lines, matches.Skip(Math.Max(0, matches.Count - MaxShownHits)).ToList()), matches.Count));
        }
        return hits;
    }

    /// <summary>One snippet per run of nearby matches, the lines in between marked rather than invented.</summary>
    private static List<string> Around(List<string> lines, List<int> matches)
    {
        var shown = new List<string>();
        var covered = 0;                                               // first index not yet copied
        foreach (var match in matches)
        {
            var from = Math.Max(match - Before, covered);
            var to = Math.Min(lines.Count, match + After + 1);
            if (from >= to) continue;                                  // this match sits in the previous snippet's tail
            if (shown.Count > 0 && from > covered) shown.Add(Gap);
            shown.AddRange(lines.Skip(from).Take(to - from));
            covered = to;
        }
        return shown;
    }
}
