using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>
/// What the journal keeps from one launch to the next: the version last tried and the one it was tried from, how far that
/// got (one of <see cref="UpdateAttemptStates"/>, or null once nothing is under way), and the version last put off with
/// Not now, with when.
/// </summary>
internal sealed record UpdateJournalData(
  string? Version = null,
  string? From = null,
  string? State = null,
  string? PutOff = null,
  long? PutOffAt = null);

/// <summary>What a launch learns from the journal: the update handed to Setup last time did or didn't arrive.</summary>
internal sealed record UpdateJournalOutcome(string Version, bool Failed);

/// <summary>
/// The startup update's journal (updates.md 5, 15): one small file per install, kept outside the folder Setup rewrites,
/// read and written only by the launch that holds its lock. Every step is a new <see cref="UpdateJournalData"/>, so a
/// caller can tell whether anything changed by reference.
/// </summary>
internal static class UpdateJournal
{
  private const string Folder = "updates";
  private const string FileName = "journal.json";
  private const string LockName = "journal.lock";

  // Enough of the install folder's hash to keep two installs apart.
  private const int KeyLength = 16;

  /// <summary>How long Not now keeps the same version from being asked about again.</summary>
  public static readonly TimeSpan PutOffFor = TimeSpan.FromDays(1);

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>The journal's folder for the install in <paramref name="installDir"/>: in the app's data, never in the
  /// install folder, which Setup rewrites.</summary>
  public static string FolderFor(string installDir)
  {
    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));

    if (OperatingSystem.IsWindows())
    {
      full = full.ToUpperInvariant();
    }

    var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..KeyLength].ToLowerInvariant();

    return Path.Combine(AppPaths.DataDirectory, Folder, key);
  }

  /// <summary>The journal's lock, held until disposed; null when another launch has it (or it can't be made).</summary>
  public static IDisposable? TryLock(string installDir)
  {
    try
    {
      var folder = FolderFor(installDir);

      Directory.CreateDirectory(folder);

      return new FileStream(Path.Combine(folder, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    catch (Exception e) when (Services.Storage.IsFileError(e))
    {
      return null;
    }
  }

  /// <summary>The journal in <paramref name="folder"/>; an empty one when there's none yet or it doesn't read as one,
  /// null when the file is there but can't be read.</summary>
  public static UpdateJournalData? Read(string folder)
  {
    var path = Path.Combine(folder, FileName);

    try
    {
      return File.Exists(path) ? JsonSerializer.Deserialize<UpdateJournalData>(File.ReadAllText(path), Json) ?? new() : new();
    }
    catch (JsonException)
    {
      // What it held can't be known, which is the same as it holding nothing: the next write replaces it.
      return new();
    }
    catch (Exception e) when (Services.Storage.IsFileError(e))
    {
      return null;
    }
  }

  /// <summary>Writes the journal whole; false when it couldn't be written.</summary>
  public static bool Write(string folder, UpdateJournalData journal)
  {
    try
    {
      AppPaths.WriteAtomically(Path.Combine(folder, FileName), JsonSerializer.Serialize(journal, Json));

      return true;
    }
    catch (Exception e) when (Services.Storage.IsFileError(e))
    {
      return false;
    }
  }

  /// <summary>
  /// Closes what the last launch left open. An update handed to Setup arrived when <paramref name="running"/> is no
  /// older than it, and failed otherwise; either is the outcome this launch reports. A download the last launch never
  /// finished tried nothing, so it's dropped and the version may be asked about again.
  /// </summary>
  public static (UpdateJournalData Settled, UpdateJournalOutcome? Outcome) Settle(UpdateJournalData journal, string running)
  {
    if (journal.Version is not { } version)
    {
      return (journal, null);
    }

    switch (journal.State)
    {
      case UpdateAttemptStates.HandedOff:
        var failed = UpdateCheck.IsNewer(version, running);

        return (Move(journal, failed ? UpdateAttemptStates.Failed : UpdateAttemptStates.Done), new(version, failed));

      case UpdateAttemptStates.Downloading:
        return (Skip(journal, version), null);

      default:
        return (journal, null);
    }
  }

  /// <summary>Whether <paramref name="version"/> may be offered: it's newer than the one running, it hasn't failed
  /// before, and it wasn't put off within <see cref="PutOffFor"/>.</summary>
  public static bool MayTry(UpdateJournalData journal, string version, string running, DateTimeOffset now)
  {
    if (!UpdateCheck.IsNewer(version, running))
    {
      return false;
    }

    if (journal.Version == version && journal.State == UpdateAttemptStates.Failed)
    {
      return false;
    }

    return !(journal.PutOff == version && journal.PutOffAt is { } at
      && now - DateTimeOffset.FromUnixTimeMilliseconds(at) < PutOffFor);
  }

  /// <summary>The try of <paramref name="version"/> from <paramref name="running"/>, begun: it's downloading.</summary>
  public static UpdateJournalData Start(UpdateJournalData journal, string version, string running) =>
    journal with { Version = version, From = running, State = UpdateAttemptStates.Downloading };

  /// <summary>Not now, pressed at <paramref name="now"/>: nothing is under way, and the version waits its turn.</summary>
  public static UpdateJournalData PutOff(UpdateJournalData journal, string version, DateTimeOffset now) =>
    journal with { Version = version, State = null, PutOff = version, PutOffAt = now.ToUnixTimeMilliseconds() };

  /// <summary>Nothing was tried after all, so the next launch asks about <paramref name="version"/> again.</summary>
  public static UpdateJournalData Skip(UpdateJournalData journal, string version) =>
    journal with { Version = version, State = null };

  /// <summary>The try, moved on to <paramref name="state"/>.</summary>
  public static UpdateJournalData Move(UpdateJournalData journal, string state) => journal with { State = state };
}
