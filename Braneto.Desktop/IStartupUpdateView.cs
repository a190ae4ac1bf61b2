using System;

// The startup check's window as UpdateGate drives it — causal, which the check is not,
// so the seam a unit run can leave is here rather than held on the window. The real one is
// StartupUpdateWindow.
namespace Braneto.Desktop;

internal interface IStartupUpdateView
{
    void Show(UpdateGateStep step);

    /// <summary>
    /// Raised when the user chooses not now, and UpdateGate reacts to it.
    /// </summary>
    event Action NotNow;
}
