/*
 * Two sealed records carry history data: HistoryPlan holds init-only arrays, a flag and an
 * optional Before value, and HistoryRemoval holds counts, optional From and To values and a byte
 * total.
 */
using System.Text.Json.Serialization;

namespace Braneto.Desktop;

sealed record HistoryPlan
{
    public long? Before { get; init; }

    public string[] Kinds { get; init; }

    public string[] Workspaces { get; init; }

    public string[] Tags { get; init; }

    public string[] Ids { get; init; }

    public string[] EarlierIds { get; init; }

    public bool OutputOnly { get; init; }
}

sealed record HistoryRemoval(int Closed, long? From, long? To, int Earlier, int Commands, int Synced, long Bytes);
