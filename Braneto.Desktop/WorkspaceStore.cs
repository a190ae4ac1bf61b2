using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>
/// The page's own state (its workspaces, their tabs and layout) as it last saved it, sealed with
/// the vault key at <see cref="Vault.WorkspacesPath"/>. While the vault is locked nothing is
/// written or read, so what was saved before is still there once it unlocks.
/// </summary>
internal sealed class WorkspaceStore
{
    private readonly Vault _vault;

    public WorkspaceStore(Vault vault)
    {
        _vault = vault;
    }

    /// <summary>Replaces the saved state with the page's.</summary>
    public void Save(JsonElement state) => _vault.WriteSealed(_vault.WorkspacesPath, state.GetRawText());

    /// <summary>The saved state (the caller disposes it), or <c>null</c> when there is none to read.</summary>
    public JsonDocument? Load() => _vault.ReadJson(_vault.WorkspacesPath);
}
