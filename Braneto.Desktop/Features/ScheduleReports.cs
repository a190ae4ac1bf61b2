using System.Text.Json;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// Reports of scheduled task runs. A report is the run's output, saved sealed under the data folder, one file a run, so a
/// password on a terminal's screen does not lie in a copied data folder in the clear.
/// </summary>
internal sealed class ScheduleReports
{
    private readonly Vault _vault;

    private const string Folder = "schedule-runs";

    private const string Extension = ".tmr";

    public ScheduleReports(Vault vault) => _vault = vault;

    /// <summary>Saves a finished run's output for its inbox line.</summary>
    public void Save(string runId, string output)
    {
        // A bad id drops the output without a word, because it could not name a file under the
        // folder.
        if (!IsId(runId))
        {
            return;
        }

        // The sealed write goes inside this folder, so it has to exist first.
        Directory.CreateDirectory(_vault.PathOf(Folder));
        _vault.WriteSealed(PathOf(runId), JsonSerializer.Serialize(new Kept(output), PageChannel.Json));
    }

    /// <summary>Reads the report a kept run saved; null when it is gone or will not open.</summary>
    public string? Read(string runId)
    {
        if (!IsId(runId))
        {
            return null;
        }

        using JsonDocument? document = _vault.ReadJson(PathOf(runId));
        // The output is wrapped in a record, so a file holding JSON null also reads as null.
        return document is null ? null : JsonSerializer.Deserialize<Kept>(document.RootElement, PageChannel.Json)?.Output;
    }

    /// <summary>Removes reports the inbox no longer holds. A missing file is already forgotten.</summary>
    public void Forget(IEnumerable<string> runIds)
    {
        // Ids that fail the check are skipped, so nothing outside the folder is deleted.
        foreach (string id in runIds.Where(IsId))
        {
            File.Delete(PathOf(id));
        }
    }

    /// <summary>
    /// Callers check the id first, so the combined path never leaves the folder.
    /// </summary>
    private string PathOf(string runId) => _vault.PathOf(Path.Combine(Folder, runId + Extension));

    // A run id names a file and rides in a message, so a stray path or a directory in its clothes is not one.
    private static bool IsId(string id) => id.Length > 0 && id.All(char.IsAsciiLetterOrDigit);

    private sealed record Kept(string Output);
}
