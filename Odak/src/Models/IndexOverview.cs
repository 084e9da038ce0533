/*
 * A snapshot of an index's configuration and contents for display. It covers the settings, the
 * part count and sizes, file and archive-entry counts, local timestamps, an optional blocker
 * message and whether a reduction is pending. Every dictionary is keyed case-insensitively.
 */
namespace Odak.Models;

public sealed class IndexOverview
{
    public string IndexPath { get; init; } = string.Empty;
    public List<string> SourcePaths { get; init; } = new();
    public List<string> ExcludedPaths { get; init; } = new();
    public List<string> Extensions { get; init; } = new();
    public OcrSettings OcrSettings { get; init; } = new();
    public AsrSettings AsrSettings { get; init; } = new();
    public bool IsSharded { get; init; }
    public int PartCount { get; init; }
    public long IndexBytes { get; init; }
    public int FileCount { get; init; }
    public int ArchiveEntryCount { get; init; }
    public long SourceBytes { get; init; }
    public DateTime? CreatedLocal { get; init; }
    public DateTime? LastUpdateLocal { get; init; }
    public string? Blocker { get; init; }
    public bool HasPendingReduction { get; init; }
    /// <summary>
    /// Counts keyed by type name; keys that differ only in case resolve to the same entry.
    /// </summary>
    public Dictionary<string, int> RecordsByType { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ArchiveEntriesByType { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> FolderCounts { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> FolderChildren { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
