using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// The whole input history in one place — what is on disk and what it costs —
/// plus the selective removal behind the History panel. All item kinds are
/// reasoned about here once, because the panel can only remove them honestly as a
/// unit.
/// </summary>
internal sealed class HistoryManager(
    Vault vault, ISettingsStore settings, HistoryStore closed, EarlierOutput earlier,
    CommandHistory commands, SessionSnapshot snapshot)
{
    private const int LargestShown = 5;

    private Vault Vault { get; } = vault;
    private ISettingsStore Settings { get; } = settings;
    private HistoryStore Closed { get; } = closed;
    private EarlierOutput Earlier { get; } = earlier;
    private CommandHistory Commands { get; } = commands;
    private SessionSnapshot Snapshot { get; } = snapshot;
    private int Days => Settings.Current.Session.HistoryDays;

    // ---------- what it costs ----------

    /// <summary>
    /// The bytes on disk: everything under the history directory plus the
    /// session snapshot.
    /// </summary>
    public long TotalBytes()
    {
        var disk = Directory.Exists(Vault.HistoryDirectory)
            ? new DirectoryInfo(Vault.HistoryDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0L;
        var snap = new FileInfo(Snapshot.FilePath);
        return disk + (snap.Exists ? snap.Length : 0L);
    }

    /// <summary>The local side of the History panel: every kind, its count and size.</summary>
    public HistoryStats Stats(IReadOnlyCollection<string> open)
    {
        var tally = new Tally();
        var closedKind = ClosedKind(tally);
        var earlierKind = EarlierKind(open, tally);
        var (snapTabs, snapLines, snapBytes) = SnapshotSize();
        var (commandsKind, syncedKind, hosts) = CommandKinds(tally);

        return new(
            TotalBytes(), tally.Oldest, tally.OldestName,
            [closedKind, earlierKind, new(Kinds.Snapshot, snapTabs, snapLines, snapBytes), commandsKind, syncedKind],
            [.. tally.Largest.OrderByDescending(t => t.Bytes).Take(LargestShown)],
            hosts, Groups(tally.Workspaces), Groups(tally.Tags));
    }

    /// <summary>The closed logs within the window, and every file behind them.</summary>
    private HistoryKind ClosedKind(Tally tally)
    {
        var entries = Closed.Entries(Days);
        long lines = 0, bytes = 0;
        foreach (var entry in entries)
        {
            var node = Parse(entry.Json);
            var name = Text(node, Entry.Name);
            var earlierPath = Text(node, Entry.Earlier);
            var size = entry.Bytes + (earlierPath == null ? 0 : Earlier.Bytes(earlierPath));
            var kept = ((node[Entry.Lines] as JsonArray)?.Count ?? 0) + (earlierPath == null ? 0 : Earlier.Lines(earlierPath).Count);
            bytes += size;
            lines += kept;
            // Count the earlier output's age too — a tab whose lines sit in
            // a file is still history this panel can delete, and a panel that hides
            // it is one that frees less than promised.
            tally.Older(earlierPath == null ? entry.ClosedAt : Math.Min(entry.ClosedAt, Earlier.Oldest(earlierPath) ?? entry.ClosedAt), Join(name, Text(node, Entry.Workspace)));
            tally.Largest.Add(new HistoryTerminal(entry.Id, false, name, Text(node, Entry.Workspace), Text(node, Entry.Profile), entry.ClosedAt, size));
            var workspace = Text(node, Entry.Workspace);
            if (workspace != null) Tally.Add(tally.Workspaces, workspace, size);
            foreach (var tag in TagsOf(node)) Tally.Add(tally.Tags, tag, size);
        }
        return new(Kinds.Closed, entries.Count, lines, bytes);
    }

    /// <summary>Output a live terminal parked while it was synced elsewhere.</summary>
    private HistoryKind EarlierKind(IReadOnlyCollection<string> open, Tally tally)
    {
        long lines = 0, bytes = 0;
        var count = 0;
        foreach (var id in open)
        {
            var size = Earlier.Bytes(id);
            if (size == 0) continue;
            count++;
            bytes += size;
            lines += Earlier.Lines(id).Count;
            tally.Older(Earlier.Oldest(id), null);
            tally.Largest.Add(new(id, true, null, null, null, null, size));
        }
        return new(Kinds.Earlier, count, lines, bytes);
    }

    /// <summary>
    /// What the History panel calls the two command logs. The file's size is
    /// split between them by the size of their entries, so both rows still add
    /// up to the file.
    /// </summary>
    private (HistoryKind Commands, HistoryKind Synced, List<HistoryHost> Hosts) CommandKinds(Tally tally)
    {
        var (own, ownBytes, synced, syncedBytes, hosts) = Commands.Read(list =>
        {
            var ownCount = 0;
            var syncedCount = 0;
            long ownSize = 0, syncedSize = 0;
            var perHost = new Dictionary<string, int>();
            foreach (var command in list)
            {
                long size = command.ToJsonString().Length;
                tally.Older(At(command), command[Command.Text]?.AsText());
                if (command[Command.Host]?.AsText() is { } host)
                {
                    syncedCount++;
                    syncedSize += size;
                    perHost[host] = perHost.GetValueOrDefault(host) + 1;
                }
                else
                {
                    ownCount++;
                    ownSize += size;
                    if (command[Command.Workspace]?.AsText() is { } ws)
                    {
                        var counts = tally.Workspaces.GetValueOrDefault(ws);
                        tally.Workspaces[ws] = counts with { Commands = counts.Commands + 1 };
                    }
                }
            }
            return (ownCount, ownSize, syncedCount, syncedSize, perHost.Select(h => new HistoryHost(h.Key, h.Value)).ToList());
        });

        var file = new FileInfo(Path.Combine(Vault.HistoryDirectory, "commands.tmc"));
        var total = ownBytes + syncedBytes;
        long Size(long part) => total == 0 || !file.Exists ? 0 : file.Length * part / total;

        return (new HistoryKind(Kinds.Commands, own, 0, Size(ownBytes)),
                new HistoryKind(Kinds.Synced, synced, 0, Size(syncedBytes)),
                hosts);
    }

    private static List<HistoryGroup> Groups(Dictionary<string, (int Count, long Bytes, int Commands)> groups) =>
        groups.Select(g => new HistoryGroup(g.Key, g.Value.Count, g.Value.Bytes, g.Value.Commands)).OrderByDescending(g => g.Bytes).ToList();

    private (int Tabs, long Lines, long Bytes) SnapshotSize()
    {
        var file = new FileInfo(Snapshot.FilePath);
        if (!file.Exists) return (0, 0, 0);
        using var doc = Snapshot.Load();
        if (doc == null || !doc.RootElement.TryGetProperty("tabs", out var tabs) || tabs.ValueKind != JsonValueKind.Object)
            return (0, 0, file.Length);
        int tabsCount = 0;
        long lines = 0;
        foreach (var tab in tabs.EnumerateObject())
        {
            tabsCount++;
            lines += tab.Value.TryGetProperty("lines", out var l) && l.ValueKind == JsonValueKind.Array ? l.GetArrayLength() : 0;
        }
        return (tabsCount, lines, file.Length);
    }

    // ---------- removal ----------

    /// <summary>
    /// Removes — or, with <paramref name="dryRun"/>, only counts — whatever the
    /// plan selects.
    /// </summary>
    public HistoryRemoval Remove(HistoryPlan plan, bool dryRun)
    {
        var scope = new Scope(plan);
        var removedClosed = RemoveClosed(scope, plan.OutputOnly, dryRun);
        int earlierLogs = 0; long earlierBytes = 0;
        if (scope.Kinds.Contains(Kinds.Earlier))
            foreach (var id in plan.EarlierIds ?? [])
            {
                var (dropped, size) = Earlier.DropBefore(id, scope.Before, dryRun);
                if (dropped > 0) { earlierLogs++; earlierBytes += size; }
            }

        var (own, ownBytes) = scope.Kinds.Contains(Kinds.Commands) && (!scope.Narrowed || scope.Workspaces.Count > 0)
            ? Commands.RemoveWhere(c => c[Command.Host] == null && At(c) < scope.Before
                  && (scope.Workspaces.Count == 0 || c[Command.Workspace]?.AsText() is { } ws && scope.Workspaces.Contains(ws)), dryRun)
            : (0, 0L);
        var (synced, syncedBytes) = scope.Kinds.Contains(Kinds.Synced) && !scope.Narrowed
            ? Commands.RemoveWhere(c => c[Command.Host] != null && At(c) < scope.Before, dryRun)
            : (0, 0L);

        return removedClosed with
        {
            Earlier = removedClosed.Earlier + earlierLogs,
            Commands = own,
            Synced = synced,
            Bytes = removedClosed.Bytes + earlierBytes + ownBytes + syncedBytes,
        };
    }

    private HistoryRemoval RemoveClosed(Scope scope, bool outputOnly, bool dryRun)
    {
        int logs = 0, trimmed = 0;
        long? oldest = null, newest = null;
        long bytes = 0;
        foreach (var entry in Closed.Entries(Days))
        {
            var node = Parse(entry.Json);
            var earlierPath = Text(node, Entry.Earlier);
            var whole = scope.Ids.Contains(entry.Id);
            var inScope = !scope.Narrowed || Text(node, Entry.Workspace) is { } ws && scope.Workspaces.Contains(ws)
                || TagsOf(node).Any(scope.Tags.Contains);
            var selected = whole || scope.Kinds.Contains(Kinds.Closed) && entry.ClosedAt < scope.Before && inScope;
            if (selected)
            {
                logs++;
                oldest = Math.Min(oldest ?? entry.ClosedAt, entry.ClosedAt);
                newest = Math.Max(newest ?? entry.ClosedAt, entry.ClosedAt);
                // A specific log is the user's own choice, so it goes whole; an age
                // cut with output-only keeps the log and drops just its output.
                var keepOutput = outputOnly && !whole;
                bytes += (earlierPath == null ? 0 : Earlier.DropBefore(earlierPath, long.MaxValue, dryRun).Item2)
                       + (keepOutput ? TakeOutput(entry, node, dryRun) : entry.Bytes);
                if (!dryRun && !keepOutput) Closed.Delete(entry.Id);
            }
            else if (scope.Kinds.Contains(Kinds.ClosedEarlier) && earlierPath != null && inScope)
            {
                var (dropped, size) = Earlier.DropBefore(earlierPath, scope.Before, dryRun);
                if (dropped > 0) { trimmed++; bytes += size; }
            }
        }
        return new(logs, oldest, newest, trimmed, 0, 0, bytes);
    }

    /// <summary>
    /// Drops a closed log's output but keeps the log: what ran, when and where.
    /// Returns what it saved.
    /// </summary>
    private long TakeOutput(HistoryStore.Entry entry, JsonObject node, bool dryRun)
    {
        node[Entry.Lines] = new JsonArray();
        node[Entry.Earlier] = null;
        node[Entry.NoHistory] = true;
        var updated = node.ToJsonString();
        if (!dryRun) Closed.Replace(entry.Id, updated);
        return Math.Max(0, entry.Bytes - Encoding.UTF8.GetByteCount(updated));
    }

    // ---------- export ----------

    /// <summary>
    /// Writes everything within the retention window to one zip: a file per
    /// closed tab (earlier output first), a file per still-open tab — so nothing
    /// a live terminal remembers is missed — and every command.
    /// </summary>
    public void Export(string path, IReadOnlyDictionary<string, string> openNames)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in Closed.Entries(Days))
        {
            var node = Parse(entry.Json);
            var when = DateTimeOffset.FromUnixTimeMilliseconds(entry.ClosedAt).ToLocalTime();
            var lines = new List<string>();
            var earlierPath = Text(node, Entry.Earlier);
            if (earlierPath != null) lines.AddRange(Earlier.Lines(earlierPath));
            lines.AddRange((node[Entry.Lines] as JsonArray)?.Select(l => l?.AsText() ?? "") ?? []);
            Write(zip, Unique(used, $"closed/{when:yyyy-MM-dd HHmm} {Join(Text(node, Entry.Name), Text(node, Entry.Workspace))}"), lines);
        }
        foreach (var (id, name) in openNames)
        {
            var lines = Earlier.Lines(id);
            if (lines.Count > 0) Write(zip, Unique(used, "open/" + name), lines);
        }

        var commands = Commands.Read(list => list.Select(c =>
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(At(c)).ToLocalTime();
            var where = string.Join(" · ", new[] { c[Command.Host]?.AsText(), c[Command.Workspace]?.AsText(), c[Command.Terminal]?.AsText(), c[Command.Cwd]?.AsText() }
                .Where(s => !string.IsNullOrEmpty(s)));
            var exit = c[Command.ExitCode]?.AsLong() is { } code ? $" [exit {code}]" : "";
            return $"{at:yyyy-MM-dd HH:mm:ss}{exit}  {where}\n    {c[Command.Text]?.AsText()}";
        }).ToList());
        Write(zip, "commands", commands);
    }

    private static void Write(ZipArchive zip, string name, IEnumerable<string> lines)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name + ".txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        foreach (var line in lines) writer.Write(line + '\n');
    }

    private static string Unique(HashSet<string> used, string name)
    {
        // '/' separates folders, not parts of a name.
        var safe = new string(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) && ch != '/' ? '_' : ch).ToArray()).Trim();
        var candidate = safe;
        for (var n = 2; !used.Add(candidate); n++) candidate = $"{safe} ({n})";
        return candidate;
    }

    // ---------- helpers ----------

    /// <summary>
    /// Anything that is not a JSON object reads as an empty one.
    /// </summary>
    private static JsonObject Parse(string json) => JsonNode.Parse(json) as JsonObject ?? [];

    /// <summary>
    /// The schema, named in one place so a typo is a compile error here rather than
    /// a key the parser silently reads as empty.
    /// </summary>
    private static class Entry
    {
        public const string Id = "id";
        public const string Name = "name";
        public const string Workspace = "wsName";
        public const string Tags = "tags";
        public const string Profile = "profile";
        public const string ClosedAt = "closedAt";
        public const string Lines = "lines";
        public const string Earlier = "earlier";
        public const string NoHistory = "noHistory";
    }
    private static class Command
    {
        public const string Text = "command";
        public const string At = "at";
        public const string Host = "host";
        public const string Workspace = "workspace";
        public const string ExitCode = "exitCode";
        public const string Cwd = "cwd";
        public const string Terminal = "terminal";
    }

    private static string? Text(JsonObject? node, string field) => node?[field] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private static IEnumerable<string> TagsOf(JsonObject? node) => (node?[Entry.Tags] as JsonArray)?.Select(t => t is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>() ?? [];
    private static long At(JsonObject command) => command[Command.At]?.AsLong() ?? 0;
    private static string Join(string? name, string? workspace) => string.IsNullOrEmpty(workspace) ? name ?? "" : name + " · " + workspace;

    /// <summary>Running tally of the oldest item, the largest terminals and the per-workspace and per-tag sizes.</summary>
    private sealed class Tally
    {
        public long? Oldest { get; private set; }
        public string? OldestName { get; private set; }
        public void Older(long? at, string? name)
        {
            if (at is { } v && (Oldest == null || v < Oldest)) { Oldest = v; OldestName = name; }
        }
        public static void Add(Dictionary<string, (int Count, long Bytes, int Commands)> groups, string name, long bytes)
        {
            var (c, b, commands) = groups.GetValueOrDefault(name);
            groups[name] = (c + 1, b + bytes, commands);
        }
        public List<HistoryTerminal> Largest { get; } = [];
        public Dictionary<string, (int Count, long Bytes, int Commands)> Workspaces { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (int Count, long Bytes, int Commands)> Tags { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What a plan targets for closed logs, resolved once per call.</summary>
    private sealed class Scope(HistoryPlan plan)
    {
        public HashSet<string> Kinds { get; } = new(plan.Kinds ?? []);
        // No cutoff means everything.
        public long Before { get; } = plan.Before ?? long.MaxValue;
        public HashSet<string> Workspaces { get; } = new(plan.Workspaces ?? [], StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Tags { get; } = new(plan.Tags ?? [], StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Ids { get; } = new(plan.Ids ?? []);
        public bool Narrowed => Workspaces.Count > 0 || Tags.Count > 0;
    }

    /// <summary>
    /// The kinds of item the History panel counts and removes.
    /// </summary>
    public static class Kinds
    {
        public const string Closed = "closed";
        public const string ClosedEarlier = "closedEarlier";
        public const string Earlier = "earlier";
        public const string Snapshot = "snapshot";
        public const string Commands = "commands";
        public const string Synced = "synced";
    }
}
