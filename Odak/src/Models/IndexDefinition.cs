/*
 * A user-editable, JSON-serialized description of one index: its name, storage path, source
 * folders, extensions, exclusions, recognition settings and timestamps. Setters raise change
 * notifications for binding. NormalizeSourcePaths moves the older single SourcePath field into the
 * list and cleans the list, and Validate gathers a localized message for every problem rather than
 * stopping at the first.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Odak.Localization;

namespace Odak.Models;

public class IndexDefinition : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _indexPath = string.Empty;
    private List<string> _sourcePaths = new();
    private bool _isSelected;
    private bool _autoUpdate = true;
    private DateTime? _creationDate;
    private DateTime? _lastUpdateDate;
    private DateTime? _lastCheckDate;
    private string? _activeJobStatus;

    public string Name { get => _name; set { _name = value?.Trim() ?? string.Empty; OnPropertyChanged(); } }
    public string IndexPath { get => _indexPath; set { _indexPath = value?.Trim() ?? string.Empty; OnPropertyChanged(); } }
    public List<string> SourcePaths
    {
        get => _sourcePaths;
        set
        {
            var next = value ?? new List<string>();
            // Notifications fire only when the list differs case-insensitively in content or
            // order; the new list is stored either way.
            var changed = _sourcePaths.Count != next.Count || !_sourcePaths.SequenceEqual(next, StringComparer.OrdinalIgnoreCase);
            _sourcePaths = next;
            if (changed)
            {
                OnPropertyChanged();
                // SourcePath is derived from the first entry, so it is announced as well.
                OnPropertyChanged(nameof(SourcePath));
            }
        }
    }

    /// <summary>
    /// Reads the old "SourcePath" JSON key; NormalizeSourcePaths folds it into SourcePaths and
    /// clears it.
    /// </summary>
    [JsonProperty("SourcePath")]
    public string? LegacySourcePath { get; set; }

    [JsonIgnore]
    public string? SourcePath => SourcePaths.FirstOrDefault();

    public void NormalizeSourcePaths()
    {
        // The legacy value is used only when no list was loaded, so data holding both keys keeps
        // the list.
        if (_sourcePaths.Count == 0 && !string.IsNullOrWhiteSpace(LegacySourcePath))
            _sourcePaths.Add(LegacySourcePath.Trim());

        LegacySourcePath = null;
        // Blank entries are dropped, entries are trimmed, bare drive letters are completed, and
        // duplicates are removed ignoring case, with the first occurrence kept. Example: [" D: ",
        // "d:\", ""] becomes ["D:\"].
        _sourcePaths = _sourcePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => FixDriveRoot(p.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string FixDriveRoot(string path)
    {
        // Example: "C:" becomes "C:\", which names the drive root rather than the drive's current
        // directory.
        if (path.Length == 2 && path[1] == ':' && char.IsLetter(path[0]))
            return path + "\\";
        return path;
    }

    /// <summary>
    /// Newtonsoft's ShouldSerialize convention leaves ExcludedPaths out of the JSON when it is
    /// empty.
    /// </summary>
    public bool ShouldSerializeExcludedPaths() => ExcludedPaths?.Count > 0;

    public List<string> Extensions { get; set; } = new();
    public List<string> ExcludedPaths { get; set; } = new();

    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
    public bool AutoUpdate { get => _autoUpdate; set { if (_autoUpdate == value) return; _autoUpdate = value; OnPropertyChanged(); } }
    public DateTime? CreationDate { get => _creationDate; set { _creationDate = value; OnPropertyChanged(); } }
    public DateTime? LastUpdateDate { get => _lastUpdateDate; set { _lastUpdateDate = value; OnPropertyChanged(); } }
    public DateTime? LastCheckDate { get => _lastCheckDate; set { _lastCheckDate = value; OnPropertyChanged(); } }

    public OcrSettings OcrSettings { get; set; } = new OcrSettings();
    public AsrSettings AsrSettings { get; set; } = new AsrSettings();

    [JsonIgnore]
    public string? ActiveJobStatus { get => _activeJobStatus; set { if (_activeJobStatus == value) return; _activeJobStatus = value; OnPropertyChanged(); } }

    public bool Validate(out List<string> errors)
    {
        errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Name))
            errors.Add(Loc.T("Validation_IndexNameEmpty"));

        if (string.IsNullOrWhiteSpace(IndexPath))
            errors.Add(Loc.T("Validation_IndexPathEmpty"));

        if (SourcePaths.Count == 0)
            errors.Add(Loc.T("Validation_NoSourceFolder"));
        else
        {
            foreach (var sourcePath in SourcePaths)
            {
                // A source may be either a folder or a single file.
                if (!Directory.Exists(sourcePath) && !File.Exists(sourcePath))
                    errors.Add(Loc.F("Validation_SourceNotFoundFormat", sourcePath));
            }
        }

        if (Extensions == null || Extensions.Count == 0)
            errors.Add(Loc.T("Validation_NoExtension"));

        // The checks for each setting run only when that feature is enabled.
        if (OcrSettings?.IsEnabled == true && !OcrSettings.Validate(out var ocrErrors))
            errors.AddRange(ocrErrors);

        if (AsrSettings?.IsEnabled == true && (AsrSettings.Extensions == null || AsrSettings.Extensions.Count == 0))
            errors.Add(Loc.T("Validation_NoAsrExtension"));

        return errors.Count == 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
