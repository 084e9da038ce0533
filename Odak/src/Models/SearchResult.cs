using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Odak.Models;

/// <summary>
/// One row of the result grid: a file (or a folder) found in an index. Creation date and authors
/// may arrive later, from another thread (FileMetadataLoader), so they raise change notifications.
/// </summary>
public class SearchResult : INotifyPropertyChanged
{
    public string Path { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    /// <summary>Extension detected from the content at indexing time; empty when none was.</summary>
    public string DetectedExtension { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public string IndexPath { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>Local time; DateTime.MinValue when unknown.</summary>
    public DateTime ModificationDate { get; set; }
    public string FileType { get; set; } = string.Empty;
    public object? FileIcon { get; set; }

    public bool IsFolder { get; set; }
    public int FolderFileCount { get; set; }
    public int RelevanceTier { get; set; }
    public int HitCount { get; set; }

    private DateTime? _creationDate;
    private string? _author;
    private string? _lastAuthor;

    public DateTime? CreationDate { get => _creationDate; set { _creationDate = value; OnPropertyChanged(); } }
    public string? Author { get => _author; set { _author = value; OnPropertyChanged(); } }
    public string? LastAuthor { get => _lastAuthor; set { _lastAuthor = value; OnPropertyChanged(); } }

    // 0 = metadata not loaded yet, 1 = loaded or being loaded.
    private int _metadataClaimed;

    /// <summary>True for the first caller only; later calls, and rows already marked, get false.</summary>
    public bool TryClaimMetadataLoad() => Interlocked.CompareExchange(ref _metadataClaimed, 1, 0) == 0;

    /// <summary>Marks the metadata as already present, so no lazy load starts; returns this row.</summary>
    public SearchResult MarkMetadataLoaded()
    {
        Volatile.Write(ref _metadataClaimed, 1);
        return this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
