using System.Threading;
using System.Threading.Tasks;

// Putting a downloaded installer in place, behind the seam UpdateGate's tests need: a
// test that could install would end the run. The real one runs the file
// (WindowsUpdateInstaller); the tests count.
namespace Braneto.Desktop;

internal interface IUpdateInstaller
{
    // The installer asks Restart Manager to end this process and can rewrite the folder
    // the app runs from — its shell PTYs must be closed first (docs/design.md
    // "Closing, before an update").
    bool EndsKeptShells { get; }

    /// <summary>
    /// When EndsKeptShells is true, callers close the shell PTYs before this, since this process
    /// may end during it.
    /// </summary>
    Task<UpdateInstallResult> InstallAsync(string file, CancellationToken cancel);
}
