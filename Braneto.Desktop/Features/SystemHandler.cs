using System.Diagnostics;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// How much memory the app takes, for the page's memory view: each terminal's shell with everything running under it,
/// this process, and the browser engine's processes that draw the page.
/// </summary>
internal sealed class SystemHandler(PageChannel page, TerminalSessions terminals, ISystemProcesses processes) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        // Walking the process table and asking each process its size takes a moment; not on the message thread.
        router.On<FromPage.MemoryMeasure>(_ => Task.Run(Measure));
    }

    private void Measure()
    {
        var all = BusyWatcher.Snapshot();
        var sessions = terminals.Pids().ToDictionary(
            t => t.Key,
            t => WorkingSet(t.Value) + ClaudeAgentsPoller.Descendants(all, t.Value).Sum(p => WorkingSet(p.Id)));
        var webView = ClaudeAgentsPoller.Descendants(all, Environment.ProcessId)
            .Where(processes.IsBrowserEngine)
            .Sum(p => WorkingSet(p.Id));
        page.Post(new ToPage.Memory(sessions, Environment.WorkingSet, webView));
    }

    /// <summary>The process's working set; nothing for one that has ended since the table was read.</summary>
    private static long WorkingSet(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.WorkingSet64;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return 0;
        }
    }
}
