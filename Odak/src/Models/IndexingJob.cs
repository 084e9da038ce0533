/*
 * One queued indexing request and its progress. Inputs are fixed at creation, while state,
 * messages, timings and outcome flags can be set only from within the assembly. RaiseChanged lets
 * that code notify Changed subscribers, and cancellation goes through the job's own token source.
 */
namespace Odak.Models;

public sealed class IndexingJob
{
    /// <summary>
    /// Each instance gets a fresh id and queue time when it is constructed.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string IndexName { get; init; } = string.Empty;
    public string IndexPath { get; init; } = string.Empty;
    public List<string> SourcePaths { get; init; } = new();
    public List<string> Extensions { get; init; } = new();
    public List<string> ExcludedPaths { get; init; } = new();
    /// <summary>
    /// The default recognition settings come from the index-specific factory methods rather than
    /// from plain constructors.
    /// </summary>
    public OcrSettings OcrSettings { get; init; } = OcrSettings.CreateDefaultForIndex();
    public AsrSettings AsrSettings { get; init; } = AsrSettings.CreateDefaultForIndex();

    public IndexingJobKind Kind { get; init; }
    public bool IsAutomatic { get; init; }
    /// <summary>A Create that continues an interrupted build instead of starting over.</summary>
    public bool Resume { get; init; }

    public DateTime QueuedAt { get; } = DateTime.Now;
    public DateTime? StartedAt { get; internal set; }
    public DateTime? FinishedAt { get; internal set; }
    public IndexingJobState State { get; internal set; } = IndexingJobState.Queued;
    public string StatusMessage { get; internal set; } = string.Empty;
    public string CurrentFile { get; internal set; } = string.Empty;
    public int ResultCount { get; internal set; }
    public UpdateResult? UpdateResult { get; internal set; }
    public string? ErrorMessage { get; internal set; }
    public bool FailedBecauseBusy { get; internal set; }
    public bool TimedOut { get; internal set; }
    public bool CompletionShownInWindow { get; internal set; }
    public bool RegisteredByJob { get; internal set; }
    public bool CanceledByUser { get; internal set; }
    public TimeSpan? Timeout { get; init; }
    public IndexDefinition? TargetIndex { get; init; }
    public IReadOnlyList<string>? ChangeScope { get; init; }
    public bool FolderHadContent { get; init; }

    internal CancellationTokenSource Cts { get; } = new();

    public bool IsCancellationRequested => Cts.IsCancellationRequested;

    /// <summary>
    /// Succeeded, Failed and Canceled are the terminal states; Queued and any other state count as
    /// unfinished.
    /// </summary>
    public bool IsFinished => State is IndexingJobState.Succeeded or IndexingJobState.Failed or IndexingJobState.Canceled;

    /// <summary>
    /// True only for automatic jobs that are still queued.
    /// </summary>
    public bool IsReplaceable => IsAutomatic && State == IndexingJobState.Queued;

    public event Action<IndexingJob>? Changed;

    /// <summary>
    /// Changed is raised only through explicit calls here; setting the properties above raises
    /// nothing by itself.
    /// </summary>
    internal void RaiseChanged() => Changed?.Invoke(this);
}
