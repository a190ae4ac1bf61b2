namespace Braneto.Desktop;

// The hook states Braneto.ps1 may send to /agent, plus the two the desktop invents. One place, so
// a test and a reducer can't disagree about a state named differently in three files. `needs-input`
// means Claude is waiting on the operator and, unlike `done`, is never decayed back to idle.
internal static class AgentStates
{
    public const string Idle = "idle";
    public const string Working = "working";
    public const string NeedsInput = "needs-input";
    /// <summary>
    /// Unlike NeedsInput, a done state decays back to Idle, so the two must not be merged or
    /// swapped.
    /// </summary>
    public const string Done = "done";
    public const string Error = "error";
    // The agent process is gone but its terminal stayed open.
    public const string Exited = "exited";
    public const string Attention = "attention";
}
