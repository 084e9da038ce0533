/*
 * Loads an index overview in the background and fills a source folder tree, a flat and a grouped
 * list of indexed extensions, and OCR, ASR and archive sublists. The user unchecks entries, and
 * every item reports back through the Changed callback. Changed recomputes item availability, the
 * three master checkboxes, the change count and the validation text. Saving builds confirmation
 * lines with DescribeChanges and turns the selections into an IndexReductionPlan with BuildPlan.
 * RunAsync then applies the plan with progress and cancellation, syncs the stored definition and
 * reloads. The shared _suppress flag stops Changed and the Keep setters from feeding back into
 * each other during bulk updates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Odak.Common;
using Odak.FileAnalysis;
using Odak.Indexing;
using Odak.Indexing.Extraction;
using Odak.Localization;
using Odak.Models;
using Odak.UI;
using Odak.Views;
using Serilog;

namespace Odak.ViewModels;

/// <summary>
/// İndeks ayarları penceresinin veri modeli.
///
/// Ekran, indeksin kaynak klasörlerini, klasör hariçlerini, dizin türlerini ve OCR / ASR / arşiv
/// ayarlarını tek listede gösterir. Kaldırılan seçimler onaydan sonra indeksi küçülten bir plan
/// olarak uygulanır; yarıda kalmış bir küçültme sürdürülebilir.
/// </summary>
public sealed class IndexSettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// An indexed extension goes in the OCR list only if it is in this set and IsOcrType also finds
    /// it allowed by the index's OCR extension list; matching ignores case, so ".PDF" counts.
    /// </summary>
    private static readonly HashSet<string> OcrCandidates = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".jfif", ".png", ".webp"
    };

    /// <summary>
    /// Extensions that can appear in the archive list; OcrSettings.ArchiveExtensions narrows them
    /// further when that list is not empty.
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".iso"
    };

    private readonly IIndexService _indexService;
    private readonly IndexSettingsService _settingsService;
    private readonly IndexingJobService _jobService;
    private readonly IndexDefinition _index;
    /// <summary>
    /// Null until the first Apply; while null the summary texts show "—", IsReadOnly is true and
    /// Changed does nothing. A failed reload leaves the previous value in place.
    /// </summary>
    private IndexOverview? _overview;
    /// <summary>
    /// True while Apply fills the lists and while Changed sets the master flags. Changed returns at
    /// once, and the Keep setters do not push their value down to the item lists.
    /// </summary>
    private bool _suppress;
    private bool _isBusy;
    /// <summary>
    /// Number of lines DescribeChanges produced at the last Changed; CanSave needs it above zero.
    /// </summary>
    private int _changeCount;

    /// <summary>Özet arka planda yüklenirken true.</summary>
    private bool _isLoading = true;

    private string _loadError = string.Empty;

    /// <summary>
    /// Kaynak klasör ağacı: kökler ve alt klasörler. İşareti kaldırılan bir alt klasör
    /// uygulandığında hariç dizin olur.
    /// </summary>
    public ObservableCollection<IndexFolderNode> Folders { get; } = [];

    public ObservableCollection<string> ExcludedPaths { get; } = [];
    public ObservableCollection<IndexOptionItem> Types { get; } = [];

    /// <summary>"Dizin Türleri" listesi için gruplanmış görünüm.</summary>
    public ObservableCollection<IndexTypeGroup> TypeGroups { get; } = [];
    public ObservableCollection<IndexOptionItem> OcrTypes { get; } = [];
    public ObservableCollection<IndexOptionItem> AsrTypes { get; } = [];
    public ObservableCollection<IndexOptionItem> ArchiveTypes { get; } = [];

    private bool _keepOcr = true;
    private bool _keepAsr = true;
    private bool _keepArchive = true;
    private string _changeSummary = string.Empty;
    private string _validationText = string.Empty;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Progress values are percentages, so the ceiling stays 100; RunAsync resets it to 100 before
    /// each run.
    /// </summary>
    private double _progressMax = 100;

    private string _progressCounterText = string.Empty;
    private string _progressPercentage = string.Empty;
    private string _remainingTime = "—";

    public IndexSettingsViewModel(
        IIndexService indexService,
        IndexSettingsService settingsService,
        IndexingJobService jobService,
        IndexDefinition index)
    {
        _indexService = indexService;
        _settingsService = settingsService;
        _jobService = jobService;
        _index = index;
        // Both can-execute checks read live state, so IsBusy, Changed and RaiseAll call
        // InvalidateRequerySuggested to make WPF query them again. Resume needs a pending
        // reduction, no busy run and no unfinished job on this index path.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
        ResumeCommand = new RelayCommand(async _ => await ResumeAsync(), _ => HasPendingReduction && !IsBusy && JobBlocker() is null);
    }

    /// <summary>
    /// İletilerin sahibi olan pencere (İndeks Ayarları penceresi). Sahip pencere olmadan modal
    /// diyaloglar görünmeyebiliyordu; pencere yalnızca görünüm tarafında bilindiği için
    /// görünüm tarafından atanır.
    /// </summary>
    public Window? Owner { get; set; }
    public ICommand SaveCommand { get; }
    public ICommand ResumeCommand { get; }

    public string IndexName => _index.Name;
    public string IndexPath => _index.IndexPath;
    public string WindowTitle => Loc.F("IndexSettings_WindowTitleFormat", _index.Name);

    /// <summary>Özet yükleniyor; bu sırada "Kaydet" pasif kalır.</summary>
    public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLoaded)); } }

    /// <summary>
    /// False while loading, and also after a failed load when no overview was ever applied.
    /// </summary>
    public bool IsLoaded => !_isLoading && _overview is not null;

    /// <summary>İndeks okunamadıysa hata metni; kullanıcıya da gösterilir.</summary>
    public string LoadError { get => _loadError; private set { _loadError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasLoadError)); } }

    public bool HasLoadError => _loadError.Length > 0;

    /// <summary>
    /// N0 prints a whole number with the group separators of the current UI culture.
    /// </summary>
    private static string FormatNumber(long v) => v.ToString("N0", Loc.Instance.Culture);
    /// <summary>
    /// Null dates show "—"; otherwise a fixed day-first pattern is used whatever the culture.
    /// </summary>
    private static string Date(DateTime? d) => d?.ToString("dd.MM.yyyy HH:mm", Loc.Instance.Culture) ?? "—";

    /// <summary>
    /// These texts read _overview directly and raise no notifications of their own; RaiseAll
    /// refreshes them after each load.
    /// </summary>
    public string FileCountText => _overview is { } o ? FormatNumber(o.FileCount) : "—";
    public string ArchiveEntryText => _overview is { } o ? FormatNumber(o.ArchiveEntryCount) : "—";
    public string SourceSizeText => _overview is { } o ? FileAnalysisExportService.FormatSize(o.SourceBytes) : "—";
    public string IndexSizeText => _overview is { } o ? FileAnalysisExportService.FormatSize(o.IndexBytes) : "—";
    public string PartCountText => _overview is { } o ? FormatNumber(o.PartCount) : "—";
    public string CreatedText => Date(_overview?.CreatedLocal);
    public string LastUpdateText => Date(_overview?.LastUpdateLocal);
    public string SourceCountText => _overview is { } o ? FormatNumber(o.SourcePaths.Count) : "—";
    public string TypeCountText => _overview is { } o ? FormatNumber(o.Extensions.Count) : "—";

    /// <summary>İndekste OCR ayarı açıksa true.</summary>
    public bool OcrAvailable => _overview?.OcrSettings.IsEnabled ?? false;

    public bool AsrAvailable => _overview?.AsrSettings.IsEnabled ?? false;
    /// <summary>
    /// Needs archive content enabled in the OCR settings and at least one archive type actually
    /// present in the index.
    /// </summary>
    public bool ArchiveAvailable => (_overview?.OcrSettings.ArchiveContentEnabled ?? false) && ArchiveTypes.Count > 0;
    public bool HasExcluded => ExcludedPaths.Count > 0;

    /// <summary>
    /// Master checkbox for the OCR list. A user change copies the value onto every OCR item through
    /// SetSilently and then runs Changed. When Changed sets it under _suppress, the items are left
    /// as they are, so the master only mirrors the list.
    /// </summary>
    public bool KeepOcr
    {
        get => _keepOcr;
        set
        {
            // Returning on an equal value keeps a redundant assignment from running Changed again.
            if (_keepOcr == value)
            {
                return;
            }

            _keepOcr = value;
            if (!_suppress)
            {
                foreach (var t in OcrTypes)
                {
                    t.SetSilently(value);
                }
            }

            OnPropertyChanged();
            Changed();
        }
    }

    /// <summary>
    /// Same pattern as KeepOcr, applied to the ASR items.
    /// </summary>
    public bool KeepAsr
    {
        get => _keepAsr;
        set
        {
            if (_keepAsr == value)
            {
                return;
            }

            _keepAsr = value;
            if (!_suppress)
            {
                foreach (var t in AsrTypes)
                {
                    t.SetSilently(value);
                }
            }

            OnPropertyChanged();
            Changed();
        }
    }

    /// <summary>
    /// Same pattern as KeepOcr, applied to the archive items.
    /// </summary>
    public bool KeepArchive
    {
        get => _keepArchive;
        set
        {
            if (_keepArchive == value)
            {
                return;
            }

            _keepArchive = value;
            if (!_suppress)
            {
                foreach (var t in ArchiveTypes)
                {
                    t.SetSilently(value);
                }
            }

            OnPropertyChanged();
            Changed();
        }
    }

    /// <summary>
    /// Re-querying commands here disables Save and Resume for the whole RunAsync.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); } }

    public bool HasPendingReduction => _overview?.HasPendingReduction ?? false;

    /// <summary>
    /// Şu an bu indeks için indeksleme çalışıyorsa bunun yerine ne
    /// çalıştığını söyleyen kısa bir açıklama; çalışmıyorsa null.
    /// </summary>
    private string? JobBlocker()
    {
        // The job's own status text is preferred; a generic "updating" verb is used when the
        // definition has none.
        if (_jobService.FindUnfinishedJob(_index.IndexPath) is not null)
        {
            return Loc.F("IndexSettings_JobRunningFormat", _index.ActiveJobStatus ?? Loc.T("IndexManagement_JobUpdatingVerb"));
        }

        return null;
    }

    /// <summary>
    /// Priority: pending-reduction banner, then a running job, then the overview's own Blocker,
    /// else empty. For example, with a pending reduction and a running job the banner wins. Any
    /// non-empty text makes the screen read-only.
    /// </summary>
    public string BlockerText
        => _overview is null
            ? string.Empty
            : HasPendingReduction
                ? Loc.T("IndexSettings_PendingBanner")
                : JobBlocker() ?? _overview.Blocker ?? string.Empty;

    public bool IsReadOnly => _overview is null || BlockerText.Length > 0;
    public bool IsEditable => !IsReadOnly;

    public string ChangeSummary { get => _changeSummary; private set { _changeSummary = value; OnPropertyChanged(); } }
    public string ValidationText { get => _validationText; private set { _validationText = value; OnPropertyChanged(); } }
    /// <summary>
    /// ValidationText is non-empty when no root folder or no type is kept, which blocks saving even
    /// with changes.
    /// </summary>
    public bool CanSave => !IsBusy && IsEditable && _changeCount > 0 && ValidationText.Length == 0;
    public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(); } }
    private double _progressValue;

    /// <summary>Çubuğun güncel değeri (%0-100).</summary>
    public double ProgressValue
    {
        get => _progressValue;
        set { _progressValue = value; OnPropertyChanged(); }
    }

    /// <summary>Çubuğun tavanı (Maximum); gösterilen değer DEĞİL.</summary>
    public double ProgressMax
    {
        get => _progressMax;
        set { _progressMax = value; OnPropertyChanged(); }
    }

    public string ProgressCounterText
    {
        get => _progressCounterText;
        set { _progressCounterText = value; OnPropertyChanged(); }
    }

    public string ProgressPercentage
    {
        get => _progressPercentage;
        set { _progressPercentage = value; OnPropertyChanged(); }
    }

    public string RemainingTime
    {
        get => _remainingTime;
        set { _remainingTime = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// İndeksin özetini okuyup listeleri doldurur. Yarıda kalmış küçültme burada sürdürülmez;
    /// bu ResumeAsync ile yapılır.
    /// </summary>
    public async Task LoadAsync()
    {
        // IsLoading is set before the await, so IsLoaded and Save stay off for the whole read.
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            // The read cannot be canceled from this screen.
            Apply(await _indexService.GetIndexOverviewAsync(_index.IndexPath, CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Hata günlüğe yazılır ve kullanıcıya da gösterilir.
            Log.Warning(ex, "İndeks ayarları: özet okunamadı {Path}", _index.IndexPath);
            LoadError = Loc.F("Lucene_IndexReadFailedFormat", ex.Message);
        }
        finally
        {
            IsLoading = false;
            // Runs on success and failure alike, so every derived property and command state
            // matches the final _overview and error.
            RaiseAll();
        }
    }

    /// <summary>
    /// Rebuilds every list from the overview under _suppress. Item construction and the direct Keep
    /// field writes therefore trigger nothing; one Changed after the finally computes the summary
    /// and validation once.
    /// </summary>
    private void Apply(IndexOverview ov)
    {
        _overview = ov;
        _suppress = true;
        try
        {
            Folders.Clear();
            foreach (var p in ov.SourcePaths)
            {
                // Sondaki ayraç kaldırılır; aynı klasör iki farklı yazımla iki kez görünmesin.
                var normalizedPath = Path.TrimEndingDirectorySeparator(p);
                // Each root node gets the overview and Changed as its change callback.
                var folder = new IndexFolderNode(ov, normalizedPath, null, Changed);
                Folders.Add(folder);
            }

            // Tek kök klasör varsa hemen açılır; birden çok kök kapalı tutulur.
            if (Folders.Count == 1)
            {
                Folders[0].IsExpanded = true;
            }

            ExcludedPaths.Clear();
            foreach (var x in ov.ExcludedPaths)
            {
                ExcludedPaths.Add(x);
            }

            Types.Clear();
            foreach (var ext in ov.Extensions)
            {
                // One item per indexed extension; the count comes from RecordsByType and is 0 when
                // the extension has no entry.
                Types.Add(new IndexOptionItem(ext, FileProcessor.ExtensionDisplayName(ext), Count(ov.RecordsByType, ext), Changed));
            }

            // Önerilen grup, dosya türü grupları ve geri kalanlar.
            TypeGroups.Clear();
            foreach (var group in BuildTypeGroups(Types))
            {
                TypeGroups.Add(group);
            }

            // OCR items exist only when OCR is enabled in the index, and show the bare extension
            // as their label.
            OcrTypes.Clear();
            if (ov.OcrSettings.IsEnabled)
            {
                foreach (var t in ov.Extensions
                             .Where(e => IsOcrType(ov.OcrSettings, e)))
                {
                    OcrTypes.Add(new IndexOptionItem(t, t, Count(ov.RecordsByType, t), Changed));
                }
            }

            AsrTypes.Clear();
            if (ov.AsrSettings.IsEnabled)
            {
                foreach (var t in ov.Extensions
                             .Where(e => IsAsrType(ov.AsrSettings, e)))
                {
                    AsrTypes.Add(new IndexOptionItem(t, t, Count(ov.RecordsByType, t), Changed));
                }
            }

            ArchiveTypes.Clear();
            // Archive counts come from ArchiveEntriesByType, not RecordsByType. For example,
            // ".zip" is listed when it is indexed and the archive list is empty or contains it.
            if (ov.OcrSettings.ArchiveContentEnabled)
            {
                foreach (var t in ov.Extensions
                             .Where(e => ArchiveExtensions.Contains(e) &&
                                         (ov.OcrSettings.ArchiveExtensions.Count == 0 ||
                                          ov.OcrSettings.ArchiveExtensions.Contains(e, StringComparer.OrdinalIgnoreCase))))
                {
                    ArchiveTypes.Add(new IndexOptionItem(t, t, Count(ov.ArchiveEntriesByType, t), Changed));
                }
            }

            // Fields are written directly, not through the setters, so the item lists keep their
            // constructed state. KeepArchive follows the setting itself even when no archive type
            // is listed.
            _keepOcr = OcrAvailable;
            _keepAsr = AsrAvailable;
            _keepArchive = ov.OcrSettings.ArchiveContentEnabled;
        }
        finally
        {
            _suppress = false;
        }

        // Called after _suppress is cleared, otherwise it would return at once.
        Changed();
    }

    /// <summary>Liste boşsa tüm türler uygun sayılır; aksi hâlde yalnız listedekiler.</summary>
    private static bool Allowed(List<string> list, string ext)
        => list.Count == 0 || list.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: ".png" with an OCR list of [".pdf"] is false; with an empty list it is true.
    /// </summary>
    private static bool IsOcrType(OcrSettings s, string ext)
        => OcrCandidates.Contains(ext) && Allowed(s.Extensions, ext);

    /// <summary>
    /// ASR candidates come from FileTypeHelper.AsrSupportedExtensions, matched without regard to
    /// case, then narrowed by the ASR extension list.
    /// </summary>
    private static bool IsAsrType(AsrSettings s, string ext)
        => FileTypeHelper.AsrSupportedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase) && Allowed(s.Extensions, ext);

    /// <summary>
    /// A missing key counts as 0.
    /// </summary>
    private static int Count(Dictionary<string, int> dict, string key) => dict.TryGetValue(key, out var value) ? value : 0;

    /// <summary>
    /// Türleri önerilen grup ve dosya türü gruplarına dağıtır; hiçbir gruba girmeyenler
    /// sıralanıp "Diğer" grubunda toplanır.
    /// </summary>
    private List<IndexTypeGroup> BuildTypeGroups(IEnumerable<IndexOptionItem> items)
    {
        // Collapses items whose keys differ only in case into the first one, so ".PDF" and ".pdf"
        // give one entry.
        var byKey = items
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<IndexTypeGroup>();

        // The recommended group is walked first. `used` keeps an extension that appears in several
        // groups only under the first group that claims it. Group keys are localization keys;
        // values are extension lists.
        foreach (var group in FileProcessor.RecommendedGroup.Concat(FileProcessor.FileTypeGroups))
        {
            var kinds = new List<IndexOptionItem>();
            foreach (var key in group.Value)
            {
                if (byKey.TryGetValue(key, out var item) && used.Add(key))
                {
                    kinds.Add(item);
                }
            }

            // Groups with no indexed extension are left out.
            if (kinds.Count > 0)
            {
                result.Add(new IndexTypeGroup(Loc.T(group.Key), kinds, Changed));
            }
        }

        // Whatever no group claimed is sorted case-insensitively into the "Other" group.
        var rest = byKey.Values.Where(i => !used.Contains(i.Key)).OrderBy(i => i.Key, StringComparer.OrdinalIgnoreCase).ToList();
        if (rest.Count > 0)
        {
            result.Add(new IndexTypeGroup(Loc.T("IndexSettings_OtherTypes"), rest, Changed));
        }

        return result;
    }

    /// <summary>
    /// Bir seçim değiştiğinde kaldırılan türlerin OCR / ASR / arşiv öğelerini kullanılamaz
    /// gösterir, ana onay kutularını listelerle eşitler ve değişiklik özetini ile doğrulama
    /// metnini yeniler.
    /// </summary>
    private void Changed()
    {
        if (_suppress || _overview is null)
        {
            return;
        }

        // An extension unchecked in the type list makes its OCR, ASR and archive items
        // unavailable. DescribeChanges and BuildPlan skip unavailable items, so the same extension
        // is not reported twice.
        var removedTypes = new HashSet<string>(Types.Where(t => !t.IsKept).Select(t => t.Key), StringComparer.OrdinalIgnoreCase);
        foreach (var item in OcrTypes.Concat(AsrTypes).Concat(ArchiveTypes))
        {
            item.IsAvailable = !removedTypes.Contains(item.Key);
        }

        // Master flags are derived from the lists under _suppress, so the setters neither rewrite
        // item states nor re-enter Changed. All unchecked gives false, any checked gives true, and
        // an empty list leaves the flag unchanged.
        _suppress = true;
        try
        {
            if (OcrTypes.Count > 0 &&
                OcrTypes.All(t => !t.IsKept))
            {
                KeepOcr = false;
            }
            else if (OcrTypes.Any(t => t.IsKept))
            {
                KeepOcr = true;
            }

            if (AsrTypes.Count > 0 &&
                AsrTypes.All(t => !t.IsKept))
            {
                KeepAsr = false;
            }
            else if (AsrTypes.Any(t => t.IsKept))
            {
                KeepAsr = true;
            }

            if (ArchiveTypes.Count > 0 &&
                ArchiveTypes.All(t => !t.IsKept))
            {
                KeepArchive = false;
            }
            else if (ArchiveTypes.Any(t => t.IsKept))
            {
                KeepArchive = true;
            }
        }
        finally
        {
            _suppress = false;
        }

        // Only the count is needed here; the text lines are rebuilt at save time.
        DescribeChanges(out _changeCount);
        ChangeSummary = _changeCount == 0 ? Loc.T("IndexSettings_NoChanges") : Loc.F("IndexSettings_ChangesFormat", _changeCount);
        // Folders holds only roots, so this checks that at least one root folder stays kept.
        ValidationText = !Folders.Any(f => f.IsKept) ? Loc.T("IndexSettings_AtLeastOneSource") :
                         !Types.Any(t => t.IsKept) ? Loc.T("IndexSettings_AtLeastOneType") : string.Empty;
        OnPropertyChanged(nameof(CanSave));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>İşareti kaldırılan klasörler (altları ayrıca taranmaz).</summary>
    private List<IndexFolderNode> RemovedFolders()
    {
        var removed = new List<IndexFolderNode>();

        // Visits only LoadedChildren, so subtrees never loaded add nothing. An unchecked node is
        // reported and its descendants are not visited; for example, unchecking child A under a
        // kept root reports A alone.
        void Walk(IndexFolderNode node)
        {
            if (!node.IsKept)
            {
                removed.Add(node);
                return;
            }

            foreach (var child in node.LoadedChildren)
            {
                Walk(child);
            }
        }

        foreach (var folder in Folders)
        {
            Walk(folder);
        }

        return removed;
    }

    /// <summary>
    /// One localized line per change, in the order folders, types, OCR, ASR, archive. The same
    /// lines give _changeCount and the confirmation text. A master flag turned off yields a single
    /// "all" line instead of per-type lines.
    /// </summary>
    private List<string> DescribeChanges(out int count)
    {
        var changes = new List<string>();
        var ov = _overview!;
        var culture = Loc.Instance.Culture;

        foreach (var removed in RemovedFolders())
        {
            changes.Add(Loc.F("IndexSettings_ConfirmFolderFormat", removed.FullPath, removed.Count.ToString("N0", culture)));
        }

        foreach (var removed in Types.Where(t => !t.IsKept))
        {
            changes.Add(Loc.F("IndexSettings_ConfirmTypeFormat", removed.Display, removed.Count.ToString("N0", culture)));
        }

        if (OcrAvailable)
        {
            if (!KeepOcr)
            {
                changes.Add(Loc.T("IndexSettings_ConfirmOcrAll"));
            }
            else
            {
                foreach (var removed in OcrTypes.Where(t => !t.IsKept && t.IsAvailable))
                {
                    changes.Add(Loc.F("IndexSettings_ConfirmOcrFormat", removed.Display));
                }
            }
        }

        if (AsrAvailable)
        {
            if (!KeepAsr)
            {
                changes.Add(Loc.T("IndexSettings_ConfirmAsrAll"));
            }
            else
            {
                foreach (var removed in AsrTypes.Where(t => !t.IsKept && t.IsAvailable))
                {
                    changes.Add(Loc.F("IndexSettings_ConfirmAsrFormat", removed.Display));
                }
            }
        }

        // Same test as ArchiveAvailable, but reading the setting from the overview directly.
        if (ov.OcrSettings.ArchiveContentEnabled && ArchiveTypes.Count > 0)
        {
            if (!KeepArchive)
            {
                changes.Add(Loc.F("IndexSettings_ConfirmArchiveAll", ov.ArchiveEntryCount.ToString("N0", culture)));
            }
            else
            {
                foreach (var removed in ArchiveTypes.Where(t => !t.IsKept && t.IsAvailable))
                {
                    changes.Add(Loc.F("IndexSettings_ConfirmArchiveFormat", removed.Display, removed.Count.ToString("N0", culture)));
                }
            }
        }

        count = changes.Count;
        return changes;
    }

    /// <summary>
    /// Kept roots are matched to overview paths after the same separator trim Apply used, so an
    /// overview path "C:\Docs\" matches the node "C:\Docs"; the kept types become the plan's
    /// extension list.
    /// </summary>
    private IndexReductionPlan BuildPlan()
    {
        var ov = _overview!;
        var plan = new IndexReductionPlan
        {
            SourcePaths = ov.SourcePaths.Where(p => Folders.Any(f => f.IsKept && f.FullPath.Equals(Path.TrimEndingDirectorySeparator(p), StringComparison.OrdinalIgnoreCase))).ToList(),
            Extensions = Types.Where(t => t.IsKept).Select(t => t.Key).ToList()
        };

        // Existing exclusions survive only if they lie strictly under a source that is still kept.
        // The trailing separator is trimmed and one separator added, so for a root "C:\Docs" only
        // paths starting "C:\Docs\" match and a sibling "C:\Docs2" does not; a drive root "D:\"
        // keeps its separator through TrimEndingDirectorySeparator, so it is trimmed off as well.
        var excluded = ov.ExcludedPaths.Where(e => plan.SourcePaths.Any(r => e.StartsWith(Path.TrimEndingDirectorySeparator(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();
        // Unchecked roots already leave SourcePaths, so only unchecked subfolders become new
        // exclusions, added once each with case ignored.
        foreach (var removedNode in RemovedFolders())
        {
            if (removedNode.IsRoot)
            {
                continue;
            }

            if (!excluded.Contains(removedNode.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                excluded.Add(removedNode.FullPath);
            }
        }

        plan.ExcludedPaths = excluded;

        // The plan starts from the index's current OCR settings through Clone, and only the fields
        // below change.
        var ocr = ov.OcrSettings.Clone();
        if (OcrAvailable)
        {
            if (!KeepOcr)
            {
                ocr.IsEnabled = false;
            }
            else if (OcrTypes.Any(t => !t.IsKept && t.IsAvailable))
            {
                // Narrowing happens only when some available item is unchecked, and keeps checked
                // items plus unavailable ones. Example: OCR list [.pdf, .png, .jpg], .png
                // unchecked and .jpg's file type removed gives [.pdf, .jpg].
                ocr.Extensions = OcrTypes.Where(t => t.IsKept || !t.IsAvailable).Select(t => t.Key).ToList();
            }
        }

        // The archive switch and list live on the OCR settings object, so archive changes are
        // written into the same clone.
        if (ov.OcrSettings.ArchiveContentEnabled && ArchiveTypes.Count > 0)
        {
            if (!KeepArchive)
            {
                ocr.ArchiveContentEnabled = false;
            }
            else if (ArchiveTypes.Any(t => !t.IsKept && t.IsAvailable))
            {
                ocr.ArchiveExtensions = ArchiveTypes.Where(t => t.IsKept || !t.IsAvailable).Select(t => t.Key).ToList();
            }
        }

        plan.OcrSettings = ocr;

        var asr = ov.AsrSettings.Clone();
        if (AsrAvailable)
        {
            if (!KeepAsr)
            {
                asr.IsEnabled = false;
            }
            else if (AsrTypes.Any(t => !t.IsKept && t.IsAvailable))
            {
                asr.Extensions = AsrTypes.Where(t => t.IsKept || !t.IsAvailable).Select(t => t.Key).ToList();
            }
        }

        plan.AsrSettings = asr;

        return plan;
    }

    private async Task SaveAsync()
    {
        // Checked again because the command can run after state changed since the last re-query.
        if (!CanSave || _overview is null)
        {
            return;
        }

        var messageParts = DescribeChanges(out _);
        var plan = BuildPlan();
        var message = new System.Text.StringBuilder();
        message.AppendLine(Loc.F("IndexSettings_ConfirmIntroFormat", _index.Name));
        message.AppendLine();
        foreach (var m in messageParts)
        {
            message.AppendLine(m);
        }

        message.AppendLine();
        // This note appears only when the plan adds exclusions to an index that had none before.
        if (plan.ExcludedPaths.Count > 0 && _overview.ExcludedPaths.Count == 0)
        {
            message.AppendLine(Loc.T("IndexSettings_ConfirmExclusionNote"));
            message.AppendLine();
        }

        message.Append(Loc.T("IndexSettings_ConfirmOutro"));

        // No is the default button; any answer other than Yes leaves the index untouched.
        if (ThemedMessageBox.Show(Owner, message.ToString(),
                Loc.T("IndexSettings_ConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(plan);
    }

    /// <summary>
    /// Yarıda kalmış küçültmeyi sürdürür; yeni bir plan verilmez.
    /// </summary>
    private async Task ResumeAsync()
    {
        if (!HasPendingReduction)
        {
            return;
        }

        // Passes null instead of a plan; RunAsync treats it like any other run.
        await RunAsync(null);
    }

    private async Task RunAsync(IndexReductionPlan? plan)
    {
        // The job check is repeated at run time; when blocked, the reason is shown and IsBusy is
        // never set.
        var blocker = JobBlocker();
        if (blocker is not null)
        {
            ThemedMessageBox.Show(Owner, blocker, Loc.T("IndexSettings_ConfirmTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsBusy = true;
        // The progress dialog's cancel callback cancels this source; Cancel is wrapped so any
        // exception it throws is swallowed.
        using var cts = new CancellationTokenSource();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        StatusMessage = Loc.T("IndexSettings_Loading");
        ProgressValue = 0;
        ProgressMax = 100;
        ProgressCounterText = string.Empty;
        ProgressPercentage = string.Empty;
        RemainingTime = "—";
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // these bound properties are set there.
        var progress = new Progress<ProgressReportModel>(p =>
        {
            // Çubuk değeri Current/Total oranından hesaplanır.
            StatusMessage = p.Message;
            // Example: Current 30, Total 120 gives 0.25, ProgressValue 25, "%25" and "30/120".
            // Total 0 gives 0, and results outside the range are clamped.
            var fraction = p.Total > 0 ? Math.Clamp(p.Current / (double)p.Total, 0.0, 1.0) : 0d;
            ProgressValue = fraction * 100d;
            ProgressCounterText = $"{p.Current}/{p.Total}";
            ProgressPercentage = $"%{(int)(fraction * 100)}";
            // The estimate waits for more than 2% and 2 seconds. It scales elapsed time by (1 - f)
            // / f; for example, 10 seconds at 0.25 gives 30 seconds left.
            if (fraction > 0.02 && watch.Elapsed.TotalSeconds > 2)
            {
                RemainingTime = TimeFormat.Short(TimeSpan.FromSeconds(watch.Elapsed.TotalSeconds * (1 - fraction) / fraction));
            }
        });
        var dialog = new ProgressDialog(Owner, Loc.T("IndexSettings_ProgressTitle"), this, () => { try { cts.Cancel(); } catch { /* ignore */ } });
        dialog.Show();
        IndexReductionResult? result = null;
        string? error = null;
        var canceled = false;

        try
        {
            // Cancellation is expected to surface as OperationCanceledException, which sets
            // `canceled` instead of `error`.
            result = await _indexService.ApplyIndexReductionAsync(_index.IndexPath, plan, progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            canceled = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "İndeks ayarları uygulanamadı: {Path}", _index.IndexPath);
            error = ex.Message;
        }
        finally
        {
            // Closing in finally keeps the dialog from staying open after any outcome.
            dialog.Close();
        }

        // Runs after success, cancel and failure alike, so the stored definition follows whatever
        // the index metadata now holds.
        SyncDefinitionFromIndex();
        if (canceled)
        {
            ThemedMessageBox.Show(Owner, Loc.T("IndexSettings_CanceledResume"), Loc.T("IndexSettings_ConfirmTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (error is not null)
        {
            ThemedMessageBox.Show(Owner, Loc.F("IndexSettings_FailedFormat", error), Loc.T("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (result is not null)
        {
            ThemedMessageBox.Show(Owner, Loc.F("IndexSettings_DoneFormat", FormatNumber(result.DeletedRecords), FormatNumber(result.StrippedRecords)),
                Loc.T("IndexSettings_ConfirmTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        IsBusy = false;
        // Reloading refreshes the lists, counts and HasPendingReduction; after a canceled run that
        // flag enables Resume.
        await LoadAsync();
    }

    /// <summary>
    /// Kayıtlı indeks tanımını indeksteki gerçek kaynak, hariç dizin, tür, OCR ve ASR
    /// ayarlarına eşitler. ASR'nin GPU ve model yolu tanımdaki değerlerinden korunur.
    /// </summary>
    private void SyncDefinitionFromIndex()
    {
        try
        {
            var metadata = _indexService.GetIndexMetadata(_index.IndexPath);
            if (metadata is null || metadata.SourcePaths.Count == 0)
            {
                // Meta veri okunamadıysa eski kayıtlı tanım korunur; boş tanım yazılmaz.
                return;
            }

            _index.ExcludedPaths = metadata.ExcludedPaths.ToList();
            _index.Extensions = metadata.Extensions.ToList();
            _index.OcrSettings = metadata.OcrSettings.Clone();
            // When the metadata has no ASR settings, the definition's ASR settings stay untouched;
            // GPU and model path are carried over only when both sides exist.
            if (metadata.AsrSettings is not null)
            {
                var asr = metadata.AsrSettings.Clone();
                if (_index.AsrSettings is not null)
                {
                    asr.UseGpu = _index.AsrSettings.UseGpu;
                    asr.ModelPath = _index.AsrSettings.ModelPath;
                }

                _index.AsrSettings = asr;
            }

            _index.SourcePaths = metadata.SourcePaths.ToList();
            // Saves the definitions. Any failure in this method is logged and swallowed, so it
            // does not change the result message the user sees.
            _settingsService.SaveIndexes();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "İndeks tanımı eşitlenemedi: {Path}", _index.IndexPath);
        }
    }

    /// <summary>
    /// These properties are computed from _overview or from Keep fields that Apply writes directly,
    /// so they need explicit notifications after each load.
    /// </summary>
    private void RaiseAll()
    {
        foreach (var n in new[]
                 {
                     nameof(FileCountText), nameof(ArchiveEntryText), nameof(SourceSizeText), nameof(IndexSizeText),
                     nameof(PartCountText), nameof(CreatedText), nameof(LastUpdateText), nameof(SourceCountText),
                     nameof(TypeCountText), nameof(OcrAvailable), nameof(AsrAvailable), nameof(ArchiveAvailable), nameof(HasExcluded),
                     nameof(KeepOcr), nameof(KeepAsr), nameof(KeepArchive), nameof(BlockerText), nameof(IsReadOnly),
                     nameof(IsEditable), nameof(HasPendingReduction), nameof(CanSave), nameof(IsLoaded)
                 })
        {
            OnPropertyChanged(n);
        }

        CommandManager.InvalidateRequerySuggested();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
