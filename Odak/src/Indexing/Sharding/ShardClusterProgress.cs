/*
 * Immutable snapshot of sharded indexing progress: part counts by state, active machines, overall
 * fraction, timing estimates and when it was computed; init-only properties mean each update is a
 * new instance.
 */
namespace Odak.Indexing.Sharding;

public sealed class ShardClusterProgress
{
    public int TotalParts { get; init; }
    public int CompletedParts { get; init; }
    public int ActiveParts { get; init; }
    public int PendingParts { get; init; }
    public int ActiveMachines { get; init; }
    public double OverallFraction { get; init; }
    public TimeSpan? AveragePartDuration { get; init; }
    public TimeSpan? RemainingWork { get; init; }
    public TimeSpan? EstimatedFinish { get; init; }
    public bool IsPreliminary { get; init; }
    public DateTime? IndexStartedUtc { get; init; }
    public DateTime ComputedUtc { get; init; }
}
