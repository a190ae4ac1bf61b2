using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// Every command run in a terminal, oldest first, kept as one file sealed under the vault key.
/// An entry is the page's object as it sent it (command, at, workspace, exitCode, cwd, terminal);
/// one synced from another PC also carries that PC's name as its host. Nothing is read or written
/// while the vault is locked.
/// </summary>
internal sealed class CommandHistory
{
    private const string FileName = "commands.tmc";

    private readonly Vault _vault;
    private readonly Lock _gate = new();

    /// <summary>The file's entries, read on first use after the vault opened.</summary>
    private List<JsonObject>? _entries;

    public CommandHistory(Vault vault)
    {
        _vault = vault;
    }

    /// <summary>Changes whenever this PC's own entries do, so sync rewrites its file only then.</summary>
    public int OwnVersion { get; private set; }

    private string FilePath => Path.Combine(_vault.HistoryDirectory, FileName);

    /// <summary>Adds a command the page reports, its secrets masked first when asked to.</summary>
    public void Add(JsonElement entry, bool redactSecrets)
    {
        if (JsonNode.Parse(entry.GetRawText()) is not JsonObject command || command[Fields.Command].AsText() is not { Length: > 0 } text)
            return;
        if (redactSecrets)
            command[Fields.Command] = SecretRedactor.Redact(text);
        if (command[Fields.At].AsLong() is null)
            command[Fields.At] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        using var scope = _gate.EnterScope();
        if (Entries() is not { } entries)
            return;
        entries.Add(command);
        OwnVersion++;
        Write(entries);
    }

    /// <summary>Forgets every command, this PC's and the synced ones.</summary>
    public void Clear()
    {
        using var scope = _gate.EnterScope();
        if (_vault.IsLocked)
            return;
        _entries = [];
        OwnVersion++;
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    /// <summary>
    /// The entries within <paramref name="retentionDays"/>, oldest first, as a JSON array; older ones
    /// are dropped from the file as they're found.
    /// </summary>
    public string List(int retentionDays)
    {
        var cutoff = Retention.CutoffMs(retentionDays);
        using var scope = _gate.EnterScope();
        if (Entries() is not { } entries)
            return "[]";
        if (RemoveLocked(entries, c => At(c) < cutoff).Count > 0)
            Write(entries);
        return Json(entries);
    }

    /// <summary>
    /// Drops what was read under the previous key: after the vault starts fresh, the file is read
    /// again under the new one.
    /// </summary>
    public void Reset()
    {
        using var scope = _gate.EnterScope();
        _entries = null;
        OwnVersion++;
    }

    /// <summary>This PC's own entries, the ones sync shares with the others.</summary>
    public IReadOnlyList<JsonObject> OwnEntries()
    {
        using var scope = _gate.EnterScope();
        return [.. (Entries() ?? []).Where(IsOwn)];
    }

    /// <summary>
    /// Adds another PC's entries, each marked with <paramref name="deviceName"/> as its host. One
    /// already here (the same command at the same time) is not added twice. Returns how many were new.
    /// </summary>
    public int Import(IEnumerable<JsonObject> theirs, string deviceName)
    {
        using var scope = _gate.EnterScope();
        if (Entries() is not { } entries)
            return 0;
        var known = entries.Select(Key).ToHashSet();
        var added = 0;
        foreach (var entry in theirs)
        {
            if (entry[Fields.Command].AsText() is null || !known.Add(Key(entry)))
                continue;
            var copy = (JsonObject)entry.DeepClone();
            copy[Fields.Host] = deviceName;
            entries.Add(copy);
            added++;
        }
        if (added == 0)
            return 0;
        // Theirs were run while ours were: the file stays in the order the commands ran.
        var ordered = entries.OrderBy(At).ToList();
        entries.Clear();
        entries.AddRange(ordered);
        Write(entries);
        return added;
    }

    /// <summary>Runs <paramref name="read"/> over every entry, oldest first, with the list held still.</summary>
    public T Read<T>(Func<IReadOnlyList<JsonObject>, T> read)
    {
        using var scope = _gate.EnterScope();
        return read(Entries() ?? []);
    }

    /// <summary>
    /// Removes the entries <paramref name="remove"/> selects, or with <paramref name="dryRun"/> only
    /// counts them. Returns how many and roughly the bytes of the file they take up.
    /// </summary>
    public (int Count, long Bytes) RemoveWhere(Func<JsonObject, bool> remove, bool dryRun)
    {
        using var scope = _gate.EnterScope();
        if (Entries() is not { } entries)
            return (0, 0);
        var removed = dryRun ? entries.Where(remove).ToList() : RemoveLocked(entries, remove);
        if (!dryRun && removed.Count > 0)
            Write(entries);
        // Each one's text and the comma after it.
        return (removed.Count, removed.Sum(c => Encoding.UTF8.GetByteCount(c.ToJsonString()) + 1L));
    }

    /// <summary>The entries, read from the file the first time; <c>null</c> while the vault is locked.</summary>
    private List<JsonObject>? Entries()
    {
        if (_vault.Key is not { } key)
            return null;
        return _entries ??= ReadFile(key);
    }

    /// <summary>
    /// What the file holds. One that doesn't open under this key (sealed under an earlier one, or
    /// damaged) holds nothing that can be shown, and the next write replaces it.
    /// </summary>
    private List<JsonObject> ReadFile(byte[] key)
    {
        if (!File.Exists(FilePath))
            return [];
        try
        {
            return JsonNode.Parse(Sealed.OpenText(key, File.ReadAllBytes(FilePath))) is JsonArray array
                ? [.. array.OfType<JsonObject>()]
                : [];
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            return [];
        }
    }

    private List<JsonObject> RemoveLocked(List<JsonObject> entries, Func<JsonObject, bool> remove)
    {
        var removed = new List<JsonObject>();
        entries.RemoveAll(c =>
        {
            if (!remove(c))
                return false;
            removed.Add(c);
            return true;
        });
        if (removed.Any(IsOwn))
            OwnVersion++;
        return removed;
    }

    private void Write(List<JsonObject> entries)
    {
        if (_vault.Key is { } key)
            AppPaths.WriteAtomically(FilePath, Sealed.Seal(key, Json(entries)));
    }

    private static string Json(List<JsonObject> entries) =>
        new StringBuilder("[").AppendJoin(',', entries.Select(c => c.ToJsonString())).Append(']').ToString();

    private static bool IsOwn(JsonObject command) => command[Fields.Host] is null;

    private static long At(JsonObject command) => command[Fields.At].AsLong() ?? 0;

    private static (long, string?) Key(JsonObject command) => (At(command), command[Fields.Command].AsText());

    /// <summary>The fields read here; the page owns the rest.</summary>
    private static class Fields
    {
        public const string Command = "command";
        public const string At = "at";
        public const string Host = "host";
    }
}
