/*
 * Drives an indexing progress window bound to a background indexing job, and also holds the OCR,
 * ASR and archive file-type choices the window edits before a run. Checkbox lists feed
 * SelectedOcrSettings and SelectedAsrSettings through the Sync methods, which also append newly
 * chosen types to the shared _selectedExtensions list behind the summary text. After a subclass
 * calls AttachToJob, a one-second thread-pool timer reads counters from the job and, when the
 * service is a LuceneIndexService, from its shard and cluster getters. It then hands plain values
 * to the UI dispatcher, where one of three display paths fills the bars and ETA texts. Job Changed
 * events refresh status and, once the job finishes, stop the timer and call OnJobCompleted, which
 * asks the view to close.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Odak.Common;
using Odak.Indexing;
using Odak.Indexing.Extraction;
using Odak.Indexing.Sharding;
using Odak.Models;
using Odak.UI;
using Odak.Views;
using Loc = Odak.Localization.Loc;

namespace Odak.ViewModels
{
    /// <summary>
    /// Şeffaf indeksleme Job'ına bağlanan pencere ViewModel'i.
    /// İlerleme 1 sn'lik timer ile Job snapshot'ından okunur; Job'ın durum değişiklikleri
    /// Changed olayı ile pencereye yansıtılır.
    /// </summary>
    public abstract class BaseIndexingViewModel : INotifyPropertyChanged
    {
        protected readonly IIndexService _indexService;
        protected readonly IndexSettingsService _settingsService;
        protected readonly ILogger _logger;
        protected readonly IndexingJobService _jobService;
        /// <summary>
        /// Set only by AttachToJob and read from the timer thread, the commands and the event
        /// handlers; ApplyJobState ignores events from any job other than this one.
        /// </summary>
        protected IndexingJob? _job;

        /// <summary>
        /// True only while InitOcrAsrFileTypes rebuilds the lists, so restoring saved selections
        /// does not push their types into _selectedExtensions.
        /// </summary>
        private bool _suppressFeatureToTop;
        private System.Threading.Timer? _progressTimer;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked in the timer callback, so a tick that is
        /// still running makes the next one return at once.
        /// </summary>
        private int _timerBusy;
        /// <summary>
        /// Gives the main bar 10000 steps, so a fraction like 0.12345 becomes 1235 steps instead of
        /// a whole percent.
        /// </summary>
        private const int BarScale = 10000;
        /// <summary>
        /// Latest part work fraction, copied from the service on the UI thread each tick; a
        /// negative value means no signal, and PartFraction then falls back to file counts.
        /// </summary>
        private double _partWork = -1d;
        /// <summary>
        /// Separate smoothers for the part line and the overall line, so their keyed state never
        /// mixes; AttachToJob resets both for each new job.
        /// </summary>
        private readonly EtaSmoother _partEta = new EtaSmoother(0.03);
        private readonly EtaSmoother _overallEta = new EtaSmoother(0.02);

        // OCR/ASR capability bayrakları.
        public bool IsOcrAvailable => App.CurrentLimits.OcrAllowedInIndex;
        public bool IsAsrAvailable => App.CurrentLimits.AsrAllowedInIndex;

        // ASR panelindeki seçenek listeleri (kaynak modeller; sabit listeler).
        public IReadOnlyList<int> AsrDurationLimits => AsrSettings.DurationLimitOptions;
        public IReadOnlyList<AsrLanguageOption> AvailableLanguages => AsrLanguageOption.OcrLanguages;
        public IReadOnlyList<AsrLanguageOption> AsrLanguages => AsrLanguageOption.AsrLanguages;

        // File types selectable across the feature sections
        protected List<string> _selectedExtensions = new();
        /// <summary>
        /// InitOcrAsrFileTypes rebuilds each list, and every item calls its feature's Sync method
        /// when its checkbox changes, so the settings lists follow the checkboxes.
        /// </summary>
        public ObservableCollection<FileTypeModel> OcrFileTypes { get; } = new();
        public ObservableCollection<FileTypeModel> ArchiveFileTypes { get; } = new();
        // ASR'nin desteklediği uzantılar (dinamik; FileTypeHelper.AsrSupportedExtensions).
        public ObservableCollection<FileTypeModel> AsrFileTypes { get; } = new();
        public List<int> PageLimits { get; } = new() { 1, 5, 10, 20, 30, 50, 100, 200, 0 }; // 0 = unlimited
        public List<int> DpiOptions { get; } = new() { 150, 200, 250, 300, 400, 600 };

        private OcrSettings _selectedOcrSettings = OcrSettings.CreateDefaultForIndex();
        private AsrSettings _selectedAsrSettings = AsrSettings.CreateDefaultForIndex();

        public OcrSettings SelectedOcrSettings
        {
            get => _selectedOcrSettings;
            set
            {
                // Replacing the instance does not rebuild the checkbox lists; ResetOcrSettings
                // calls InitOcrAsrFileTypes afterwards for that.
                _selectedOcrSettings = value;
                OnPropertyChanged(nameof(SelectedOcrSettings));
                // Model identity (new instance) must notify radio-bound
                // properties too; otherwise mouse selection waits for Enter.
                OnPropertyChanged(nameof(IndexContent));
                OnPropertyChanged(nameof(ArchiveContentEnabled));
            }
        }

        public bool ArchiveContentEnabled
        {
            // Reads and writes straight through to the current OCR settings object, which is why
            // the SelectedOcrSettings setter re-raises this property.
            get => _selectedOcrSettings.ArchiveContentEnabled;
            set
            {
                // The equality guard keeps a repeated binding write from running promotion again.
                if (_selectedOcrSettings.ArchiveContentEnabled == value) return;
                _selectedOcrSettings.ArchiveContentEnabled = value;
                OnPropertyChanged(nameof(ArchiveContentEnabled));
                // Flipping the switch on promotes the archive types to the top.
                if (value) PromoteFeatureExtensionsToTop(_selectedOcrSettings.ArchiveExtensions);
            }
        }

        /// <summary>Content indexing choice (radio stored as bool).</summary>
        public bool IndexContent
        {
            get => _selectedOcrSettings.IndexContent;
            set
            {
                if (_selectedOcrSettings.IndexContent == value) return;
                // Writes through to the current OCR settings object, like ArchiveContentEnabled.
                _selectedOcrSettings.IndexContent = value;
                OnPropertyChanged(nameof(IndexContent));
            }
        }

        /// <summary>
        /// Close-time normalization tying the Content group to OCR/ASR types:
        /// Metadata → both features off (types selection kept, not enabled);
        /// OCR/ASR checked at 0 selected types → that feature is forcibly off.
        /// </summary>
        protected void ApplyContentSelection()
        {
            if (!SelectedOcrSettings.IndexContent)
            {
                SelectedOcrSettings.IsEnabled = false;
                SelectedAsrSettings.IsEnabled = false;
            }

            // The Count > 0 test means an empty supported list never forces a feature off; only a
            // non-empty list with nothing checked does. Example: OCR enabled with three OCR types
            // all unchecked ends with IsEnabled false.
            if (SelectedOcrSettings.IsEnabled && OcrFileTypes.Count > 0 && !OcrFileTypes.Any(f => f.IsSelected))
                SelectedOcrSettings.IsEnabled = false;
            if (SelectedAsrSettings.IsEnabled && AsrFileTypes.Count > 0 && !AsrFileTypes.Any(f => f.IsSelected))
                SelectedAsrSettings.IsEnabled = false;

            // Archive scanning piggybacks on OCR's scan: open but without selected types = off.
            if (SelectedOcrSettings.ArchiveContentEnabled && ArchiveFileTypes.Count > 0
                && !ArchiveFileTypes.Any(f => f.IsSelected))
            {
                SelectedOcrSettings.ArchiveContentEnabled = false;
                OnPropertyChanged(nameof(ArchiveContentEnabled));
            }

            // IsEnabled was written on the settings objects directly, so both properties are
            // re-raised to make bindings that go through them read the new values.
            OnPropertyChanged(nameof(SelectedOcrSettings));
            OnPropertyChanged(nameof(SelectedAsrSettings));
        }
        public AsrSettings SelectedAsrSettings
        {
            get => _selectedAsrSettings;
            set
            {
                // No dependent properties are raised here, because IndexContent and
                // ArchiveContentEnabled read only the OCR object.
                _selectedAsrSettings = value;
                OnPropertyChanged(nameof(SelectedAsrSettings));
            }
        }

        private string _selectedExtensionsSummary = "";
        public string SelectedExtensionsSummary
        {
            // Filled by UpdateSelectedExtensionsSummary; empty until that first runs.
            get => _selectedExtensionsSummary;
            set
            {
                _selectedExtensionsSummary = value;
                OnPropertyChanged(nameof(SelectedExtensionsSummary));
            }
        }

        /// <summary>
        /// Written from two sources: the Progress reporter callback and ApplyJobState, which copies
        /// job.StatusMessage on each Changed event.
        /// </summary>
        private string _statusMessage = Loc.T("BaseIndexing_Waiting");
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        private string _currentFile = "";
        public string CurrentFile
        {
            get => _currentFile;
            set { _currentFile = value; OnPropertyChanged(nameof(CurrentFile)); }
        }

        private int _progressValue = 0;
        public int ProgressValue
        {
            get => _progressValue;
            // Both the value and max setters re-raise ProgressPercentage, since it is computed
            // from the two.
            set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); OnPropertyChanged(nameof(ProgressPercentage)); }
        }

        private int _progressMax = 1;
        public int ProgressMax
        {
            get => _progressMax;
            set { _progressMax = value; OnPropertyChanged(nameof(ProgressMax)); OnPropertyChanged(nameof(ProgressPercentage)); }
        }

        private bool _isIndeterminate;
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set { _isIndeterminate = value; OnPropertyChanged(nameof(IsIndeterminate)); }
        }

        public string ProgressPercentage
        {
            get
            {
                // A zero max returns 0% instead of dividing by zero; ProgressMax starts at 1 and
                // SetBarFraction sets it to BarScale.
                if (ProgressMax == 0) return "0%";
                // Integer truncation: 9999 of 10000 shows 99%, not 100%.
                return $"{(int)(ProgressValue * 100d / ProgressMax)}%";
            }
        }

        private string _elapsedTime = "00:00:00";
        public string ElapsedTime
        {
            get => _elapsedTime;
            set { _elapsedTime = value; OnPropertyChanged(nameof(ElapsedTime)); }
        }

        /// <summary>
        /// Starts as the same dash placeholder the build and update paths write when no part is
        /// active.
        /// </summary>
        private string _remainingTime = "--:--:--";
        public string RemainingTime
        {
            get => _remainingTime;
            set { _remainingTime = value; OnPropertyChanged(nameof(RemainingTime)); }
        }

        private string _progressCounterText = "0 / 0";
        public string ProgressCounterText
        {
            get => _progressCounterText;
            set { _progressCounterText = value; OnPropertyChanged(nameof(ProgressCounterText)); }
        }

        // Küme geneli satır.
        private bool _hasOverallInfo;
        /// <summary>
        /// Shows or hides the cluster-wide line: the sharded update path always sets it true, the
        /// build path sets it only when cluster data exists, and the single-machine path clears it.
        /// </summary>
        public bool HasOverallInfo
        {
            get => _hasOverallInfo;
            set { _hasOverallInfo = value; OnPropertyChanged(nameof(HasOverallInfo)); }
        }

        private double _overallProgressValue;
        /// <summary>
        /// Holds whatever IndexingJobService.ToPercent returns for the overall fraction, unlike the
        /// main bar, which counts in BarScale steps.
        /// </summary>
        public double OverallProgressValue
        {
            get => _overallProgressValue;
            set { _overallProgressValue = value; OnPropertyChanged(nameof(OverallProgressValue)); }
        }

        private string _overallInfoText = "";
        public string OverallInfoText
        {
            get => _overallInfoText;
            set { _overallInfoText = value; OnPropertyChanged(nameof(OverallInfoText)); }
        }

        private string _overallEtaText = "";
        public string OverallEtaText
        {
            get => _overallEtaText;
            set { _overallEtaText = value; OnPropertyChanged(nameof(OverallEtaText)); }
        }

        private bool _isBusy;
        /// <summary>
        /// True from AttachToJob until ApplyJobState handles the finished job; that transition is
        /// what lets OnJobCompleted run only once per attach.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(IsNotBusy)); }
        }

        public bool IsNotBusy => !IsBusy;

        public ICommand CancelCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand OpenSelectFileTypesCommand { get; }
        public ICommand ResetOcrSettingsCommand { get; }
        public ICommand ResetAsrSettingsCommand { get; }
        public ICommand SetFeatureFileTypesCommand { get; }

        /// <summary>
        /// Supplied by the view; OnJobCompleted passes true only for a succeeded job, and
        /// CloseWindow passes false.
        /// </summary>
        public Action<bool>? RequestClose { get; set; }

        /// <summary>
        /// İş başarıyla tamamlandı mı? Pencere kapanış sonucunu bundan türetir.
        /// </summary>
        public bool OperationSucceeded { get; protected set; }

        protected BaseIndexingViewModel(IIndexService indexService, IndexSettingsService settingsService, ILogger logger)
        {
            _indexService = indexService ?? throw new ArgumentNullException(nameof(indexService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _logger = logger;
            // The job service comes from the global App.ServiceProvider, so the provider must be
            // built, with IndexingJobService registered, before any derived view model is created;
            // GetRequiredService throws otherwise.
            _jobService = App.ServiceProvider.GetRequiredService<IndexingJobService>();

            // Cancel is enabled only while a job is attached, unfinished and not already being
            // cancelled; ApplyJobState calls InvalidateRequerySuggested so WPF rechecks this after
            // each job change.
            CancelCommand = new RelayCommand(_ => CancelIndexing(), _ => _job is { IsFinished: false, IsCancellationRequested: false });
            CloseCommand = new RelayCommand(_ => CloseWindow(), _ => true);
            OpenSelectFileTypesCommand = new RelayCommand(_ => OpenSelectFileTypes());
            ResetOcrSettingsCommand = new RelayCommand(_ => ResetOcrSettings());
            ResetAsrSettingsCommand = new RelayCommand(_ => ResetAsrSettings());
            // The command parameter picks the list: "ocr", "asr", and anything else, including
            // null, means the archive list.
            SetFeatureFileTypesCommand = new RelayCommand(p => SetFeatureFileTypes(p as string));
        }

        /// <summary>
        /// Subclasses can override the text shown when no types are chosen.
        /// </summary>
        protected virtual string NoExtensionsSummaryText => Loc.T("BaseIndexing_DefaultRecommendedSummary");

        protected void ResetOcrSettings()
        {
            var result = ThemedMessageBox.Show(
                Loc.T("BaseIndexing_ResetOcrConfirm"),
                Loc.T("BaseIndexing_ResetTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var def = OcrSettings.CreateDefaultForIndex();
                // The fresh default keeps the current IndexContent choice, so resetting OCR
                // options never flips the Content/Metadata radio.
                def.IndexContent = SelectedOcrSettings.IndexContent;
                SelectedOcrSettings = def;
                // Rebuilds the checkbox lists so their checked states match the default Extensions
                // lists of the new object.
                InitOcrAsrFileTypes();
            }
        }

        protected void ResetAsrSettings()
        {
            var result = ThemedMessageBox.Show(
                Loc.T("BaseIndexing_ResetAsrConfirm"),
                Loc.T("BaseIndexing_ResetTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                SelectedAsrSettings = AsrSettings.CreateDefaultForIndex();
                // This also rebuilds the OCR and archive lists from their current settings, so
                // their checks return to what those settings hold.
                InitOcrAsrFileTypes();
            }
        }

        /// <summary>OCR/ASR/arşiv dosya türü listelerini kur.</summary>
        protected void InitOcrAsrFileTypes()
        {
            // Set before the Build calls and cleared after the Sync calls, so the Syncs below
            // write the lists back to the settings without promoting any type into
            // _selectedExtensions.
            _suppressFeatureToTop = true;

            // ASR types sort selected-first so the enabled transcription
            // types sit at the top of the page.
            BuildFeatureFileTypes(OcrFileTypes, FileTypeHelper.OcrSupportedExtensions,
                SelectedOcrSettings.Extensions, SyncOcrFileTypes);
            BuildFeatureFileTypes(AsrFileTypes, FileTypeHelper.AsrSupportedExtensions,
                SelectedAsrSettings.Extensions, SyncAsrFileTypes, selectedFirst: true);
            BuildFeatureFileTypes(ArchiveFileTypes, FileProcessor.ArchiveContentExtensions,
                SelectedOcrSettings.ArchiveExtensions, SyncArchiveFileTypes);

            // With a null or empty saved list every type starts checked, so the Sync turns, for
            // example, an empty OCR Extensions list into the full supported list.
            SyncOcrFileTypes();
            SyncAsrFileTypes();
            SyncArchiveFileTypes();

            _suppressFeatureToTop = false;
        }

        private static void BuildFeatureFileTypes(ObservableCollection<FileTypeModel> target,
            IEnumerable<string> supported, List<string>? selected, Action onChanged, bool selectedFirst = false)
        {
            target.Clear();
            // A null or empty saved list means all types selected rather than none; matching
            // ignores letter case, so saved entries that differ only in case still check their
            // item.
            var sel = selected is { Count: > 0 }
                ? new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase) : null;
            // OrderBy is stable, so with selectedFirst the checked types move up while both groups
            // keep the supported order: supported a, b, c with b checked gives b, a, c.
            var ordered = selectedFirst && sel != null
                ? supported.OrderBy(e => sel.Contains(e) ? 0 : 1) : supported;
            foreach (var ext in ordered)
            {
                // IsSelected is set in the initializer before the callback is attached, so
                // building the list makes no Sync calls.
                var model = new FileTypeModel
                {
                    Extension = ext,
                    IsSelected = sel == null || sel.Contains(ext)
                };
                model.SetOnSelectedChanged(onChanged);
                target.Add(model);
            }
        }

        public bool AllOcrTypesSelected => AllSelected(OcrFileTypes);
        public bool AllAsrTypesSelected => AllSelected(AsrFileTypes);
        public bool AllArchiveTypesSelected => AllSelected(ArchiveFileTypes);

        private static bool AllSelected(IEnumerable<FileTypeModel> items)
            => items.Any() && items.All(f => f.IsSelected);

        /// <summary>Header "Select All": selects everything if something is deselected, otherwise clears all.</summary>
        private void SetFeatureFileTypes(string? feature)
        {
            var collection = feature switch
            {
                "ocr" => OcrFileTypes,
                "asr" => AsrFileTypes,
                _ => ArchiveFileTypes
            };
            bool select = !AllSelected(collection);
            // Silent: otherwise each item fires its own change notification on the UI thread.
            foreach (var f in collection) f.SetIsSelectedSilent(select);
            // Silent setting skips the per-item callbacks, so the matching Sync runs once here to
            // write the new list into the settings and raise the All flag.
            switch (feature)
            {
                case "ocr": SyncOcrFileTypes(); break;
                case "asr": SyncAsrFileTypes(); break;
                default: SyncArchiveFileTypes(); break;
            }
        }

        /// <summary>Writes the checked types into each feature's own settings list.</summary>
        private void SyncOcrFileTypes()
        {
            // A new list replaces Extensions each time, in checkbox display order; promotion then
            // appends any newly checked type to _selectedExtensions, while unchecking never
            // removes one.
            SelectedOcrSettings.Extensions = OcrFileTypes.Where(f => f.IsSelected).Select(f => f.Extension).ToList();
            PromoteFeatureExtensionsToTop(SelectedOcrSettings.Extensions);
            OnPropertyChanged(nameof(AllOcrTypesSelected));
        }

        private void SyncArchiveFileTypes()
        {
            // Archive choices are stored on the OCR settings object, so replacing
            // SelectedOcrSettings replaces them too.
            SelectedOcrSettings.ArchiveExtensions = ArchiveFileTypes.Where(f => f.IsSelected).Select(f => f.Extension).ToList();
            // Only while the archive door is open; a closed door keeps its list
            // but surfacing hidden options at the top would be misleading.
            if (SelectedOcrSettings.ArchiveContentEnabled)
                PromoteFeatureExtensionsToTop(SelectedOcrSettings.ArchiveExtensions);
            OnPropertyChanged(nameof(AllArchiveTypesSelected));
        }

        private void SyncAsrFileTypes()
        {
            SelectedAsrSettings.Extensions = AsrFileTypes.Where(f => f.IsSelected).Select(f => f.Extension).ToList();
            PromoteFeatureExtensionsToTop(SelectedAsrSettings.Extensions);
            OnPropertyChanged(nameof(AllAsrTypesSelected));
        }

        /// <summary>
        /// Appends each given type not already in _selectedExtensions, comparing without case, and
        /// refreshes the summary only if something was added. Example: a list of pdf with input PDF
        /// and docx adds only docx.
        /// </summary>
        private void PromoteFeatureExtensionsToTop(IEnumerable<string> exts)
        {
            if (_suppressFeatureToTop) return;
            var changed = false;
            foreach (var ext in exts)
            {
                if (!_selectedExtensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
                {
                    _selectedExtensions.Add(ext);
                    changed = true;
                }
            }
            if (changed) UpdateSelectedExtensionsSummary();
        }

        protected void OpenSelectFileTypes()
        {
            // The dialog starts from the current list, and _selectedExtensions is replaced with
            // its result only when ShowDialog returns true, so Cancel leaves it unchanged.
            var vm = new SelectFileTypesViewModel(_selectedExtensions);
            // Owner is the active window if there is one, otherwise the main window.
            var win = new SelectFileTypesWindow
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow
            };

            if (win.ShowDialog() == true)
            {
                _selectedExtensions = vm.GetSelectedExtensions();
                UpdateSelectedExtensionsSummary();
            }
        }

        protected void UpdateSelectedExtensionsSummary()
        {
            // With no types chosen, the overridable NoExtensionsSummaryText is shown.
            if (_selectedExtensions == null || !_selectedExtensions.Any())
                SelectedExtensionsSummary = NoExtensionsSummaryText;
            else
            {
                // At most eight types are listed, followed by the count of the rest: with 11 types
                // the text is the first eight joined by commas plus " (+3)".
                SelectedExtensionsSummary = string.Join(", ", _selectedExtensions.Take(8));
                if (_selectedExtensions.Count > 8)
                    SelectedExtensionsSummary += $" (+{_selectedExtensions.Count - 8})";
            }
        }

        /// <summary>
        /// Arka plan raporu yalnız mesaj/aktüel dosya yayınlar; ilerleme sayaçları Job snapshot'ından,
        /// 1 sn'lik timer ile okunur.
        /// </summary>
        protected Progress<ProgressReportModel> CreateProgressReporter()
        {
            // Progress<T> posts its callback to the SynchronizationContext captured at creation,
            // so created on the UI thread it sets these properties there; reports carry only
            // message and file, not counters.
            return new Progress<ProgressReportModel>(report =>
            {
                StatusMessage = report.Message;
                CurrentFile = report.CurrentFile;
            });
        }

        protected void StartProgressTimer()
        {
            // Any earlier timer is disposed before the new one is created, so repeated starts do
            // not stack timers.
            _progressTimer?.Dispose();
            // Timer callbacks run on thread-pool threads; the busy flag keeps ticks from overlapping.
            _progressTimer = new System.Threading.Timer(_ =>
            {
                // Exchange returns the old flag: 1 means a tick is still running, so this one is
                // skipped rather than queued.
                if (Interlocked.Exchange(ref _timerBusy, 1) == 1) return;
                // The first tick runs at once (due time 0) and then every 1000 ms; an exception
                // from ProgressTick is dropped so later ticks still run, and finally always clears
                // the flag.
                try { ProgressTick(); } catch { } finally { Volatile.Write(ref _timerBusy, 0); }
            }, null, 0, 1000);
        }

        // ---------------------------------------------------- ilerleme ölçeği

        private void SetBarFraction(double fraction)
        {
            ProgressMax = BarScale;
            // Clamps to 0–1 and scales: 0.4567 becomes 4567 of 10000, which ProgressPercentage
            // shows as 45%.
            ProgressValue = (int)Math.Round(Math.Clamp(fraction, 0d, 1d) * BarScale);
        }

        /// <summary>Makine parçasındaki 0–1 pay: sinyal varsa o, yoksa dosya oranı.</summary>
        private double PartFraction(int done, int total)
        {
            // A non-negative work signal wins over file counts; otherwise done/total capped at 1,
            // so 30 of 120 files gives 0.25 and a zero total gives 0.
            if (_partWork >= 0d) return _partWork;
            return total > 0 ? Math.Min(1d, (double)done / total) : 0d;
        }

        /// <summary>
        /// Bir işin (makine parçası / indeks) EMA ETA'sı: önce sinyalden; sinyal yoksa 15 sn'den
        /// sonra tahminden; ikisi de yoksa belirsiz.
        /// </summary>
        private TimeSpan? PartEta(object key, double fraction, TimeSpan elapsed, TimeSpan? fallback)
        {
            // The key gives each part its own smoothing state. When the progress signal yields
            // nothing, the fallback estimate is used only after 15 s: at 10 s with a five-minute
            // fallback the result is still null and the calculating text shows.
            var fromSignal = _partEta.FromProgress(key, fraction, 1d);
            if (fromSignal.HasValue) return fromSignal;
            if (fallback == null || elapsed.TotalSeconds < 15d) return null;
            return _partEta.FromEstimate(key, fallback.Value.TotalSeconds);
        }

        private void ProgressTick()
        {
            // Read once into a local because _job can be replaced on the UI thread while this runs
            // on a pool thread.
            var job = _job;
            if (job == null) return;

            // Defaults mean nothing is known: -1 for the work fractions and overall, zero counts.
            // A job that is not running, or not backed by LuceneIndexService, falls through to the
            // single-machine path, which updates elapsed time and then returns on the zero total.
            var current = 0;
            var total = 0;
            var shard = (index: 0, count: 0, fraction: 0d, elapsed: TimeSpan.Zero);
            var part = (shardId: 0, done: 0, total: 0, elapsed: TimeSpan.Zero, tahmin: (TimeSpan?)null);
            var updatePart = (seen: 0, total: 0, elapsed: TimeSpan.Zero, tahmin: (TimeSpan?)null);
            var partElapsed = TimeSpan.Zero;
            ShardClusterProgress? cluster = null;
            var building = false;
            var partId = 0;
            var partWork = -1d;
            var overallWork = -1d;
            var overall = -1d;
            var waiting = false;
            if (job.State == IndexingJobState.Running && job.StartedAt != null
                && _indexService is LuceneIndexService lucene)
            {
                current = lucene.GetCurrentFileCount();
                total = lucene.GetTotalFileCount();
                shard = lucene.GetShardProgress();
                building = lucene.IsShardBuildPhase();
                partId = lucene.GetCurrentShardId();
                partWork = lucene.GetPartWorkFraction();
                overallWork = lucene.GetOverallWorkFraction();
                overall = _jobService.GetProgressFraction(job);
                // The build phase reads part, cluster and waiting data; otherwise the current
                // shard's counters are read only when the job is sharded.
                if (building)
                {
                    part = lucene.GetPartProgress();
                    partElapsed = lucene.GetPartElapsed();
                    cluster = lucene.GetClusterProgress();
                    waiting = lucene.IsWaitingForOtherMachines();
                }
                else if (shard.count > 0)
                {
                    updatePart = lucene.GetCurrentShardProgress();
                }
            }

            // Uses FinishedAt once set, so elapsed time stops growing when the job ends; no start
            // time gives zero.
            var elapsed = job.StartedAt == null
                ? TimeSpan.Zero
                : (job.FinishedAt ?? DateTime.Now) - job.StartedAt.Value;

            // All UI properties are written inside this dispatcher call; with no Application the
            // tick's values are dropped.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // Assigned on the UI thread just before use, so PartFraction sees the signal from
                // this same tick.
                _partWork = partWork;

                // Three exclusive paths in priority order: shard build phase, sharded update
                // (shard.count > 0), then single machine.
                if (building)
                {
                    // Yerel sayaç, makine gerçekten bir parça tarayana kadar boş kalır.
                    if (part.shardId > 0)
                        ElapsedTime = FormatDuration(partElapsed);
                    else
                    {
                        ElapsedTime = "--:--:--";
                        RemainingTime = "--:--:--";
                    }

                    // Diğer makineler beklenirken sayaç bekleme yazısını gösterir.
                    if (waiting)
                    {
                        // Set before ApplyBuildProgress, which sets IsIndeterminate back to false
                        // and replaces the counter text when the part has a total.
                        IsIndeterminate = true;
                        ProgressCounterText = Loc.T("BaseIndexing_WaitingOtherMachines");
                    }

                    ApplyBuildProgress(part, cluster, overall);
                    return;
                }

                if (shard.count > 0)
                {
                    ApplyShardedUpdateProgress(shard, updatePart, partId, current, total, overall);
                    return;
                }

                ElapsedTime = FormatDuration(elapsed);
                HasOverallInfo = false;
                if (total <= 0) return;
                // A work signal overrides the file ratio: with 50 of 200 files but overallWork 0.4
                // the bar shows 40% while the counter still reads 50 / 200.
                var fraction = overallWork >= 0d ? overallWork : (double)current / total;
                SetBarFraction(fraction);
                IsIndeterminate = false;
                ProgressCounterText = $"{current} / {total}";
                // Tek makine: iş geneli sinyali kendi EMA'sını sürer.
                var eta = _partEta.FromProgress("single", fraction, 1d);
                RemainingTime = eta == null ? Loc.T("BaseIndexing_Calculating") : FormatDuration(eta.Value);
            });
        }

        /// <summary>
        /// Parçalı güncelleme: parça sayacı varsa çubuk ve EMA ETA, yoksa belirsiz animasyon;
        /// satırda genel ilerleme ve tahmini süre.
        /// </summary>
        private void ApplyShardedUpdateProgress(
            (int index, int count, double fraction, TimeSpan elapsed) shard,
            (int seen, int total, TimeSpan elapsed, TimeSpan? tahmin) part, int partId,
            int current, int total, double overall)
        {
            // partTag is empty when no part id is known, so the format's first slot is still
            // filled. The shard shown is index + 1 capped at count: index 2 of 3 shows 3, and
            // index 3 after the last shard still shows 3.
            var partTag = partId > 0 ? Loc.F("BaseIndexing_PartProcessingFormat", partId) : string.Empty;
            ProgressCounterText = Loc.F("BaseIndexing_ShardProgressFormat",
                partTag, Math.Min(shard.index + 1, shard.count), shard.count, (double)part.seen, (double)part.total);

            // With a known part total, the bar, elapsed time and ETA describe the current part
            // only; without one the bar animates and both times show dashes.
            if (part.total > 0)
            {
                var fraction = PartFraction(part.seen, part.total);
                SetBarFraction(fraction);
                IsIndeterminate = false;
                ElapsedTime = FormatDuration(part.elapsed);
                var eta = PartEta(partId, fraction, part.elapsed, part.tahmin);
                RemainingTime = eta == null ? Loc.T("BaseIndexing_Calculating") : FormatDuration(eta.Value);
            }
            else
            {
                IsIndeterminate = true;
                ElapsedTime = "--:--:--";
                RemainingTime = "--:--:--";
            }

            // The job-level fraction wins; -1 means unavailable, and the shard's own fraction is
            // used.
            var overallFraction = overall >= 0d ? overall : shard.fraction;
            var yuzde = IndexingJobService.ToPercent(overallFraction);
            HasOverallInfo = true;
            OverallProgressValue = yuzde;
            // This line passes index itself, not index + 1, so with index 2 of 3 it passes 2 while
            // the counter above passes 3.
            OverallInfoText = Loc.F("BaseIndexing_UpdateOverallFormat",
                Math.Min(shard.index, shard.count), shard.count, (double)current, (double)total, yuzde);

            var elapsedText = FormatDuration(shard.elapsed);
            // A complete fraction shows zero remaining without going through the smoother.
            if (overallFraction >= 1d)
            {
                OverallEtaText = Loc.F("BaseIndexing_ClusterEtaFormat", elapsedText, FormatDuration(TimeSpan.Zero));
            }
            else
            {
                // Linear extrapolation from shard.elapsed: at 0.25 after 600 s the estimate is 600
                // × 0.75 / 0.25 = 1800 s. It needs a fraction above 0.001 and more than 5 s;
                // otherwise null goes to the smoother, and a null result shows the pending text.
                var estimate = overallFraction > 0.001 && shard.elapsed.TotalSeconds > 5
                    ? (double?)(shard.elapsed.TotalSeconds * (1d - overallFraction) / overallFraction) : null;
                var kalan = _overallEta.FromEstimate("update", estimate);
                OverallEtaText = kalan == null
                    ? Loc.F("BaseIndexing_ClusterEtaPending", elapsedText)
                    : Loc.F("BaseIndexing_ClusterEtaFormat", elapsedText, FormatDuration(kalan.Value));
            }
        }

        /// <summary>
        /// Parçalı indeks kurulumu: bu makinenin parçası için sayaç ve EMA ETA (toplam yoksa belirsiz
        /// animasyon); küme bilgisi varsa genel ilerleme, parça sayıları ve tahmini süre ayrıca gösterilir.
        /// </summary>
        private void ApplyBuildProgress(
            (int shardId, int done, int total, TimeSpan elapsed, TimeSpan? tahmin) part,
            ShardClusterProgress? cluster, double overall)
        {
            // Three cases: a part with a total gets a bar and ETA, a part without one animates
            // with a scanning label, and no part (id 0) leaves the main bar as it was.
            if (part.shardId > 0 && part.total > 0)
            {
                var fraction = PartFraction(part.done, part.total);
                SetBarFraction(fraction);
                IsIndeterminate = false;
                ProgressCounterText = Loc.F("BaseIndexing_ThisMachineShardFormat",
                    part.shardId, (double)part.done, (double)part.total);
                var eta = PartEta(part.shardId, fraction, part.elapsed, part.tahmin);
                RemainingTime = eta == null ? Loc.T("BaseIndexing_Calculating") : FormatDuration(eta.Value);
            }
            else if (part.shardId > 0)
            {
                IsIndeterminate = true;
                ProgressCounterText = Loc.F("BaseIndexing_ShardScanningFormat", part.shardId);
                RemainingTime = Loc.T("BaseIndexing_Calculating");
            }

            if (cluster == null)
            {
                HasOverallInfo = false;
                return;
            }

            // The job-level fraction wins again; -1 falls back to the cluster's own
            // OverallFraction.
            var oran = IndexingJobService.ToPercent(overall >= 0d ? overall : cluster.OverallFraction);
            HasOverallInfo = true;
            OverallProgressValue = oran;
            OverallInfoText = Loc.F("BaseIndexing_ClusterInfoFormat",
                cluster.CompletedParts, cluster.TotalParts, cluster.ActiveParts, cluster.PendingParts, cluster.ActiveMachines, oran);

            // Time since the cluster index started, measured in UTC and clamped at zero when that
            // start lies ahead of this machine's clock.
            var indexeGecen = cluster.IndexStartedUtc.HasValue
                ? DateTime.UtcNow - cluster.IndexStartedUtc.Value : TimeSpan.Zero;
            if (indexeGecen < TimeSpan.Zero) indexeGecen = TimeSpan.Zero;
            var gecenText = FormatDayHourMinute(indexeGecen);
            // All parts completed shows zero remaining; TotalParts > 0 keeps an empty cluster (0
            // of 0) from counting as done.
            if (cluster.TotalParts > 0 && cluster.CompletedParts >= cluster.TotalParts)
            {
                OverallEtaText = Loc.F("BaseIndexing_ClusterEtaFormat",
                    gecenText, FormatDayHourMinute(TimeSpan.Zero));
                return;
            }

            double? estimate = null;
            if (cluster.EstimatedFinish.HasValue)
            {
                // EstimatedFinish is treated as remaining time as of ComputedUtc, so the time
                // since then is subtracted: 30 min computed 10 min ago gives 20 min, floored at
                // zero. A default ComputedUtc subtracts nothing.
                var tazelik = cluster.ComputedUtc == default
                    ? TimeSpan.Zero : DateTime.UtcNow - cluster.ComputedUtc;
                estimate = Math.Max(0, (cluster.EstimatedFinish.Value - tazelik).TotalSeconds);
            }

            // The "cluster" key keeps this state apart from the "update" key used by the sharded
            // update path.
            var kalan = _overallEta.FromEstimate("cluster", estimate);
            OverallEtaText = kalan == null
                ? Loc.F("BaseIndexing_ClusterEtaPending", gecenText)
                : Loc.F("BaseIndexing_ClusterEtaFormat",
                    gecenText, FormatDayHourMinute(kalan.Value));
        }

        private static string FormatDuration(TimeSpan ts)
        {
            // Negative spans show as zero; from 24 hours on, whole days come first, so 26 h 5 min
            // 3 s becomes 1, the day suffix, then 02:05:03.
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            return ts.TotalHours >= 24d
                ? $"{(int)ts.TotalDays}{Loc.T("Common_DayShort")} {ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}"
                : ts.ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Gün/saat/dakika biçimi; sıfır birimler atlanır, hiçbiri yoksa dakika yazılır.
        /// </summary>
        private static string FormatDayHourMinute(TimeSpan ts)
        {
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            var result = "";
            // Zero units are skipped and seconds are dropped: 1 day 0 h 5 min gives days and
            // minutes only, and 45 s gives a single zero-minute entry.
            if (ts.Days > 0) result += Loc.F("BaseIndexing_EtaDays", ts.Days) + " ";
            if (ts.Hours > 0) result += Loc.F("BaseIndexing_EtaHours", ts.Hours) + " ";
            if (ts.Minutes > 0 || result.Length == 0) result += Loc.F("BaseIndexing_EtaMinutes", ts.Minutes);
            return result.TrimEnd();
        }

        protected void StopProgressTimer()
        {
            _progressTimer?.Dispose();
            // Clearing the field makes a later Stop or Start skip the already disposed timer.
            _progressTimer = null;
        }

        protected void CancelIndexing()
        {
            // The window is not closed here; closing follows from ApplyJobState once the job
            // reports IsFinished.
            if (_job != null)
                _jobService.CancelByUser(_job);
        }

        /// <summary>Bağlanan Job (viewmodel dışından da sorgulanabilsin).</summary>
        public IndexingJob? CurrentJob => _job;

        /// <summary>Pencereyi viewmodel'e bağlar; timer + Job olaylarıyla dinlenir.</summary>
        protected void AttachToJob(IndexingJob job)
        {
            // Detaching first unsubscribes any earlier job and stops its timer, so one view model
            // listens to at most one job.
            DetachFromJob();
            _partEta.Reset(); // yeni iş — eski tempo sıfırlanır
            _overallEta.Reset();
            _job = job;
            job.Changed += OnJobChanged;
            IsBusy = true;
            IsIndeterminate = true;
            StatusMessage = job.StatusMessage;
            StartProgressTimer();
            // Called directly, so a job that is already finished when attached completes the
            // window at once.
            ApplyJobState(job);
        }

        public void DetachFromJob()
        {
            // _job is kept after detaching, so CurrentJob and CancelCommand still see it.
            if (_job != null)
                _job.Changed -= OnJobChanged;
            StopProgressTimer();
        }

        private void OnJobChanged(IndexingJob job)
        {
            // The update is queued onto the UI dispatcher; with no Application the event is
            // dropped.
            Application.Current?.Dispatcher.InvokeAsync(() => ApplyJobState(job));
        }

        private void ApplyJobState(IndexingJob job)
        {
            if (!ReferenceEquals(job, _job)) return; // detach edilmiş job'un gecikmiş olayı

            // Durum ve aktüel dosya doğrudan Job'dan alınır.
            StatusMessage = job.StatusMessage;
            CurrentFile = job.CurrentFile;
            // IsBusy is true only until the first finished state is handled, so this block runs
            // once per attach, and the job is marked as shown before OnJobCompleted runs.
            if (job.IsFinished && IsBusy)
            {
                job.CompletionShownInWindow = true;
                IsBusy = false;
                StopProgressTimer();
                OperationSucceeded = job.State == IndexingJobState.Succeeded;
                OnJobCompleted(job);
            }

            // Makes WPF re-evaluate CanExecute, so Cancel disables once cancellation is requested
            // or the job ends.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// İş bitince çağrılır: hata varsa gösterilir, pencere iş sonucuyla kapatılır.
        /// </summary>
        protected virtual void OnJobCompleted(IndexingJob job)
        {
            // An error dialog appears only for a failed job with a message; the close result is
            // true only for Succeeded, so every other finished state closes with false.
            if (job.State == IndexingJobState.Failed && !string.IsNullOrEmpty(job.ErrorMessage))
                ThemedMessageBox.Show(job.ErrorMessage,
                    job.Kind == IndexingJobKind.Create ? Loc.T("BaseIndexing_CreateErrorTitle") : Loc.T("BaseIndexing_UpdateErrorTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);

            RequestClose?.Invoke(job.State == IndexingJobState.Succeeded);
        }

        protected virtual void CloseWindow()
        {
            // User close reports false and neither cancels nor detaches the job here.
            RequestClose?.Invoke(false);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers here pass nameof explicitly; CallerMemberName fills the name only when called
        /// with no argument from inside a property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
