using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// What a terminal's shell is busy with, read from the process table: a shell at its prompt has no children, and a
/// shell running something has that program as its child.
/// </summary>
internal static class BusyWatcher
{
    private const string Proc = "/proc";
    private const string StatFile = "stat";

    /// <summary>The programs a person works inside (editors, pagers, monitors, remote shells, REPLs, the agents) rather than waits on.</summary>
    private static readonly HashSet<string> Interactive = new(StringComparer.OrdinalIgnoreCase)
    {
        "vi", "vim", "nvim", "nano", "emacs", "micro", "hx", "less", "more", "man", "top", "htop", "btop",
        "ssh", "mosh", "telnet", "tmux", "screen", "python", "python3", "node", "irb", "psql", "mysql", "sqlite3",
        "bash", "zsh", "fish", "sh", "nu", "pwsh", "powershell", "cmd", "wsl",
        AgentExecutables.Claude, AgentExecutables.Codex, AgentExecutables.Claude + "+", AgentExecutables.Codex + "+",
    };

    /// <summary>The whole process table: /proc on Linux, sysctl on macOS, a toolhelp snapshot on Windows.</summary>
    public static List<ProcessEntry> Snapshot() =>
        OperatingSystem.IsWindows() ? WindowsProcesses.Snapshot()
        : OperatingSystem.IsMacOS() ? MacProcesses.Snapshot()
        : ProcTable();

    /// <summary>
    /// What the shell is running, or null when it sits at its prompt: the name of its child (an interactive one if it
    /// has several), without Windows' <c>.exe</c>, and whether a person works inside it.
    /// </summary>
    public static (string Name, bool Interactive)? Running(IReadOnlyList<ProcessEntry> all, int shellPid)
    {
        var names = all.Where(p => p.ParentId == shellPid).Select(p => NameOf(p.Exe)).ToList();
        if (names.Count == 0) return null;
        var name = names.FirstOrDefault(Interactive.Contains) ?? names[0];
        return (name, Interactive.Contains(name));
    }

    private static string NameOf(string exe) =>
        exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;

    /// <summary>Every process's <c>/proc/[pid]/stat</c>; one that ends while it is read is left out.</summary>
    private static List<ProcessEntry> ProcTable()
    {
        var all = new List<ProcessEntry>();
        foreach (var folder in Directory.EnumerateDirectories(Proc))
        {
            if (!int.TryParse(Path.GetFileName(folder), out _)) continue;
            try
            {
                if (ParseStat(File.ReadAllText(Path.Combine(folder, StatFile))) is { } entry) all.Add(entry);
            }
            catch (Exception e) when (Storage.IsFileError(e))
            {
                // Gone mid-walk.
            }
        }
        return all;
    }

    /// <summary>
    /// <c>pid (comm) state ppid …</c>. The command name may itself hold spaces and parentheses, so it runs from the
    /// first opening parenthesis to the last closing one.
    /// </summary>
    internal static ProcessEntry? ParseStat(string stat)
    {
        var open = stat.IndexOf('(');
        var close = stat.LastIndexOf(')');
        if (open < 0 || close < open) return null;
        var after = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return after.Length >= 2 && int.TryParse(stat.AsSpan(0, open).Trim(), out var pid) && int.TryParse(after[1], out var parent)
            ? new ProcessEntry(pid, parent, stat[(open + 1)..close])
            : null;
    }
}
