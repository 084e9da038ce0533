using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Odak.Models;

public enum FileAnalysisCategory
{
    Video,
    Photo,
    Document,
    Audio,
    Other
}

public enum FileAnalysisPhase
{
    Scan,
    Hash
}

/// <summary>
/// One progress report of FileAnalysisService. Scan reports fill FilesFound, BytesFound and
/// CurrentPath; Hash reports also fill the byte and file counters of the duplicate pass.
/// </summary>
public sealed class FileAnalysisProgress
{
    public FileAnalysisPhase Phase { get; init; }
    public int FilesFound { get; init; }
    public long BytesFound { get; init; }
    public long DoneBytes { get; init; }
    public long TotalBytes { get; init; }
    public int Processed { get; init; }
    public int Total { get; init; }
    public string? CurrentPath { get; init; }
}

/// <summary>
/// One scanned file. Compared by reference: the service keys its hash tables by the instance.
/// The group fields, icon and type name are filled for duplicate rows only.
/// </summary>
public sealed class AnalyzedFile
{
    public string FullPath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Directory { get; init; } = string.Empty;
    public string Extension { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTime Created { get; init; }
    public DateTime Modified { get; init; }
    public FileAnalysisCategory Category { get; init; }

    public int GroupNumber { get; set; }
    public DuplicateGroupHeader? Group { get; set; }
    public bool IsFirstInGroup { get; set; }
    public ImageSource? Icon { get; set; }
    public string TypeName { get; set; } = string.Empty;
}

/// <summary>Files with the same size and the same full SHA-256.</summary>
public sealed class DuplicateGroup
{
    public string Hash { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public List<AnalyzedFile> Files { get; init; } = new();
    public int Number { get; set; }
    public int Count => Files.Count;
    /// <summary>Every copy but one is wasted: size x (count - 1).</summary>
    public long WastedBytes => FileSize * (Count - 1);
}

/// <summary>The header shown above one duplicate group in the grid; shared by its rows.</summary>
public sealed class DuplicateGroupHeader
{
    public int Number { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Copies { get; init; } = string.Empty;
    public string EachSize { get; init; } = string.Empty;
    public string Reclaimable { get; init; } = string.Empty;
}

public sealed class ExtensionStat
{
    public string Extension { get; init; } = string.Empty;
    public int Count { get; set; }
    public long Size { get; set; }
    /// <summary>Files without an extension are shown as a dash.</summary>
    public string Display => string.IsNullOrEmpty(Extension) ? "—" : Extension;
}

/// <summary>
/// Totals of one category, its extensions (largest first) and its share of duplicates. A
/// placeholder is the empty card shown before the first analysis.
/// </summary>
public sealed class CategoryStat
{
    private string _sortKey = "Size";
    private bool _sortDescending = true;

    public FileAnalysisCategory Category { get; init; }
    public int Count { get; set; }
    public long Size { get; set; }
    public double SharePercent { get; set; }
    public ObservableCollection<ExtensionStat> Extensions { get; } = new();
    public int DuplicateCount { get; set; }
    public long DuplicateWastedBytes { get; set; }

    public string Title { get; set; } = string.Empty;
    public Geometry? Icon { get; set; }
    public Brush? Accent { get; set; }
    public bool IsPlaceholder { get; init; }

    /// <summary>
    /// Sorts the extension list by "Extension", "Count" or "Size". A click on the current key flips
    /// the direction; a new key starts with text ascending and numbers descending.
    /// </summary>
    public void ToggleSort(string key)
    {
        if (key == _sortKey) _sortDescending = !_sortDescending;
        else { _sortKey = key; _sortDescending = key != "Extension"; }

        IEnumerable<ExtensionStat> sorted = key switch
        {
            "Extension" => Extensions.OrderBy(e => e.Extension, StringComparer.OrdinalIgnoreCase),
            "Count" => Extensions.OrderBy(e => e.Count),
            _ => Extensions.OrderBy(e => e.Size),
        };
        List<ExtensionStat> list = (_sortDescending ? sorted.Reverse() : sorted).ToList();
        for (int i = 0; i < list.Count; i++)
            Extensions.Move(Extensions.IndexOf(list[i]), i);
    }
}
