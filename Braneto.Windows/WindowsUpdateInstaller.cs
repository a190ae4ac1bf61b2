/*
 * Starts the downloaded setup program and reports whether it launched, without waiting for it. The
 * running copy's folder is matched against the install locations in the per-user and per-machine
 * uninstall entries, read from the 64-bit registry view. SetupCommand turns that match into a
 * command line and decides whether it needs elevation.
 */
using Microsoft.Win32;
using Braneto.Desktop.Updates;

namespace Braneto.Desktop;

/// <summary>
/// Opens Setup only; the caller exits so files can be replaced. The install location the
/// installer recorded, per user or per machine, decides how Setup is started.
/// </summary>
internal sealed class WindowsUpdateInstaller : IUpdateInstaller
{
    public bool EndsKeptShells => true;
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Braneto";
    private const string InstallLocation = "InstallLocation";
    private const string RunAs = "runas";
    /// <summary>
    /// 1223 is the Win32 code for an operation the user cancelled, as when the elevation prompt is
    /// declined.
    /// </summary>
    private const int Cancelled = 1223;

    public Task<UpdateInstallResult> InstallAsync(string file, CancellationToken cancel)
    {
        var command = SetupCommand.For(file, InstalledCopy.Match(
            AppContext.BaseDirectory,
            Location(RegistryHive.CurrentUser),
            Location(RegistryHive.LocalMachine)));
        var start = new System.Diagnostics.ProcessStartInfo(command.File, command.Arguments)
        { UseShellExecute = true };
        // The runas verb asks Windows for elevation, which the user can decline.
        if (command.AsAdministrator) start.Verb = RunAs;
        try
        {
            // The process handle is disposed at once because the installer is never waited on.
            System.Diagnostics.Process.Start(start)?.Dispose();
            return Task.FromResult(UpdateInstallResult.Running);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == Cancelled)
        {
            return Task.FromResult(UpdateInstallResult.Failed(
                "Windows didn't get permission to install for all users, so nothing changed."));
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return Task.FromResult(UpdateInstallResult.Failed("Couldn't start setup: " +
                e.Message));
        }
    }

    private static string? Location(RegistryHive hive)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(UninstallKey);
        // A missing key or a non-string value gives null.
        return key?.GetValue(InstallLocation) as string;
    }
}
