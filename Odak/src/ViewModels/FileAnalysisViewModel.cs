/*
 * Lets the user pick a folder, runs a file analysis that first scans and then hashes files, and
 * shows the results in a WPF view as category cards and a grouped list of duplicate files.
 * AnalyzeAsync clears old state, sets IsBusy and passes a progress callback (OnProgress) and a
 * cancellation token to the service. It then builds the duplicate rows on a background thread and
 * hands them to ApplyResult, which swaps in a new grouped collection view and sets Result.
 * Filtering works by computing a set of visible group numbers that the view's filter predicate
 * reads on every Refresh, while SortDuplicates reorders the same backing list in place. Commands
 * enable themselves from IsBusy, Result and SelectedDuplicate, so the setters of those properties
 * force a command requery. Exports and file actions report their failures through message boxes
 * instead of throwing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Odak.Common;
using Odak.FileAnalysis;
using Odak.Localization;
using Odak.Models;
using Odak.Preview;
using Odak.UI;
using Serilog;

namespace Odak.ViewModels;

public sealed class FileAnalysisViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One service instance is reused for every analysis run.
    /// </summary>
    private readonly FileAnalysisService _service = new();
    /// <summary>
    /// Token source for the current run. It is replaced at the start of each AnalyzeAsync, and both
    /// CancelCommand and Cancel signal it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Holds one card per DisplayOrder category. The cards are placeholder shells until a result is
    /// applied.
    /// </summary>
    public ObservableCollection<CategoryStat> Categories { get; } = [];

    /// <summary>
    /// Starts as an empty grouped view with no filter, so bindings always have a view to read.
    /// </summary>
    private ICollectionView _duplicatesView = CreateView([], null);
    /// <summary>
    /// The list behind the current DuplicatesView. SortDuplicates reorders this exact instance so
    /// the view sees the new order after Refresh.
    /// </summary>
    private List<AnalyzedFile> _duplicateRows = [];

    private string _folderPath = string.Empty;
    private bool _includeSubfolders = true;
    private bool _includeHidden;
    private bool _isBusy;
    private string _progressText = string.Empty;
    private string _progressDetail = string.Empty;
    private double _progressValue;
    private string _progressPercentText = string.Empty;
    private string _etaText = string.Empty;
    /// <summary>
    /// Smooths the remaining-time estimate during hashing and is reset at the start of each run.
    /// </summary>
    private readonly EtaSmoother _eta = new(0.25);
    /// <summary>
    /// Measures run time for the elapsed text. It is restarted per run and stopped in
    /// AnalyzeAsync's finally block.
    /// </summary>
    private readonly Stopwatch _elapsed = new();
    private bool _progressIndeterminate = true;
    private FileAnalysisResult? _result;
    private AnalyzedFile? _selectedDuplicate;
    private string _duplicateFilterText = string.Empty;
    private string _visibleDuplicateText = string.Empty;
    /// <summary>
    /// Set in the constructor to the first option, which is "all".
    /// </summary>
    private CategoryFilterOption _selectedCategoryFilter;
    /// <summary>
    /// null değilse yalnızca bu grup numaraları gösterilir.
    /// </summary>
    private HashSet<int>? _visibleGroups;

    /// <summary>
    /// Raised after results are cleared or applied, so listeners can react to a new or empty
    /// Result.
    /// </summary>
    public event System.EventHandler? ResultChanged;

    /// <summary>
    /// Records rows as the current backing list and attaches a predicate that reads _visibleGroups
    /// at evaluation time. Changing that set and calling Refresh therefore changes the visible rows
    /// without rebuilding the view, and a null set shows every row.
    /// </summary>
    private ICollectionView CreateView(List<AnalyzedFile> rows)
    {
        _duplicateRows = rows;
        return CreateView(rows, o => o is AnalyzedFile f && (_visibleGroups == null || _visibleGroups.Contains(f.GroupNumber)));
    }

    /// <summary>
    /// Sorts by the chosen column but keeps each duplicate group's rows together. It sorts inside
    /// each group, then orders the groups by their first row, then writes the result back into the
    /// same list the view wraps.
    /// </summary>
    public void SortDuplicates(string member, bool descending)
    {
        List<AnalyzedFile> flat = _duplicateRows;
        if (flat.Count == 0)
            return;

        // Text columns compare by the current UI culture, ignoring case.
        StringComparer text = StringComparer.Create(Loc.Instance.Culture, ignoreCase: true);
        // Any member name not listed here, including "FileName", sorts by file name.
        Comparison<AnalyzedFile> cmp = member switch
        {
            "Size" => (a, b) => a.Size.CompareTo(b.Size),
            "TypeName" => (a, b) => text.Compare(a.TypeName, b.TypeName),
            "Created" => (a, b) => a.Created.CompareTo(b.Created),
            "Modified" => (a, b) => a.Modified.CompareTo(b.Modified),
            "Directory" => (a, b) => text.Compare(a.Directory, b.Directory),
            _ => (a, b) => text.Compare(a.FileName, b.FileName),
        };
        // Descending order is made by swapping the comparison's arguments, which reverses every
        // key, including the text comparers.
        if (descending)
        {
            Comparison<AnalyzedFile> inner = cmp;
            cmp = (a, b) => inner(b, a);
        }

        // 1) Her grubun içi kullanıcının sütununa göre.
        List<List<AnalyzedFile>> groups = flat.GroupBy(f => f.GroupNumber)
            .Select(g =>
            {
                List<AnalyzedFile> files = g.ToList();
                files.Sort((a, b) =>
                {
                    int c = cmp(a, b);
                    // Ties fall back to the ordinal full path, so repeated sorts give a stable,
                    // repeatable order.
                    return c != 0 ? c : string.CompareOrdinal(a.FullPath, b.FullPath);
                });
                return files;
            })
            .ToList();

        // 2) Grupların kendisi, ilk kopyalarına göre; eşitlikte grup numarasına göre.
        groups.Sort((x, y) =>
        {
            // Example, ascending by name: group 2 sorted to [a.txt, b.txt] and group 1 holding
            // [c.txt] compare a.txt with c.txt, so group 2 comes first. Equal first rows order by
            // group number.
            int c = cmp(x[0], y[0]);
            return c != 0 ? c : x[0].GroupNumber.CompareTo(y[0].GroupNumber);
        });

        // The list is cleared and refilled rather than replaced, because the view still wraps this
        // instance.
        flat.Clear();
        foreach (List<AnalyzedFile> g in groups)
            flat.AddRange(g);

        // Refresh re-sorts the grouping and re-applies the filter over the new order.
        DuplicatesView.Refresh();
    }

    /// <summary>
    /// Groups rows by their Group header object, so each duplicate group gets one header in the
    /// list. The filter is optional.
    /// </summary>
    private static ICollectionView CreateView(List<AnalyzedFile> rows, Predicate<object>? filter)
    {
        ListCollectionView view = new(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AnalyzedFile.Group)));
        if (filter != null)
            view.Filter = filter;
        return view;
    }

    /// <summary>
    /// The setter raises a change notification so bindings switch to the new view instance.
    /// </summary>
    public ICollectionView DuplicatesView { get => _duplicatesView; private set { _duplicatesView = value; OnPropertyChanged(); } }

    /// <summary>
    /// The first entry has a null category and means no category filter; the rest follow
    /// DisplayOrder.
    /// </summary>
    public IReadOnlyList<CategoryFilterOption> CategoryFilterOptions { get; }

    /// <summary>
    /// Fixes the order of the category cards and of the category filter options.
    /// </summary>
    public static readonly FileAnalysisCategory[] DisplayOrder =
    [
        FileAnalysisCategory.Video, FileAnalysisCategory.Photo, FileAnalysisCategory.Document, FileAnalysisCategory.Audio, FileAnalysisCategory.Other
    ];

    /// <summary>
    /// Opening a file with one of these extensions needs an explicit Yes in OpenFile. Matching
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js",
        ".jse", ".wsf", ".wsh", ".msi", ".msp", ".hta", ".cpl", ".lnk", ".reg", ".jar"
    };

    // --- Komutlar ---
    public ICommand SelectFolderCommand { get; }
    public ICommand AnalyzeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand CopyPathCommand { get; }

    public FileAnalysisViewModel()
    {
        // The leading option with a null Category stands for "all categories".
        List<CategoryFilterOption> filterOptions = [new CategoryFilterOption { Category = null, Title = Loc.T("FileAnalysis_FilterAll") }];
        foreach (FileAnalysisCategory category in DisplayOrder)
            filterOptions.Add(new CategoryFilterOption { Category = category, Title = FileAnalysisExportService.CategoryTitle(category) });
        CategoryFilterOptions = filterOptions;
        _selectedCategoryFilter = filterOptions[0];

        SelectFolderCommand = new RelayCommand(_ => SelectFolder(), _ => !IsBusy);
        // Analysis can start only when the folder exists on disk at the moment CanExecute is
        // evaluated.
        AnalyzeCommand = new AsyncRelayCommand(_ => AnalyzeAsync(), _ => !IsBusy && Directory.Exists(FolderPath));
        // Cancel is enabled only while a run is in progress.
        CancelCommand = new RelayCommand(_ => _cts?.Cancel(), _ => IsBusy);
        ExportPdfCommand = new RelayCommand(_ => Export(ExportFormat.Pdf), _ => !IsBusy && Result != null);
        ExportExcelCommand = new RelayCommand(_ => Export(ExportFormat.Excel), _ => !IsBusy && Result != null);
        ExportCsvCommand = new RelayCommand(_ => Export(ExportFormat.Csv), _ => !IsBusy && Result != null);
        // The file commands take the row passed as the command parameter and fall back to the
        // selected row when there is none.
        OpenFileCommand = new RelayCommand(p => OpenFile(p as AnalyzedFile ?? SelectedDuplicate),
                                           p => (p as AnalyzedFile ?? SelectedDuplicate) != null);
        OpenLocationCommand = new RelayCommand(p => OpenLocation(p as AnalyzedFile ?? SelectedDuplicate),
                                               p => (p as AnalyzedFile ?? SelectedDuplicate) != null);
        CopyPathCommand = new RelayCommand(p => CopyPath(p as AnalyzedFile ?? SelectedDuplicate),
                                           p => (p as AnalyzedFile ?? SelectedDuplicate) != null);

        // Placeholder cards are added so the view shows every category before any analysis.
        foreach (FileAnalysisCategory category in DisplayOrder)
            Categories.Add(CreateCategoryShell(category));
    }

    // --- Klasör ---
    public string FolderPath
    {
        get => _folderPath;
        set
        {
            // Null becomes empty. Every property derived from the folder path is raised here
            // because none of them has its own change notification.
            _folderPath = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasFolder));
            OnPropertyChanged(nameof(CanStartFromEmpty));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptySubtitle));
            OnPropertyChanged(nameof(EmptyZoneCommand));
        }
    }
    public bool HasFolder => !string.IsNullOrWhiteSpace(FolderPath);

    /// <summary>
    /// Checks the disk each time it is read, so it reflects folders that are created or deleted
    /// later.
    /// </summary>
    public bool CanStartFromEmpty => Directory.Exists(FolderPath);

    public string EmptyTitle => CanStartFromEmpty ? Loc.T("FileAnalysis_ReadyTitle") : Loc.T("FileAnalysis_EmptyTitle");

    public string EmptySubtitle => CanStartFromEmpty ? FolderPath : Loc.T("FileAnalysis_EmptySubtitle");

    /// <summary>
    /// The empty-state area starts an analysis when a valid folder is set and opens the folder
    /// picker otherwise.
    /// </summary>
    public ICommand EmptyZoneCommand => CanStartFromEmpty ? AnalyzeCommand : SelectFolderCommand;
    public bool IncludeSubfolders
    {
        get => _includeSubfolders;
        set { _includeSubfolders = value; OnPropertyChanged(); }
    }
    public bool IncludeHidden
    {
        get => _includeHidden;
        set { _includeHidden = value; OnPropertyChanged(); }
    }

    // --- Durum ---
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Many CanExecute checks read IsBusy, so commands are requeried whenever it changes.
            _isBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowResults));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public string ProgressText { get => _progressText; private set { _progressText = value; OnPropertyChanged(); } }
    public string ProgressDetail { get => _progressDetail; private set { _progressDetail = value; OnPropertyChanged(); } }
    public double ProgressValue { get => _progressValue; private set { _progressValue = value; OnPropertyChanged(); } }
    public string ProgressPercentText { get => _progressPercentText; private set { _progressPercentText = value; OnPropertyChanged(); } }
    public string EtaText { get => _etaText; private set { _etaText = value; OnPropertyChanged(); } }
    public bool ProgressIndeterminate { get => _progressIndeterminate; private set { _progressIndeterminate = value; OnPropertyChanged(); } }

    // --- Sonuçlar ---
    public FileAnalysisResult? Result
    {
        get => _result;
        private set
        {
            // Every summary property below is computed from Result, so each one is raised here.
            _result = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(ShowResults));
            OnPropertyChanged(nameof(TotalFilesText));
            OnPropertyChanged(nameof(TotalSizeText));
            OnPropertyChanged(nameof(DuplicateGroupCountText));
            OnPropertyChanged(nameof(DuplicateSummaryText));
            OnPropertyChanged(nameof(ReclaimableText));
            OnPropertyChanged(nameof(ReclaimablePercentText));
            OnPropertyChanged(nameof(ReclaimablePercent));
            OnPropertyChanged(nameof(FolderCountText));
            OnPropertyChanged(nameof(HasDuplicates));
            OnPropertyChanged(nameof(ResultInfoText));
            OnPropertyChanged(nameof(LimitReached));
            OnPropertyChanged(nameof(TrialLimitText));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool HasResult => Result != null;
    /// <summary>
    /// Results stay visible during a run so the progress area can show.
    /// </summary>
    public bool ShowResults => HasResult || IsBusy;

    public bool LimitReached => Result?.LimitReached == true;

    /// <summary>
    /// Non-empty only when the run stopped at the file limit. It names that limit.
    /// </summary>
    public string TrialLimitText => Result?.LimitReached == true
        ? Loc.F("FileAnalysis_TrialBannerFormat", FormatNumber(Result.FileLimit))
        : string.Empty;

    public bool IsTrialMode => App.CurrentLimits.IsTrialMode;

    public string TrialHintText => Loc.F("FileAnalysis_TrialHintFormat", FormatNumber(App.CurrentLimits.FileAnalysisMaxFiles));

    /// <summary>
    /// Evaluates to false when Result is null, because the lifted comparison with null is false.
    /// </summary>
    public bool HasDuplicates => Result?.DuplicateGroups.Count > 0;

    /// <summary>
    /// Whole number with group separators, for example 12345 becomes "12,345" under en-US.
    /// </summary>
    private static string FormatNumber(long v) => v.ToString("N0", Loc.Instance.Culture);

    public string TotalFilesText => Result != null ? FormatNumber(Result.TotalFiles) : "—";
    public string TotalSizeText => Result != null ? FileAnalysisExportService.FormatSize(Result.TotalBytes) : string.Empty;
    public string FolderCountText => Result != null ? Loc.F("FileAnalysis_FolderCountFormat", FormatNumber(Result.FolderCount)) : string.Empty;
    public string DuplicateGroupCountText => Result != null ? FormatNumber(Result.DuplicateGroups.Count) : "—";
    public string DuplicateSummaryText => Result != null ? Loc.F("FileAnalysis_DuplicateSummaryFormat", FormatNumber(Result.DuplicateFileCount), FormatNumber(Result.RedundantCopyCount)) : string.Empty;
    public string ReclaimableText => Result != null ? FileAnalysisExportService.FormatSize(Result.ReclaimableBytes) : "—";
    /// <summary>
    /// Guards against dividing by zero when the total size is zero. Example: 250 reclaimable bytes
    /// of 1000 gives 25.
    /// </summary>
    public double ReclaimablePercent => Result != null && Result.TotalBytes > 0
        ? Result.ReclaimableBytes * 100d / Result.TotalBytes : 0;
    /// <summary>
    /// The "0.#" format keeps at most one decimal: 12.34 shows as "12.3" and 25 shows as "25".
    /// </summary>
    public string ReclaimablePercentText => Result != null
        ? Loc.F("FileAnalysis_ReclaimablePercentFormat", ReclaimablePercent.ToString("0.#", Loc.Instance.Culture))
        : string.Empty;
    public string ResultInfoText
    {
        get
        {
            if (Result == null) return string.Empty;
            // The analysis time uses a fixed day-first pattern. The duration is given in seconds
            // with at most one decimal.
            string info = Loc.F("FileAnalysis_ResultInfoFormat",
                Result.AnalyzedAt.ToString("dd.MM.yyyy HH:mm"),
                Result.Duration.TotalSeconds.ToString("0.#", Loc.Instance.Culture));
            // The inaccessible-file count is appended only when it is greater than zero.
            if (Result.InaccessibleCount > 0)
                info += " · " + Loc.F("FileAnalysis_InaccessibleFormat", FormatNumber(Result.InaccessibleCount));
            return info;
        }
    }

    // --- Yinelenen listesi ---
    public AnalyzedFile? SelectedDuplicate
    {
        get => _selectedDuplicate;
        // The file commands fall back to this selection, so changing it requeries them.
        set { _selectedDuplicate = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
    }

    public string DuplicateFilterText
    {
        get => _duplicateFilterText;
        // Null becomes empty, and each change re-filters the duplicate list.
        set { _duplicateFilterText = value ?? string.Empty; OnPropertyChanged(); ApplyDuplicateFilter(); }
    }

    public CategoryFilterOption SelectedCategoryFilter
    {
        get => _selectedCategoryFilter;
        // A null selection falls back to the "all" option.
        set { _selectedCategoryFilter = value ?? CategoryFilterOptions[0]; OnPropertyChanged(); ApplyDuplicateFilter(); }
    }

    public string VisibleDuplicateText { get => _visibleDuplicateText; private set { _visibleDuplicateText = value; OnPropertyChanged(); } }

    private void SelectFolder()
    {
        // The dialog opens at the current folder only if that folder still exists.
        OpenFolderDialog dialog = new()
        {
            Title = Loc.T("FileAnalysis_SelectFolderTitle"),
            InitialDirectory = Directory.Exists(FolderPath) ? FolderPath : string.Empty
        };
        // When the dialog is cancelled, the folder and results stay as they are.
        if (dialog.ShowDialog() != true)
            return;

        SetFolder(dialog.FolderName);
    }

    public void SetFolder(string folder)
    {
        // Ignored during a run, so the folder cannot change under an active analysis.
        if (IsBusy)
            return;

        // Clears results when the folder differs, ignoring case, or when any result is shown.
        // Picking the same folder again therefore also drops an existing result.
        if (!string.Equals(FolderPath, folder, StringComparison.OrdinalIgnoreCase) || Result != null)
            ClearResults();
        FolderPath = folder;
        // Clears any leftover status text, such as the "cancelled" message.
        ProgressText = string.Empty;
    }

    public async Task AnalyzeAsync()
    {
        // Guards against re-entry, because the public method can also be called outside the
        // command.
        if (IsBusy)
            return;

        // Takes a snapshot of the folder so later edits to FolderPath do not affect this run or
        // its log entry.
        string root = FolderPath;
        if (!Directory.Exists(root))
        {
            ThemedMessageBox.Show(Loc.T("FileAnalysis_FolderNotFound"), Loc.T("Common_Error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The previous token source is disposed and replaced, giving each run its own token.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;

        // Old results are cleared before IsBusy is set, so the view never shows stale data next to
        // new progress.
        ClearResults();
        IsBusy = true;
        ProgressIndeterminate = true;
        ProgressValue = 0;
        ProgressPercentText = string.Empty;
        EtaText = string.Empty;
        ProgressText = Loc.T("FileAnalysis_ProgressScanning");
        ProgressDetail = root;
        // The ETA smoother and the stopwatch are reset so figures from an earlier run do not skew
        // this one.
        _eta.Reset();
        _elapsed.Restart();

        // Progress<T> posts callbacks to the synchronization context captured here. When the run
        // starts from the UI, OnProgress therefore runs on the UI thread.
        Progress<FileAnalysisProgress> progress = new(OnProgress);
        try
        {
            // The file cap comes from the application limits. The service reports whether it was
            // hit through LimitReached.
            int maxFiles = App.CurrentLimits.FileAnalysisMaxFiles;
            FileAnalysisResult? result = await _service.AnalyzeAsync(root, IncludeSubfolders, IncludeHidden, progress, token, maxFiles);
            // A null result or a requested cancellation counts as cancelled. Nothing is applied,
            // and the earlier results are already cleared.
            if (result == null || token.IsCancellationRequested)
            {
                ProgressText = Loc.T("FileAnalysis_Cancelled");
                return;
            }

            // After hashing, the bar goes back to indeterminate while the rows are prepared.
            ProgressIndeterminate = true;
            ProgressText = Loc.T("FileAnalysis_ProgressPreparing");
            ProgressDetail = string.Empty;
            EtaText = string.Empty;

            // Row building runs on the thread pool because it does a shell icon and type-name
            // lookup for each file.
            List<AnalyzedFile> duplicateRows = await Task.Run(() => BuildDuplicateRows(result));

            // After the await, execution is back on the captured context, so the view-bound
            // collections are updated there.
            ApplyResult(result, duplicateRows);

            // The trial-limit notice is shown only after the partial results are displayed.
            if (result.LimitReached)
            {
                ThemedMessageBox.Show(
                    Loc.F("FileAnalysis_TrialLimitMessageFormat", FormatNumber(result.FileLimit)),
                    Loc.T("FileAnalysis_TrialTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (OperationCanceledException) { ProgressText = Loc.T("FileAnalysis_Cancelled"); }
        catch (Exception ex)
        {
            // The failure is logged with the folder, and the user sees the exception message.
            Log.Error(ex, "Dosya analizi başarısız: {Folder}", root);
            ThemedMessageBox.Show(Loc.F("FileAnalysis_Failed", ex.Message), Loc.T("Common_Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs for success, cancellation and failure alike, so IsBusy is always released.
            _elapsed.Stop();
            IsBusy = false;
            ProgressDetail = string.Empty;
        }
    }

    /// <summary>
    /// Returns the view model to its empty state: no filter set, no selection, an empty view,
    /// placeholder cards and a null Result.
    /// </summary>
    private void ClearResults()
    {
        _visibleGroups = null;
        SelectedDuplicate = null;
        // A new empty view also resets the backing list used by SortDuplicates.
        DuplicatesView = CreateView([]);
        Categories.Clear();
        foreach (FileAnalysisCategory category in DisplayOrder)
            Categories.Add(CreateCategoryShell(category));
        Result = null;
        VisibleDuplicateText = string.Empty;
        ResultChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnProgress(FileAnalysisProgress p)
    {
        // Sunulmuş olaylar UI iş parçacığında kuyrukta beklerken analiz zaten bitmiş olabilir.
        if (!IsBusy)
            return;

        // The elapsed time is formatted once here and used by whichever branch runs.
        string elapsed = TimeFormat.Short(_elapsed.Elapsed);

        // During scanning the total is unknown, so the bar is indeterminate and shows the file
        // count and size found so far.
        if (p.Phase == FileAnalysisPhase.Scan)
        {
            ProgressIndeterminate = true;
            ProgressText = Loc.F("FileAnalysis_ProgressScanFormat", FormatNumber(p.FilesFound), FileAnalysisExportService.FormatSize(p.BytesFound));
            ProgressPercentText = string.Empty;
            EtaText = Loc.F("FileAnalysis_ElapsedFormat", elapsed);
        }
        else
        {
            // Without a positive byte total no percentage can be computed, so only the elapsed
            // time is shown.
            if (p.TotalBytes <= 0)
            {
                ProgressIndeterminate = true;
                ProgressPercentText = string.Empty;
                EtaText = Loc.F("FileAnalysis_ElapsedFormat", elapsed);
            }
            else
            {
                // Example: 300 of 1200 bytes done gives 25. The clamp keeps odd reports within 0
                // to 100.
                double pct = Math.Clamp(p.DoneBytes * 100.0 / p.TotalBytes, 0, 100);
                ProgressIndeterminate = false;
                // The value only rises, so a lower late report never moves the bar backwards.
                if (pct >= ProgressValue)
                    ProgressValue = pct;
                // The text shows a percent sign followed by the rounded value, for example "%25".
                ProgressPercentText = "%" + ProgressValue.ToString("0", Loc.Instance.Culture);

                // The smoother tracks the "hash" key. A null estimate shows the "calculating" text
                // instead of a remaining time.
                TimeSpan? remaining = _eta.FromProgress("hash", p.DoneBytes, p.TotalBytes);
                EtaText = remaining is { } left
                    ? Loc.F("FileAnalysis_ElapsedRemainingFormat", elapsed, TimeFormat.Short(left))
                    : Loc.F("FileAnalysis_ElapsedCalculatingFormat", elapsed);
            }

            // The hash-phase text shows processed against total files and done against total bytes
            // in both branches above.
            ProgressText = Loc.F("FileAnalysis_ProgressHashFormat",
                FormatNumber(p.Processed), FormatNumber(p.Total),
                FileAnalysisExportService.FormatSize(p.DoneBytes), FileAnalysisExportService.FormatSize(p.TotalBytes));
        }

        // A null path keeps the previous detail line.
        if (p.CurrentPath != null)
            ProgressDetail = p.CurrentPath;
    }

    /// <summary>
    /// Flattens the duplicate groups, in result order, into one list. Each file gets its group
    /// number, a shared header, a first-in-group flag, an icon and a type name. This changes the
    /// file objects inside the result.
    /// </summary>
    private static List<AnalyzedFile> BuildDuplicateRows(FileAnalysisResult result)
    {
        List<AnalyzedFile> rows = [];
        CultureInfo culture = Loc.Instance.Culture;
        foreach (DuplicateGroup group in result.DuplicateGroups)
        {
            // All files of a group share one header object, which is what the view groups by.
            DuplicateGroupHeader header = new()
            {
                Number = group.Number,
                Title = Loc.F("FileAnalysis_GroupTitleFormat", group.Number.ToString("N0", culture)),
                Copies = Loc.F("FileAnalysis_GroupCopiesFormat", group.Count.ToString("N0", culture)),
                EachSize = Loc.F("FileAnalysis_GroupEachFormat", FileAnalysisExportService.FormatSize(group.FileSize)),
                Reclaimable = Loc.F("FileAnalysis_GroupReclaimFormat", FileAnalysisExportService.FormatSize(group.WastedBytes)),
            };

            // Only the first file in the group's own order gets the first-in-group flag.
            bool first = true;
            foreach (AnalyzedFile file in group.Files)
            {
                file.GroupNumber = group.Number;
                file.Group = header;
                file.IsFirstInGroup = first;
                first = false;
                // A failed icon lookup leaves the icon unset. A failed type-name lookup falls back
                // to the extension.
                try { file.Icon = ShellIconHelper.GetFileIcon(file.Extension); } catch { }
                try { file.TypeName = ShellIconHelper.GetFileTypeName(file.Extension); }
                catch { file.TypeName = file.Extension; }
                rows.Add(file);
            }
        }
        return rows;
    }

    /// <summary>
    /// Puts a finished result into the view: category cards, a new duplicate view and Result, in
    /// that order.
    /// </summary>
    private void ApplyResult(FileAnalysisResult result, List<AnalyzedFile> rows)
    {
        Categories.Clear();
        foreach (FileAnalysisCategory category in DisplayOrder)
        {
            // The result's own stat objects become the cards. Only the title, icon and accent are
            // copied from a fresh shell.
            CategoryStat stat = result.Categories[category];
            CategoryStat shell = CreateCategoryShell(category);
            stat.Title = shell.Title;
            stat.Icon = shell.Icon;
            stat.Accent = shell.Accent;
            Categories.Add(stat);
        }
        // Selection and the group set are reset first, so the new view starts with every group
        // visible.
        SelectedDuplicate = null;
        _visibleGroups = null;
        DuplicatesView = CreateView(rows);
        // Result must be set before ApplyDuplicateFilter, which does nothing while Result is null.
        Result = result;
        ProgressText = string.Empty;
        // Re-applies the current text and category filter to the new data.
        ApplyDuplicateFilter();
        ResultChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Turns the filter text and category into a set of visible group numbers, then refreshes the
    /// view and the visible-count text.
    /// </summary>
    private void ApplyDuplicateFilter()
    {
        FileAnalysisResult? result = Result;
        if (result == null)
        {
            VisibleDuplicateText = string.Empty;
            return;
        }

        string query = DuplicateFilterText.Trim();
        FileAnalysisCategory? category = SelectedCategoryFilter?.Category;
        // With no query and no category the set becomes null, which the predicate reads as "show
        // everything".
        if (query.Length == 0 && category == null)
        {
            _visibleGroups = null; // her şey
        }
        else
        {
            _visibleGroups = [];
            foreach (DuplicateGroup group in result.DuplicateGroups)
            {
                // A group's category is judged by its first file only.
                if (category != null && group.Files[0].Category != category)
                    continue;

                // A group is kept if any of its copies has the query in its file name or full
                // path. Matching ignores case under the current culture.
                if (query.Length > 0 && !group.Files.Any(f =>
                        f.FileName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                        f.FullPath.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                    continue;

                _visibleGroups.Add(group.Number);
            }
        }
        // Refresh makes the view run the predicate again with the new set.
        DuplicatesView.Refresh();
        // A null set means all groups are shown.
        int shown = _visibleGroups?.Count ?? result.DuplicateGroups.Count;
        VisibleDuplicateText = Loc.F("FileAnalysis_VisibleGroupsFormat", FormatNumber(shown), FormatNumber(result.DuplicateGroups.Count));
    }

    // --- Dışa aktarma ---
    private void Export(ExportFormat format)
    {
        // Export needs a result. A stale command invocation without one does nothing.
        FileAnalysisResult? result = Result;
        if (result == null)
            return;

        // Separators are trimmed so "C:\Data\" gives "Data". A drive root such as "C:\" trims to
        // "C:", which yields an empty name, so "disk" is used.
        string folderName = Path.GetFileName(result.RootFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(folderName)) folderName = "disk";
        // Characters that are invalid in file names are replaced with '_' so the suggested name is
        // usable.
        foreach (char c in Path.GetInvalidFileNameChars())
            folderName = folderName.Replace(c, '_');

        (string filter, string ext) = format switch
        {
            ExportFormat.Pdf => (Loc.T("FileAnalysis_PdfFilter"), "pdf"),
            ExportFormat.Excel => (Loc.T("FileAnalysis_ExcelFilter"), "xlsx"),
            _ => (Loc.T("FileAnalysis_CsvFilter"), "csv"),
        };

        // The suggested name is the localized prefix, the folder name and the local time as
        // yyyyMMdd_HHmm, plus the extension.
        SaveFileDialog dialog = new()
        {
            Title = Loc.T("FileAnalysis_ExportTitle"),
            Filter = filter,
            FileName = $"{Loc.T("FileAnalysis_ExportFilePrefix")}_{folderName}_{DateTime.Now:yyyyMMdd_HHmm}.{ext}"
        };
        // If the user cancels the save dialog, nothing is written.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // A wait cursor is shown while writing. It is reset on both the success path and the
            // failure path.
            Mouse.OverrideCursor = Cursors.Wait;
            switch (format)
            {
                case ExportFormat.Pdf: FileAnalysisPdfReport.Write(result, dialog.FileName); break;
                case ExportFormat.Excel: FileAnalysisExportService.ExportExcel(result, dialog.FileName); break;
                default: FileAnalysisExportService.ExportCsv(result, dialog.FileName); break;
            }
            Mouse.OverrideCursor = null;

            // Asks whether to open the written file, with Yes as the default.
            MessageBoxResult open = ThemedMessageBox.Show(
                Loc.F("FileAnalysis_ExportDoneOpen", dialog.FileName), Loc.T("FileAnalysis_ExportTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes);
            if (open == MessageBoxResult.Yes)
            {
                // If the shell cannot open the file, its folder is shown instead.
                try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
                catch { ExplorerHelper.ShowInFolder(dialog.FileName); }
            }
        }
        catch (Exception ex)
        {
            // The cursor is reset before the error dialog so the dialog does not show a wait
            // cursor.
            Mouse.OverrideCursor = null;
            Log.Error(ex, "Dosya analizi dışa aktarılamadı: {Path}", dialog.FileName);
            ThemedMessageBox.Show(Loc.F("Export_Failed", ex.Message), Loc.T("Common_Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A missing file gets an information message instead of an exception. Risky extensions need an
    /// explicit Yes, and the default answer is No.
    /// </summary>
    private static void OpenFile(AnalyzedFile? f)
    {
        if (f == null) return;
        if (!File.Exists(f.FullPath))
        {
            ThemedMessageBox.Show(Loc.T("FileAnalysis_FileMissing"), Loc.T("Common_FileNotFoundTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (RiskyExtensions.Contains(f.Extension) &&
            ThemedMessageBox.Show(Loc.F("File_ExecutableWarning", f.FileName), Loc.T("File_SecurityWarningTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Shell execute opens the file with its associated program.
            Process.Start(new ProcessStartInfo(f.FullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(Loc.F("FileAnalysis_OpenFailed", ex.Message), Loc.T("Common_Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the file in its folder. Any failure becomes an error message.
    /// </summary>
    private static void OpenLocation(AnalyzedFile? f)
    {
        if (f == null) return;
        try { ExplorerHelper.ShowInFolder(f.FullPath); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(Loc.F("FileAnalysis_OpenFailed", ex.Message), Loc.T("Common_Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void CopyPath(AnalyzedFile? f)
    {
        if (f == null) return;
        // Clipboard failures are ignored silently.
        try { Clipboard.SetText(f.FullPath); } catch { }
    }

    /// <summary>
    /// Lets callers outside the command cancel the current run. It does nothing when no run has
    /// started.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Builds a placeholder card for a category, with a path icon and a two-color gradient. Any
    /// category not listed gets the last look.
    /// </summary>
    private static CategoryStat CreateCategoryShell(FileAnalysisCategory c)
    {
        (string geo, string topColor, string bottomColor) = c switch
        {
            FileAnalysisCategory.Video => ("M17,10.5V7A1,1 0 0,0 16,6H4A1,1 0 0,0 3,7V17A1,1 0 0,0 4,18H16A1,1 0 0,0 17,17V13.5L21,17.5V6.5L17,10.5Z", "#A35CFF", "#5B21D6"),
            FileAnalysisCategory.Photo => ("M8.5,13.5L11,16.5L14.5,12L19,18H5M21,19V5C21,3.89 20.1,3 19,3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19Z", "#3DDC84", "#109A4E"),
            FileAnalysisCategory.Document => ("M13,9V3.5L18.5,9M6,2C4.89,2 4,2.89 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2H6Z", "#3D9BFF", "#0B4FD6"),
            FileAnalysisCategory.Audio => ("M12,3V13.55C11.41,13.21 10.73,13 10,13A3,3 0 0,0 7,16A3,3 0 0,0 10,19A3,3 0 0,0 13,16V7H17V3H12Z", "#FFB547", "#E07B00"),
            _ => ("M4,4H10V10H4V4M14,4H20V10H14V4M14,14H20V20H14V14M4,14H10V20H4V14Z", "#9AA4B2", "#5E6875"),
        };
        // The gradient runs diagonally from the top-left to the bottom-right corner.
        LinearGradientBrush accent = new(
            (Color)ColorConverter.ConvertFromString(topColor),
            (Color)ColorConverter.ConvertFromString(bottomColor),
            new Point(0, 0), new Point(1, 1));
        // Frozen brushes and geometries are immutable, so they can be shared with ApplyResult's
        // stats and across threads.
        accent.Freeze();
        Geometry icon = Geometry.Parse(geo);
        icon.Freeze();
        return new CategoryStat { Category = c, IsPlaceholder = true, Title = FileAnalysisExportService.CategoryTitle(c), Icon = icon, Accent = accent };
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// In the switches over this enum, Csv is the fallback case.
    /// </summary>
    private enum ExportFormat { Pdf, Excel, Csv }
}
