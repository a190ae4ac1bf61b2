/*
 * Keeps each closed session as its own encrypted file in the vault's history folder, named after
 * the entry id and sealed with the vault key, so reads and writes throw while the key is absent.
 * Add checks the id, optionally redacts the "lines" array, and writes the sealed JSON atomically.
 * Entries decrypts each file, deletes those older than the retention cutoff and sorts the rest
 * newest first, and List joins their raw JSON into one array document. Replace only overwrites
 * existing files, while Delete and Clear remove them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Desktop.Security;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>Persistent record of closed sessions, capped by age.</summary>
internal sealed partial class HistoryStore
{
    public sealed record Entry(string Id, long ClosedAt, string Json, long Bytes);

    private Vault vault;
    public HistoryStore(Vault vault) => this.vault = vault;

    private string Folder => vault.HistoryDirectory;
    private byte[] Key => vault.Key ?? throw new InvalidOperationException("History is locked.");
    private const string Extension = ".tmh";

    /// <summary>
    /// The id becomes the file name, so allowing only 1 to 64 letters, digits, underscores and
    /// hyphens keeps path separators and dots out of PathOf.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")] private static partial Regex ValidId();

    /// <summary>Store a snapshot entry, optionally passing its lines through the secret redactor.
    /// Screen text otherwise comes back exactly as captured.</summary>
    public void Add(JsonElement entry, bool redactSecrets)
    {
        // A missing id or one that fails ValidId makes Add return without writing anything.
        string id = entry.TryGetProperty("id", out JsonElement el) ? el.GetString() : null;
        if (id is null || !ValidId().IsMatch(id))
        {
            return;
        }

        string json = entry.GetRawText();
        if (redactSecrets &&
            JsonNode.Parse(json) is JsonObject root &&
            root["lines"] is JsonArray lines)
        {
            // Elements whose AsText yields null become empty strings, so the redactor still gets
            // one entry per original line.
            IReadOnlyList<string> stored = SecretRedactor.Redact(lines.Select(l => l.AsText() ?? "").ToList());
            root["lines"] = new JsonArray(stored.Select(l => (JsonNode)l).ToArray());
            json = root.ToJsonString();
        }

        AppPaths.WriteAtomically(PathOf(id), Sealed.Seal(Key, json));
    }

    /// <summary>Newest-first list wrapped as a JSON array document (caller disposes).</summary>
    public JsonDocument List(int retentionDays)
    {
        StringBuilder body = new StringBuilder("[");
        // Each stored JSON is already a complete value, so joining them with commas inside
        // brackets forms a valid array; with no entries the text is "[]".
        body.AppendJoin(',', Entries(retentionDays).Select(e => e.Json));
        body.Append(']');
        return JsonDocument.Parse(body.ToString());
    }

    /// <summary>Live entries, newest first; anything older than retention is deleted as it's found.</summary>
    public List<Entry> Entries(int retentionDays)
    {
        List<Entry> entries = new List<Entry>();
        if (Directory.Exists(Folder))
        {
            long cutoff = Retention.CutoffMs(retentionDays);
            foreach (string file in Directory.EnumerateFiles(Folder, "*" + Extension))
            {
                try
                {
                    // A file that can't be read, decrypted or parsed is skipped and left on disk
                    // rather than deleted.
                    string json = Sealed.OpenText(Key, File.ReadAllBytes(file));
                    using JsonDocument doc = JsonDocument.Parse(json);
                    // A missing or non-integer closedAt counts as 0, which is below any positive
                    // cutoff, so such a file is deleted.
                    long closedAt = doc.RootElement.TryGetProperty("closedAt", out JsonElement ts) && ts.TryGetInt64(out long value) ? value : 0;
                    if (closedAt < cutoff)
                    {
                        // Past its useful life by the time it's read: remove it so retention
                        // doesn't depend on when the next snapshot happens to run.
                        File.Delete(file);
                        continue;
                    }

                    // The id is taken from the file name, and Bytes is the size of the sealed file
                    // rather than of the JSON text.
                    entries.Add(new Entry(Path.GetFileNameWithoutExtension(file), closedAt,
                        json, new FileInfo(file).Length));
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
                    or CryptographicException) { }
            }
        }

        // Comparing b to a sorts by ClosedAt descending, so the newest entry comes first.
        entries.Sort((a, b) => b.ClosedAt.CompareTo(a.ClosedAt));
        return entries;
    }

    public void Replace(string id, string json)
    {
        // Replace never creates a file, so an id that was deleted or expired stays gone.
        if (!ValidId().IsMatch(id) || !File.Exists(PathOf(id)))
        {
            return;
        }

        AppPaths.WriteAtomically(PathOf(id), Sealed.Seal(Key, json));
    }

    public void Delete(string id)
    {
        if (!ValidId().IsMatch(id))
        {
            return;
        }

        TryDelete(id);
    }

    public void Clear()
    {
        if (!Directory.Exists(Folder))
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(Folder, "*" + Extension))
        {
            // Unlike TryDelete, Clear catches nothing, so an IO error stops the loop partway
            // through.
            File.Delete(file);
        }
    }

    private string PathOf(string id) => Path.Combine(Folder, id + Extension);

    private void TryDelete(string id)
    {
        try
        {
            // Only IOException is swallowed, so Delete stays quiet when a file is locked.
            File.Delete(PathOf(id));
        }
        catch (IOException) { }
    }
}
