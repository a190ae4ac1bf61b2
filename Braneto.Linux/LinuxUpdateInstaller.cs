using System.Diagnostics;
using Braneto.Desktop;
using Braneto.Desktop.Services;

namespace Braneto.Linux;

/// <summary>
///   Installs a downloaded update package with elevation through pkexec, then restarts into the new
///   version once this process has exited.
/// </summary>
sealed class LinuxUpdateInstaller(IProcessRunner processes) : IUpdateInstaller
{
    /// <summary>
    /// The limit covers the whole pkexec run, including the time the password prompt stays open.
    /// </summary>
    static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

    const string Shell = "/bin/sh";
    const string Script = "-c";

    /// <summary>Exit codes pkexec reserves for itself.</summary>
    const int WasDismissed = 126, ProgramMissing = 127;

    public bool EndsKeptShells => false;

    public async Task<UpdateInstallResult> InstallAsync(string file, CancellationToken cancel)
    {
        ProcessResult result;
        try
        {
            result = await processes.RunAsync(
                    new ProcessRequest("pkexec", PackageCommands.Install(file)) {Timeout = InstallTimeout}, cancel)
                .ConfigureAwait(false);
        }
        catch (ProgramMissingException)
        {
            // No pkexec: the commands are given to run by hand.
            return UpdateInstallResult.ByHand(PackageCommands.ByHand(file));
        }
        catch (ProcessTimeoutException)
        {
            return UpdateInstallResult.Failed("Installing took too long and was stopped.");
        }

        return result.ExitCode switch
        {
            0 => Restart(),
            WasDismissed => UpdateInstallResult.Failed("The password prompt was closed, so nothing was installed."),
            ProgramMissing => UpdateInstallResult.ByHand(PackageCommands.ByHand(file)),
            // The first error line says why; the exit code stands in when there is none.
            _ => UpdateInstallResult.Failed("apt couldn't install the update: " + (result.FirstErrorLine ?? $"exit code {result.ExitCode}"))
        };
    }

    /// <summary>Starts the restart script detached, so it outlives this process.</summary>
    static UpdateInstallResult Restart()
    {
        try
        {
            // Without the shell execute, the script reaches sh as a single -c argument with no
            // further quoting.
            var restart = new ProcessStartInfo(Shell) {UseShellExecute = false};
            restart.ArgumentList.Add(Script);
            // The script receives this process's id.
            restart.ArgumentList.Add(PackageCommands.RestartScript(Environment.ProcessId));
            // Disposing releases only the handle; the started shell keeps running.
            using var ignored = Process.Start(restart);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The update is installed either way; the next start runs the new version.
        }

        // Running is returned even when the script couldn't start, since the install itself
        // succeeded.
        return UpdateInstallResult.Running;
    }
}
