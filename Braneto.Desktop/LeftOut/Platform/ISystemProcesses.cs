using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop.Platform;

/// <summary>
/// Which of the desktop's processes are whose: the ports each terminal listens
/// on, and whether a process is the browser engine.
/// </summary>
internal interface ISystemProcesses
{
    /// <summary>
    /// The TCP ports listening, per terminal session and owned by the
    /// terminal or an ancestor. <paramref name="sessionPids"/> maps each terminal
    /// id to its shell's process id.
    /// </summary>
    IReadOnlyDictionary<string, int[]> TerminalPorts(IReadOnlyDictionary<string, int> sessionPids);

    /// <summary>
    /// Whether the process is the desktop's browser engine or one of its
    /// helper processes, as opposed to a process it launched.
    /// </summary>
    bool IsBrowserEngine(ProcessEntry process);
}
