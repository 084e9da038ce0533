/*
 * Types for an index reduction. A plan holds the settings, a journal records the previous and
 * target plans with the parts finished so far, the machine and the start time, and a result
 * tallies deleted and stripped records.
 */
namespace Odak.Models;

public sealed class IndexReductionPlan
{
    public List<string> SourcePaths { get; set; } = new();
    public List<string> ExcludedPaths { get; set; } = new();
    public List<string> Extensions { get; set; } = new();
    public OcrSettings OcrSettings { get; set; } = new();
    public AsrSettings AsrSettings { get; set; } = new();
}

public sealed class IndexReductionJournal
{
    public IndexReductionPlan Previous { get; set; } = new();
    public IndexReductionPlan Target { get; set; } = new();
    public List<int> CompletedParts { get; set; } = new();
    public string Machine { get; set; } = Environment.MachineName;
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class IndexReductionResult
{
    public int DeletedRecords { get; set; }
    public int StrippedRecords { get; set; }
    public int PartsProcessed { get; set; }
}
