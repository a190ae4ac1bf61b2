using System.IO;

namespace Braneto.Desktop;

/// <summary>
/// The pieces RunAsync needs, out of one place, so a test can drive the whole machine without a
/// network, a process, or a real wait (seam.md 14).
/// </summary>
internal sealed record StartupUpdateParts(
  string InstallDir,
  string Running,
  Func<CancellationToken, Task<UpdateManifest>> Fetch,
  Func<UpdateManifest, UpdatePackage?> Package,
  Func<UpdatePackage, IProgress<int>, CancellationToken, Task<string>> Download,
  Func<string, string, bool> Intact,
  Func<bool> KeptShells,
  Func<bool> OthersRunning,
  Func<bool> StopIdleHost,
  Func<string, Task<UpdateInstallResult>> Install,
  Func<DateTimeOffset> Now,
  Func<TimeSpan, Task> Wait);

/// <summary>
/// Asks once at launch whether there's a newer version, and when someone says yes does what
/// updates.md 14 says to do, in that order.
/// </summary>
/// <remarks>
/// <para>
/// One gate at a time (updates.md 15): the journal's lock is held for the whole run, so a second
/// launch neither reads nor writes it while this one is deciding.
/// </para>
/// <para>
/// Finding out whether there's an update runs under one five-second budget. The download has no
/// budget (a slow line shouldn't look like a dead one), but Not now stops it.
/// </para>
/// <para>
/// Every failure is written to the journal as "failed" before it's shown, so the next launch
/// skips that version rather than trying it again (updates.md 5).
/// </para>
/// </remarks>
internal sealed class StartupUpdateGate
{
  /// <summary>How long finding out whether there's an update may take.</summary>
  public static readonly TimeSpan CheckBudget = TimeSpan.FromSeconds(5);

  /// <summary>How long a set of words stays on the window before this version opens anyway.</summary>
  public static readonly TimeSpan ReasonShown = TimeSpan.FromSeconds(3);

  private readonly string _folder;

  private StartupUpdateParts _parts;
  private IStartupUpdateView _view;

  public StartupUpdateGate(StartupUpdateParts parts, IStartupUpdateView view)
  {
    _parts = parts;
    _view = view;

    _folder = UpdateJournal.FolderFor(_parts.InstallDir);
  }

  /// <summary>True when Setup was started (updates.md 14).</summary>
  public async Task<bool> RunAsync()
  {
    var held = UpdateJournal.TryLock(_parts.InstallDir);

    using (held)
    {
      // No lock, no reading: the one that has it has already settled this file, and writing it
      // from here is what updates.md 15 forbids.
      var read = held is null ? null : UpdateJournal.Read(_folder);

      if (read is null)
      {
        return false;
      }

      var (settled, outcome) = UpdateJournal.Settle(read, _parts.Running);

      if (outcome is not null || !ReferenceEquals(settled, read))
      {
        // One write per journal, no matter how many things this version has to say about it
        // (updates.md 5).
        UpdateJournal.Write(_folder, settled);
      }

      if (outcome is { Failed: true })
      {
        return await FailedAsync($"Couldn't install Braneto {outcome.Version}.").ConfigureAwait(false);
      }

      // An update that was just settled, shells kept open, or any other instance of Braneto at
      // all means this launch doesn't ask.
      if (outcome is not null || await Task.Run(() => _parts.KeptShells() || _parts.OthersRunning()).ConfigureAwait(false))
      {
        return false;
      }

      _view.Show(new UpdateGateStep("Checking for updates", null, null, false, false));

      using var budget = new CancellationTokenSource(CheckBudget);

      var manifest = await _parts.Fetch(budget.Token).ConfigureAwait(false);

      if (manifest is null || !UpdateJournal.MayTry(settled, manifest.Version, _parts.Running, _parts.Now()))
      {
        return false;
      }

      var update = _parts.Package(manifest);

      if (update is null)
      {
        return false;
      }

      // The name, and that it's being tried, are recorded before the download and before Setup
      // starts: what the journal doesn't hold can't be known afterwards (updates.md 15). Failing
      // to be written is no reason to run anything, so that opens the window too.
      settled = UpdateJournal.Start(settled, manifest.Version, _parts.Running);

      if (!UpdateJournal.Write(_folder, settled))
      {
        return false;
      }

      return await InstallAsync(settled, manifest.Version, update).ConfigureAwait(false);
    }
  }

  private async Task<bool> InstallAsync(UpdateJournalData journal, string version, UpdatePackage package)
  {
    using var notNow = new CancellationTokenSource();

    // Not now stops the thing the user is waiting on and lets the window open.
    void onNotNow() => notNow.Cancel();

    string file;

    _view.NotNow += onNotNow;

    try
    {
      var downloading = $"Downloading Braneto {version}";

      _view.Show(new UpdateGateStep(downloading, null, 0, false, true));

      file = await _parts.Download(package, new DirectProgress(p =>

        // "42%", because the bar next to it can say less than a digit of a glance can.
        _view.Show(new UpdateGateStep(downloading, $"{p}%", p, false, true))), notNow.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (notNow.IsCancellationRequested)
    {
      // Put off from the moment Not now was pressed (updates.md 15).
      UpdateJournal.Write(_folder, UpdateJournal.PutOff(journal, version, _parts.Now()));

      return false;
    }
    catch (OperationCanceledException)
    {
      return await FailedAsync(journal, "The download took too long and was stopped.").ConfigureAwait(false);
    }
    catch (Exception e) when (e is UpdateDownloadException || Services.Storage.IsFileError(e))
    {
      return await FailedAsync(journal, e.Message).ConfigureAwait(false);
    }
    finally
    {
      _view.NotNow -= onNotNow;
    }

    return await HandOffAsync(journal, version, package, file).ConfigureAwait(false);
  }

  private async Task<bool> HandOffAsync(UpdateJournalData journal, string version, UpdatePackage package, string file)
  {
    _view.Show(new UpdateGateStep("Verifying download", null, null, true, false));

    if (!_parts.Intact(file, package.Sha256))
    {
      return await FailedAsync(journal, "The download didn't match the update, so it wasn't run.")
        .ConfigureAwait(false);
    }

    // The downloaded copy and the one Setup runs from are kept apart (updates.md 9).
    var setup = Path.Combine(_folder, "BranetoSetup.exe");

    try
    {
      File.Copy(file, setup, overwrite: true);
    }
    catch (Exception e) when (Services.Storage.IsFileError(e))
    {
      return await FailedAsync(journal, $"Couldn't keep the update: {e.Message}").ConfigureAwait(false);
    }

    // An idle host still running would stand in Setup's way, so it's stopped first; off the
    // calling thread, and only if nothing else of Braneto is left running after it.
    var stopped = await Task.Run(() => _parts.StopIdleHost() && !_parts.OthersRunning()).ConfigureAwait(false);

    if (!stopped)
    {
      // Skipped rather than failed, so the next launch asks again (updates.md 5, 18).
      UpdateJournal.Write(_folder, UpdateJournal.Skip(journal, version));

      return false;
    }

    // "handedOff" lands before Setup starts, because the journal the *next* launch has to find is
    // the one that says what happened, and once Setup's running there's no longer a chance to
    // write it.
    journal = UpdateJournal.Move(journal, "handedOff");

    if (!UpdateJournal.Write(_folder, journal))
    {
      // A journal that says nothing about the handoff is no ground for running Setup.
      return await FailedAsync(UpdateJournal.Move(journal, "failed"),
        "Couldn't write down the update, so it wasn't run.").ConfigureAwait(false);
    }

    _view.Show(new UpdateGateStep($"Installing Braneto {version}", null, null, true, false));

    var result = await _parts.Install(setup).ConfigureAwait(false);

    return result.Started || await FailedAsync(journal, result.Error ?? "Setup didn't start.").ConfigureAwait(false);
  }

  /// <summary>Marks the update failed in the journal, then shows why.</summary>
  private Task<bool> FailedAsync(UpdateJournalData journal, string why)
  {
    UpdateJournal.Write(_folder, UpdateJournal.Move(journal, "failed"));

    return FailedAsync(why);
  }

  private async Task<bool> FailedAsync(string why)
  {
    _view.Show(new UpdateGateStep($"Starting Braneto {_parts.Running}", why, null, false, false));

    await _parts.Wait(ReasonShown).ConfigureAwait(false);

    return false;
  }
}
