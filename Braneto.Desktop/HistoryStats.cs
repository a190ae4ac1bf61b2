namespace Braneto.Desktop;

/// <summary>A kind's share of the history: how many entries and how their transcripts weigh.</summary>
internal sealed record HistoryKind(string Kind, int Count, long Lines, long Bytes);

/// <summary>One of the heaviest terminals, open or closed.</summary>
internal sealed record HistoryTerminal(string Id, bool Open, string Name, string Workspace,
    string Profile, long? ClosedAt, long Bytes);

/// <summary>Entries per host.</summary>
internal sealed record HistoryHost(string Host, int Count);

/// <summary>One workspace or tag's share of the history.</summary>
internal sealed record HistoryGroup(string Name, int Closed, long Bytes, int Commands);

/// <summary>What the history weighs and what in it weighs most.</summary>
internal sealed record HistoryStats(long Total, long? Oldest, string? OldestName,
    IReadOnlyList<HistoryKind> Kinds, IReadOnlyList<HistoryTerminal> Largest,
    IReadOnlyList<HistoryHost> Hosts, IReadOnlyList<HistoryGroup> Workspaces,
    IReadOnlyList<HistoryGroup> Tags);
