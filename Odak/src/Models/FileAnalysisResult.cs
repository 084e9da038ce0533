/*
 * Holds the totals from a scan of one folder tree, per-category statistics and groups of duplicate
 * files. The duration and the counts are filled in after the object is created.
 */
using Odak.Indexing.Extraction;

namespace Odak.Models;

public sealed class FileAnalysisResult
{
    public string RootFolder { get; init; } = string.Empty;
    public DateTime AnalyzedAt { get; init; } = DateTime.Now;
    public TimeSpan Duration { get; set; }

    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int FolderCount { get; set; }
    public int InaccessibleCount { get; set; }
    public bool LimitReached { get; set; }
    public int FileLimit { get; set; }

    public Dictionary<FileAnalysisCategory, CategoryStat> Categories { get; } = new();

    public List<DuplicateGroup> DuplicateGroups { get; } = new();

    public int DuplicateFileCount => DuplicateGroups.Sum(g => g.Count);
    /// <summary>
    /// Each group keeps one copy, so a group of 3 files counts 2 redundant copies.
    /// </summary>
    public int RedundantCopyCount => DuplicateGroups.Sum(g => g.Count - 1);
    public long ReclaimableBytes => DuplicateGroups.Sum(g => g.WastedBytes);
}
