namespace Braneto.Desktop;

/// <summary>
/// Which terminal each listening port belongs to: a port is a terminal's when the process that holds it is the
/// terminal's shell, or runs under it.
/// </summary>
internal static class ListeningPorts
{
    /// <summary>
    /// The terminal of every process that is a terminal's shell or descends from one, found by walking up through
    /// <paramref name="parents"/> (each process's parent) to the first shell in <paramref name="sessionPids"/>.
    /// </summary>
    public static IReadOnlyDictionary<int, string> TerminalOwners(
        IReadOnlyDictionary<string, int> sessionPids, IReadOnlyDictionary<int, int> parents)
    {
        var shells = new Dictionary<int, string>();
        foreach (var (terminal, pid) in sessionPids)
        {
            shells.TryAdd(pid, terminal);
        }

        var owners = new Dictionary<int, string>();
        foreach (var pid in parents.Keys.Concat(shells.Keys))
        {
            // A loop in the table (a pid reused mid-read) ends the walk.
            var seen = new HashSet<int>();
            for (var at = pid; seen.Add(at);)
            {
                if (shells.TryGetValue(at, out var terminal))
                {
                    owners[pid] = terminal;
                    break;
                }

                if (!parents.TryGetValue(at, out at))
                {
                    break;
                }
            }
        }

        return owners;
    }

    /// <summary>Each terminal's listening ports, ascending and each once; a terminal with none is left out.</summary>
    public static IReadOnlyDictionary<string, int[]> ByTerminal(
        IEnumerable<(int Pid, int Port)> listeners, IReadOnlyDictionary<int, string> owners) =>
        listeners
            .Where(listener => owners.ContainsKey(listener.Pid))
            .GroupBy(listener => owners[listener.Pid], listener => listener.Port)
            .ToDictionary(ports => ports.Key, ports => ports.Distinct().Order().ToArray());
}
