using System.Text.Json;
using Braneto.Desktop.Security;

namespace Braneto.Desktop;

// A computer this local instance watches across the network, addressed by its
// address and reached with its token.
internal sealed record RemotePc(
    string Id,
    string Name,
    string Address,
    string Token,
    string Authority);

// The remote computers, stored in the encrypted vault so their tokens are never
// plaintext on disk.
internal sealed class RemotePcStore(Vault vault)
{
    private const string FileName = "computers.tmw";
    /// <summary>
    /// Web defaults write camelCase names and read them back case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Vault _vault = vault;
    /// <summary>
    /// Add and Remove call List while holding this lock, so the same thread enters it again.
    /// </summary>
    private readonly Lock _lock = new();

    private string FilePath => _vault.PathOf(FileName);

    public IReadOnlyList<RemotePc> List()
    {
        lock (_lock)
        {
            using var json = _vault.ReadJson(FilePath);

            // A missing file and a stored JSON null both give an empty list.
            return json is not null
                ? json.RootElement.Deserialize<List<RemotePc>>(Json) ?? []
                : [];
        }
    }

    // A computer at an address already known replaces the record at it.
    public void Add(RemotePc pc)
    {
        lock (_lock)
        {
            // Reading, filtering and writing under one lock keeps two concurrent changes from
            // losing each other. A replaced record moves to the end of the list.
            var all = List()
                .Where(p => !string.Equals(p.Address, pc.Address, StringComparison.OrdinalIgnoreCase))
                .Append(pc)
                .ToList();

            _vault.WriteSealed(FilePath, JsonSerializer.Serialize(all, Json));
        }
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            // Ids compare ordinally, and an unknown id writes back the same list.
            var all = List().Where(p => p.Id != id).ToList();

            _vault.WriteSealed(FilePath, JsonSerializer.Serialize(all, Json));
        }
    }
}
