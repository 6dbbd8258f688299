/*
 * Immutable records hold one match's latency numbers, stalls and history row. MatchSummary keeps
 * per-sample game and tunnel values as nullable entries, the list of lost items and derived
 * aggregates. MatchListItem is the smaller form kept in the persisted history.
 */
namespace TelroVia.Core;

/// One stall as the player feels it.
public sealed record Spike(double Start, double End, double Peak, int Lost);

/// Per-match numbers.
public sealed record MatchSummary
{
    public int N { get; init; }
    public bool UseIcmp { get; init; }
    public bool HasGame { get; init; }
    /// <summary>
    /// Entries are nullable, so a sample can have no value; aggregates below are nullable for the
    /// same reason.
    /// </summary>
    public double?[] Game { get; init; } = [];
    public double?[] Tun { get; init; } = [];
    public List<int> Lost { get; init; } = [];
    public double Loss { get; init; }
    public double Duration { get; init; }
    public double? Avg { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Jitter { get; init; }
    public double? P95 { get; init; }
    public List<Spike> Spikes { get; init; } = [];
    public double? TunAvg { get; init; }
}

/// One row in the persisted match history.
public sealed record MatchListItem(string Name, double Start, double Duration, double? Avg, double? Max, double Loss, int Spikes, string Mode, bool Fec);
