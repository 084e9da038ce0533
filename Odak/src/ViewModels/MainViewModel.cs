using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Odak.Common;
using Odak.Configuration;
using Odak.Indexing;
using Odak.Localization;
using Odak.Models;
using Odak.Preview;
using Odak.Search;
using Odak.UI;
using Odak.Updates;
using Serilog;

namespace Odak.ViewModels;

/// <summary>
/// Ana pencerenin veri modeli: seçili indekslerde arama (sorgu SearchQueryRewriter ile yeniden
/// yazılır), sonuçlar, seçili sonucun saklanan metninin vurgulu önizlemesi, yazarken öneriler,
/// arama geçmişi ve CSV dışa aktarma.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound on the hits requested from the index service for one search.
    /// </summary>
    private const int MaxResults = 10_000;
    private const int SuggestionsPerIndex = 10;
    private const int MaxSuggestions = 12;
    private const int HistoryCount = 30;

    private readonly LuceneIndexService _indexService;
    private readonly IndexSettingsService _indexSettings;
    private readonly SearchHistoryService _history;
    private readonly CsvExportService _csvExport;

    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _suggestCts;
    private int _previewVersion;
    private bool _suppressSuggestions;
    private string _highlightText = string.Empty;

    private string _queryText = string.Empty;
    private SearchMatchMode _matchMode = SearchMatchMode.Exact;
    private IndexDefinition? _selectedIndex;
    private SearchResult? _selectedResult;
    private string _statusText = string.Empty;
    private string _previewText = string.Empty;
    private bool _isSuggestionOpen;
    private string? _selectedHistoryItem;

    public MainViewModel(
        IIndexService indexService,
        IndexSettingsService indexSettings,
        SearchHistoryService history,
        CsvExportService csvExport,
        AutoUpdateService autoUpdate)
    {
        // The constructor takes the interface, but the Lucene implementation is required for
        // prewarming, keep-hot and suggestions. Any other IIndexService throws
        // InvalidCastException here.
        _indexService = (LuceneIndexService)indexService;
        _indexSettings = indexSettings;
        _history = history;
        _csvExport = csvExport;

        SearchCommand = new AsyncRelayCommand(_ => SearchAsync());
        OpenResultCommand = new RelayCommand(_ => OpenResult(SelectedResult), _ => SelectedResult != null);
        OpenFolderCommand = new RelayCommand(_ => OpenFolder(SelectedResult), _ => SelectedResult != null);
        ExportCsvCommand = new RelayCommand(_ => ExportCsv(), _ => Results.Count > 0);
        ApplySuggestionCommand = new RelayCommand(p => ApplySuggestion(p as string));

        // Fire-and-forget is possible because LoadHistoryAsync catches and logs its own failures.
        _ = LoadHistoryAsync();
        // Seçili indekslerin okuyucuları sıcak tutulur; ilk arama beklemez.
        _indexService.PrewarmIndexes(SearchIndexPaths(), TimeSpan.FromSeconds(5));
        // The method group is passed rather than a list, so each keep-hot round uses the indexes
        // checked at that moment.
        _indexService.StartKeepHot(SearchIndexPaths);
        autoUpdate.Start();
    }

    public ICommand SearchCommand { get; }
    public ICommand OpenResultCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ApplySuggestionCommand { get; }

    public ObservableCollection<IndexDefinition> Indexes => _indexSettings.Indexes;
    public ObservableCollection<SearchResult> Results { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = new();
    public ObservableCollection<string> RecentSearches { get; } = new();
    public IReadOnlyList<SearchMatchMode> MatchModes { get; } = Enum.GetValues<SearchMatchMode>();

    public Visibility TrialHeaderVisibility => App.CurrentLimits.IsTrialMode ? Visibility.Visible : Visibility.Collapsed;

    public string QueryText
    {
        get => _queryText;
        set
        {
            _queryText = value ?? string.Empty;
            OnPropertyChanged();
            // SetQuerySilently raises this flag so that applying a suggestion or a history item
            // does not open new suggestions.
            if (!_suppressSuggestions)
                _ = UpdateSuggestionsAsync(_queryText);
        }
    }

    public SearchMatchMode MatchMode { get => _matchMode; set { _matchMode = value; OnPropertyChanged(); } }

    /// <summary>Listede seçili indeks (indeks ayarları bunun için açılır).</summary>
    public IndexDefinition? SelectedIndex { get => _selectedIndex; set { _selectedIndex = value; OnPropertyChanged(); } }

    public SearchResult? SelectedResult
    {
        get => _selectedResult;
        set
        {
            _selectedResult = value;
            OnPropertyChanged();
            // LoadPreviewAsync discards its result if a newer selection arrives first, so rapid
            // selection changes cannot show the wrong preview.
            _ = LoadPreviewAsync(value);
        }
    }

    public string StatusText { get => _statusText; private set { _statusText = value; OnPropertyChanged(); } }

    /// <summary>Önizleme metni; isabetler \u0001 … \u0002 arasında (TextToFlowDocumentHighlightConverter).</summary>
    public string PreviewText { get => _previewText; private set { _previewText = value; OnPropertyChanged(); } }

    public bool IsSuggestionOpen { get => _isSuggestionOpen; set { _isSuggestionOpen = value; OnPropertyChanged(); } }

    /// <summary>Geçmişten bir arama seçilince sorgu olarak yeniden çalıştırılır.</summary>
    public string? SelectedHistoryItem
    {
        get => _selectedHistoryItem;
        set
        {
            _selectedHistoryItem = value;
            OnPropertyChanged();
            // A cleared or empty selection only updates the property and starts no search.
            if (string.IsNullOrEmpty(value)) return;
            SetQuerySilently(value);
            SearchCommand.Execute(null);
        }
    }

    /// <summary>
    /// Önizleme aramasını karşılaştırma için normalleştirir: baştaki/sondaki boşluklar atılır,
    /// iç boşluklar teke indirilir, harfler küçültülür.
    /// </summary>
    public static string NormalizePreviewSearch(string? text) =>
        Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim().ToLowerInvariant();

    /// <summary>İşaretli indeksler; hiçbiri işaretli değilse tümü.</summary>
    private IReadOnlyList<string> SearchIndexPaths()
    {
        var all = Indexes.ToList();
        var selected = all.Where(i => i.IsSelected).ToList();
        // With no indexes defined this is empty, and SearchAsync then reports Main_NoIndex.
        return (selected.Count > 0 ? selected : all).Select(i => i.IndexPath).ToList();
    }

    private async Task SearchAsync()
    {
        string text = QueryText.Trim();
        if (text.Length == 0) return;

        // Cancels the debounced suggestion request so its popup cannot open over the new results.
        _suggestCts?.Cancel();
        IsSuggestionOpen = false;
        // Cancelling the previous search makes its late batches, stage reports and errors see a
        // cancelled token and leave this search's results and status alone.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        var paths = SearchIndexPaths();
        Results.Clear();
        SelectedResult = null;
        if (paths.Count == 0)
        {
            StatusText = Loc.T("Main_NoIndex");
            return;
        }

        var rewrite = SearchQueryRewriter.Rewrite(text);
        // The rewriter's highlight text is used only when it found structure. Otherwise the
        // trimmed query is highlighted as typed.
        _highlightText = rewrite.HasStructure && !string.IsNullOrWhiteSpace(rewrite.HighlightText) ? rewrite.HighlightText : text;
        string description = rewrite.HasStructure ? rewrite.Description : string.Empty;
        StatusText = Loc.T("Main_Searching");

        // The rest of the results arrive from another thread, possibly before the first batch is
        // shown; they wait in this list until then.
        List<SearchResult>? pending = new();
        void AddResults(IEnumerable<SearchResult> batch)
        {
            foreach (var r in batch)
            {
                // The type column shows the shell's type name, as file analysis does; a failed
                // lookup leaves the extension.
                if (!r.IsFolder)
                {
                    try { r.FileType = ShellIconHelper.GetFileTypeName(r.Extension); }
                    catch { r.FileType = r.Extension; }
                }
                Results.Add(r);
            }
        }

        try
        {
            // Stage reports that arrive after the search has finished are dropped.
            var progress = new Progress<SearchProgressInfo>(p => { if (!cts.IsCancellationRequested && pending != null) StatusText = p.Stage; });
            var response = await _indexService.SearchAsync(rewrite.Query, paths, MaxResults, MatchMode,
                onMoreResults: batch => Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // Batches from a superseded search are dropped.
                    if (cts.IsCancellationRequested) return;
                    if (pending != null) pending.AddRange(batch);
                    else AddResults(batch);
                }),
                moreResultsToken: cts.Token,
                progress: progress);
            // A newer search has already cleared Results, so this response is discarded.
            if (cts.IsCancellationRequested) return;

            AddResults(response.Results);
            // The early batches follow the first response, which keeps the service's order. Once
            // pending is null, later batches go straight to Results and stage reports stop
            // changing the status.
            AddResults(pending);
            pending = null;

            StatusText = !string.IsNullOrEmpty(response.ErrorMessage)
                ? response.ErrorMessage
                : Loc.F("Main_ResultCountFormat", response.TotalHits) + (description.Length > 0 ? "  ·  " + description : string.Empty);

            // History is recorded only for searches that completed, including those that returned
            // an error message.
            _ = RecordHistoryAsync(text);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Arama başarısız: {Query}", text);
            // A cancelled search's failure is logged but does not overwrite the newer search's
            // status.
            if (!cts.IsCancellationRequested)
                StatusText = Loc.F("Main_SearchErrorFormat", ex.Message);
        }
    }

    private async Task RecordHistoryAsync(string query)
    {
        try
        {
            await _history.AddSearchAsync(query);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Arama geçmişe yazılamadı.");
            // If the write failed, the list is not reloaded.
            return;
        }
        await LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            var recent = await _history.GetRecentSearchesAsync(HistoryCount);
            RecentSearches.Clear();
            foreach (var q in recent) RecentSearches.Add(q);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Arama geçmişi okunamadı.");
        }
    }

    private async Task UpdateSuggestionsAsync(string prefix)
    {
        // Each keystroke cancels the previous request. Together with the 250 ms delay below,
        // suggestions are fetched only after typing pauses.
        _suggestCts?.Cancel();
        var cts = new CancellationTokenSource();
        _suggestCts = cts;
        try
        {
            // Öneriler yazma durunca istenir.
            await Task.Delay(250, cts.Token);
            var list = await _indexService.SuggestTermsAsync(prefix, SearchIndexPaths(), SuggestionsPerIndex, MaxSuggestions, cts.Token);
            // A newer keystroke or a search may have cancelled after the call returned. A stale
            // list must not replace the current one.
            if (cts.IsCancellationRequested) return;
            Suggestions.Clear();
            foreach (var s in list) Suggestions.Add(s);
            IsSuggestionOpen = Suggestions.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Debug(ex, "Öneriler alınamadı.");
        }
    }

    /// <summary>Öneri son kelimenin yerine geçer; sorgu boşlukla bitiyorsa sona eklenir.</summary>
    private void ApplySuggestion(string? suggestion)
    {
        if (string.IsNullOrEmpty(suggestion)) return;
        string q = QueryText;
        int lastSpace = q.LastIndexOfAny([' ', '\t']);
        // "foo ba" gives head "foo ", so the result is "foo bar ". "foo " is kept whole, and "ba"
        // gives an empty head. Only space and tab split words here, but any trailing whitespace
        // keeps the query whole.
        string head = q.Length > 0 && char.IsWhiteSpace(q[^1]) ? q : (lastSpace >= 0 ? q[..(lastSpace + 1)] : string.Empty);
        // The trailing space lets the next word start right away. The silent set keeps the applied
        // word from triggering suggestions for itself.
        SetQuerySilently(head + suggestion + " ");
        IsSuggestionOpen = false;
    }

    private void SetQuerySilently(string text)
    {
        _suppressSuggestions = true;
        try { QueryText = text; }
        finally { _suppressSuggestions = false; }
    }

    private async Task LoadPreviewAsync(SearchResult? result)
    {
        // Each call takes a new version. Only the call still holding the latest version may set
        // the preview.
        int version = ++_previewVersion;
        if (result == null || result.IsFolder)
        {
            PreviewText = string.Empty;
            return;
        }

        string content = await _indexService.GetContentByPathAsync(result.IndexPath, result.Path);
        if (version != _previewVersion) return;
        // The highlight is captured on the UI thread before the work moves to the thread pool.
        string highlight = _highlightText;
        PreviewText = await Task.Run(() => MarkHits(content, highlight));
    }

    /// <summary>Aranan kelimeleri metinde \u0001 … \u0002 ile işaretler (büyük/küçük harf duyarsız).</summary>
    public static string MarkHits(string content, string search)
    {
        // 'title:"Report" AND x' normalises to 'title:"report" and x'. The field prefix and quotes
        // are stripped, giving 'report'. 'and' is dropped as an operator, and 'x' is dropped
        // because terms must be at least two characters long.
        var terms = NormalizePreviewSearch(search)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Contains(':') ? t[(t.IndexOf(':') + 1)..] : t)
            .Select(t => t.Trim('"', '(', ')', '+', '-', '*', '?', '~', '!'))
            .Where(t => t.Length > 1 && t is not ("and" or "or" or "not"))
            .Distinct()
            .OrderByDescending(t => t.Length)
            .ToList();
        if (terms.Count == 0 || string.IsNullOrEmpty(content))
            return content;
        // The terms are escaped, so characters such as '.' match literally.
        var pattern = new Regex(string.Join("|", terms.Select(Regex.Escape)), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return pattern.Replace(content, m => "\u0001" + m.Value + "\u0002");
    }

    /// <summary>Arşiv içi kayıtlarda ("arşiv||girdi") arşivin kendisi açılır.</summary>
    private static string PhysicalPath(SearchResult result)
    {
        // "a.zip||doc.txt" opens "a.zip". A path without "||" is used as it is.
        int sep = result.Path.IndexOf("||", StringComparison.Ordinal);
        return sep >= 0 ? result.Path[..sep] : result.Path;
    }

    public void OpenResult(SearchResult? result)
    {
        if (result == null) return;
        try
        {
            Process.Start(new ProcessStartInfo(PhysicalPath(result)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Dosya açılamadı: {Path}", result.Path);
            ThemedMessageBox.Show(Loc.F("Main_OpenFailedFormat", ex.Message), "Odak", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void OpenFolder(SearchResult? result)
    {
        if (result == null) return;
        try
        {
            ExplorerHelper.ShowInFolder(PhysicalPath(result));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Klasör açılamadı: {Path}", result.Path);
        }
    }

    private void ExportCsv()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = "odak_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, _csvExport.ExportToCsv(Results.ToList()), new UTF8Encoding(false));
            StatusText = Loc.F("Main_CsvSavedFormat", dialog.FileName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CSV yazılamadı: {Path}", dialog.FileName);
            ThemedMessageBox.Show(Loc.F("Main_CsvFailedFormat", ex.Message), "Odak", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
