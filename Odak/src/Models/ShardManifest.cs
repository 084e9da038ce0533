namespace Odak.Models;

/// <summary>
/// Plan and settings of a sharded index, kept as JSON beside its parts (ShardManifestStore).
/// Times are UTC.
/// </summary>
public sealed class ShardManifest
{
    /// <summary>
    /// Lowest reader format that understands this manifest; ShardManifestStore refuses anything
    /// above 4. A file without the field reads as version 1, like the analyzer version.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public int AnalyzerVersion { get; set; } = 1;

    /// <summary>Names this index's local work folders; a new manifest gets a fresh one.</summary>
    public string IndexId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? CreatedWithVersion { get; set; }

    public List<string> SourcePaths { get; set; } = new();
    public List<string> ExcludedPaths { get; set; } = new();
    public List<string> Extensions { get; set; } = new();
    public OcrSettings OcrSettings { get; set; } = new();
    public AsrSettings AsrSettings { get; set; } = new();

    public int TargetShardSize { get; set; }
    public List<ShardRange> Shards { get; set; } = new();
    /// <summary>Raised each time parts are split off for added folders.</summary>
    public int PlanRevision { get; set; }

    // --- Ayar revizyonu (dağıtık güncelleme) ---
    public int SettingsRevision { get; set; }
    public int LastAbortedRevision { get; set; }
    public DateTime? RevisionStartedUtc { get; set; }
    public OcrSettings? RevisionBaseOcrSettings { get; set; }
    public AsrSettings? RevisionBaseAsrSettings { get; set; }
    public int RevisionBaseAnalyzerVersion { get; set; }
    public bool RevisionSourcesChanged { get; set; }
    public bool RevisionExtensionsChanged { get; set; }
    public bool RevisionReanalyze { get; set; }

    /// <summary>
    /// Format this manifest's contents need: excluded folders came with format 4 (an older reader
    /// would index them again), everything else is readable as format 3.
    /// </summary>
    public int RequiredFormatVersion() => ExcludedPaths.Count > 0 ? 4 : 3;
}

/// <summary>
/// One part of the plan: the keys from <see cref="StartKey"/> (inclusive) up to
/// <see cref="EndKey"/> (exclusive; null = open end). A class, because the planner changes the
/// last range in place.
/// </summary>
public sealed class ShardRange
{
    public int Id { get; set; }
    public string StartKey { get; set; } = string.Empty;
    public string? EndKey { get; set; }
    public int PlannedCount { get; set; }
}
