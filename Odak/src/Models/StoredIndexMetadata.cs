namespace Odak.Models;

/// <summary>
/// What an index stores about itself: the commit user data of a single index, or the manifest of a
/// sharded one. Dates are local time; OCR/ASR settings are null when the index holds none.
/// </summary>
public sealed class StoredIndexMetadata
{
    public string? SourcePath { get; set; }
    public List<string> SourcePaths { get; set; } = new();
    public List<string> Extensions { get; set; } = new();
    public List<string> ExcludedPaths { get; set; } = new();
    public OcrSettings? OcrSettings { get; set; }
    public AsrSettings? AsrSettings { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? LastUpdateDate { get; set; }

    /// <summary>A missing value counts as version 1.</summary>
    public int AnalyzerVersion { get; set; } = 1;
}
