using Braneto.Desktop.Messaging;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Phone pairings are retired: on start, the file that listed the paired devices is deleted if it is still there.
/// </summary>
internal sealed class RetiredPhonePairings(Vault vault) : IStartable
{
    private readonly Vault _vault = vault;
    private const string DevicesFile = "checkin.json";
    public void Start()
    {
        string retired = _vault.PathOf(DevicesFile);

        // On later starts the file is already gone, so this does nothing.
        if (File.Exists(retired))
        {
            Storage.Try(() => File.Delete(retired));
        }
    }
}
