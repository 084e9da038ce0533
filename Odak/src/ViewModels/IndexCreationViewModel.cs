/*
 * A view model drives a three-step wizard for creating an index: the general step (name, target
 * folder, source folders and extensions), the content settings step (OCR and ASR) and a read-only
 * summary. The constructor seeds a default target folder, a free numbered name and the recommended
 * extensions. "Next" validates the current step before advancing, and entering the last step fills
 * the summary properties. Starting checks everything again: it makes the name unique, rejects
 * sources inside the target, refuses a non-replaceable unfinished job for the same folder, asks
 * before using a non-empty folder, creates the folder, then enqueues a job and attaches to it.
 * AttachExisting loads a queued job's settings back into the wizard instead, and completion is
 * reported through IndexingCompletedCallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Odak.Indexing;
using Odak.Indexing.Extraction;
using Odak.Localization;
using Odak.Models;
using Odak.UI;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Odak.ViewModels
{
    /// <summary>
    /// IsBusy, StatusMessage, the selected OCR and ASR settings, _selectedExtensions, _jobService
    /// and AttachToJob are used here but declared in the base class.
    /// </summary>
    public class IndexCreationViewModel : BaseIndexingViewModel
    {
        /// <summary>
        /// Holds 0 to 2; it changes only through the CurrentStep setter, which clamps the value.
        /// </summary>
        private int _currentStep;

        /// <summary>
        /// AddSource stores normalized, non-overlapping paths, but AttachExisting copies a job's
        /// paths exactly as they were saved.
        /// </summary>
        public ObservableCollection<string> SourcePaths { get; } = new ObservableCollection<string>();
        /// <summary>
        /// IndexPath is the parent folder; the index itself lives in IndexPath combined with
        /// IndexName.
        /// </summary>
        private string _indexRoot = "";
        private string _indexPath = "";
        private string _indexName = "";

        /// <summary>
        /// The four summary strings are filled only by BuildSummary, when the wizard enters the
        /// summary step.
        /// </summary>
        private string _summaryLocation = "";
        private string _summaryContent = "";
        private string _summaryOcr = "";
        private string _summaryAsr = "";

        public IndexCreationViewModel(IIndexService indexService, IndexSettingsService settingsService, ILogger<IndexCreationViewModel> logger)
            : base(indexService, settingsService, logger)
        {
            // IndexPath must be set before the default name is generated, because the availability
            // check looks for a folder of that name under IndexPath.
            IndexRoot = App.DefaultIndexRoot;
            IndexPath = IndexRoot;
            IndexName = GenerateDefaultIndexName();

            AddSourceCommand = new RelayCommand(_ => AddSource());
            RemoveSourceCommand = new RelayCommand(RemoveSource);
            BrowseIndexCommand = new RelayCommand(_ => BrowseIndex());
            StartIndexCommand = new AsyncRelayCommand(_ => StartIndexAsync());
            NextStepCommand = new RelayCommand(_ => GoNextStep());
            // Back is ignored while busy; at step 0 the decrement is clamped back to 0, so nothing
            // changes.
            PreviousStepCommand = new RelayCommand(_ => { if (!IsBusy) CurrentStep--; });

            SelectedOcrSettings = OcrSettings.CreateDefaultForIndex();
            SelectedAsrSettings = AsrSettings.CreateDefaultForIndex();

            // Default selection is the union of every recommended group's extensions with
            // duplicates removed.
            _selectedExtensions = FileProcessor.RecommendedGroup.SelectMany(g => g.Value).Distinct().ToList();
            UpdateSelectedExtensionsSummary();
            InitOcrAsrFileTypes();
        }

        /// <summary>Varsayılan indeks adı (numaralı biçim: 1, 2, ...):
        /// ad veya hedef klasör kayıtlı değilken ilk uygun numara.</summary>
        private string GenerateDefaultIndexName()
        {
            // The counter post-increments, so if the names for 1 and 2 are registered or already
            // exist as folders, the loop returns the name built from 3. The loop has no upper
            // bound and ends only when a free name is found.
            var n = 1;
            string candidate;
            do { candidate = Loc.F("IndexCreation_DefaultNameFormat", n++); }
            while (!IsIndexNameAvailable(candidate));
            return candidate;
        }

        private bool IsIndexNameAvailable(string name, bool folderTakesName = true)
        {
            // A name is taken if any registered index uses it, compared case-insensitively. For the
            // generated default name a folder of that name under the target takes it too; a typed
            // name keeps its existing folder, about which the start step warns if it is not empty.
            if (_settingsService.Indexes.Any(i => string.Equals(i.Name, name, System.StringComparison.OrdinalIgnoreCase)))
                return false;
            // A typed name is checked only against registered indexes.
            if (!folderTakesName)
                return true;
            try
            {
                // The folder is looked for under IndexPath, or under IndexRoot when IndexPath is
                // blank. An exception while building or checking the path is swallowed and the
                // name counts as free.
                if (Directory.Exists(Path.Combine(string.IsNullOrWhiteSpace(IndexPath) ? IndexRoot : IndexPath, name)))
                    return false;
            }
            catch
            {
            }
            return true;
        }

        /// <summary>Verilen (yazılmış) ad; "1", "2", ... ekiyle çakışmayacak
        /// bir varyasyona dönüşür.</summary>
        private string EnsureUniqueIndexName(string requested)
        {
            // Null becomes empty and surrounding spaces are dropped; an empty result falls back to
            // the localized base name.
            requested = (requested ?? string.Empty).Trim();
            if (requested.Length == 0)
                requested = Loc.T("IndexCreation_DefaultNameBase");
            if (IsIndexNameAvailable(requested, folderTakesName: false))
                return requested;
            // The number is appended without a separator: if "Docs" is taken the candidates are
            // "Docs1", "Docs2" up to "Docs999". If all are taken, the timestamped name is returned
            // without being checked.
            for (int i = 1; i < 1000; i++)
            {
                var candidate = $"{requested}{i}";
                if (IsIndexNameAvailable(candidate, folderTakesName: false))
                    return candidate;
            }
            return $"{requested}_{System.DateTime.Now:yyyyMMddHHmmss}";
        }

        private void AddSource()
        {
            // Birden çok klasör seçilebilir; her biri sırayla eklenir. Listede zaten olan
            // ya da eklenmiş bir klasörün altında kalan klasörler atlanır.
            var dialog = new OpenFolderDialog { Title = Loc.T("IndexCreation_SelectSourceFolderTitle"), Multiselect = true };
            // The dialog opens in the parent of the most recently added source. Trailing
            // separators are trimmed first so that "D:\Data\Photos\" yields "D:\Data" and not
            // "D:\Data\Photos".
            var lastFolder = SourcePaths.LastOrDefault();
            if (!string.IsNullOrEmpty(lastFolder))
            {
                try
                {
                    var dir = Path.GetDirectoryName(lastFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        dialog.InitialDirectory = dir;
                }
                catch { }
            }

            if (dialog.ShowDialog() != true)
                return;

            var notes = new List<string>();
            foreach (var chosen in dialog.FolderNames)
            {
                if (string.IsNullOrWhiteSpace(chosen))
                    continue;
                var picked = NormalizePath(chosen);

                // Exact duplicates are compared after normalization and without regard to case.
                if (SourcePaths.Any(p => NormalizePath(p).Equals(picked, System.StringComparison.OrdinalIgnoreCase)))
                {
                    notes.Add(Loc.F("IndexCreation_AlreadyInListFormat", picked));
                    continue;
                }

                // A folder that lies under a listed source is skipped, because that source already
                // covers it.
                var existingParent = SourcePaths.FirstOrDefault(p => IsUnder(picked, NormalizePath(p)));
                if (existingParent != null)
                {
                    notes.Add(Loc.F("IndexCreation_AlreadyCoveredFormat", picked, existingParent));
                    continue;
                }

                // The reverse case: listed sources under the picked folder are replaced by it. For
                // example, with "D:\Data\A" and "D:\Data\B" listed, picking "D:\Data" removes
                // both, adds "D:\Data" and reports a count of 2.
                var covered = SourcePaths.Where(p => IsUnder(NormalizePath(p), picked)).ToList();
                foreach (var sub in covered)
                    SourcePaths.Remove(sub);

                SourcePaths.Add(picked);

                // This message is set per picked folder, and the note message below replaces it
                // when any folder was skipped.
                if (covered.Count > 0)
                    StatusMessage = Loc.F("IndexCreation_SubfoldersRemovedFormat", covered.Count);
            }

            if (notes.Count > 0)
                StatusMessage = Loc.T("IndexCreation_NotAdded") + string.Join(" • ", notes);
        }

        /// <summary>Mutlak, nokta segmentsiz ve (kök hariç) sondaki ayraçsız yol.</summary>
        private static string NormalizePath(string path)
        {
            // GetFullPath makes the path absolute and resolves "." and ".." segments; if it
            // throws, the trimmed raw text is used instead.
            try { return TrimKeepRoot(Path.GetFullPath(path)); }
            catch { return TrimKeepRoot(path.Trim()); }
        }

        private static string TrimKeepRoot(string path)
        {
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A path made only of separators is returned unchanged rather than emptied.
            if (trimmed.Length == 0) return path;
            // "C:" alone would mean the current folder on that drive, so the separator is put
            // back: "C:\\" trims to "C:" and returns "C:\".
            if (trimmed.Length == 2 && trimmed[1] == ':') return trimmed + Path.DirectorySeparatorChar; // sürücü kökü: "C:\"
            return trimmed;
        }

        private static bool IsUnder(string child, string parent)
        {
            // The prefix ends in a separator, so "D:\Data2" is not treated as lying under
            // "D:\Data".
            var prefix = parent.EndsWith(Path.DirectorySeparatorChar) ? parent : parent + Path.DirectorySeparatorChar;
            // The strict length check means a folder is never under itself.
            return child.Length > prefix.Length && child.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
        }

        private void RemoveSource(object parameter)
        {
            if (parameter is string path)
            {
                // The removal matches the bound string exactly.
                SourcePaths.Remove(path);
            }
        }

        public string IndexRoot
        {
            get => _indexRoot;
            set { _indexRoot = value; OnPropertyChanged(nameof(IndexRoot)); }
        }

        public string IndexPath
        {
            get => _indexPath;
            set { _indexPath = value; OnPropertyChanged(nameof(IndexPath)); }
        }

        public string IndexName
        {
            get => _indexName;
            set { _indexName = value; OnPropertyChanged(nameof(IndexName)); }
        }

        public ICommand AddSourceCommand { get; }
        public ICommand RemoveSourceCommand { get; }
        public ICommand BrowseIndexCommand { get; }
        public ICommand StartIndexCommand { get; }
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }

        // ---- Sihirbaz adımları ------------------------------------------------

        /// <summary>Sihirbazın aktif adımı: 0 = Genel, 1 = Ayarlar, 2 = Özet.</summary>
        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                // Out-of-range values are clamped, and setting the current step again raises no
                // notifications.
                var v = System.Math.Clamp(value, 0, 2);
                if (_currentStep == v) return;
                _currentStep = v;
                // The summary is built before the notifications so the summary view shows fresh
                // values as soon as it appears.
                if (v == 2)
                    BuildSummary();
                OnPropertyChanged(nameof(CurrentStep));
                OnPropertyChanged(nameof(IsGeneralStep));
                OnPropertyChanged(nameof(IsSettingsStep));
                OnPropertyChanged(nameof(IsSummaryStep));
                OnPropertyChanged(nameof(ShowBack));
                OnPropertyChanged(nameof(ShowNext));
            }
        }

        /// <summary>
        /// These flags are derived from _currentStep, so the setter must raise change notifications
        /// for all of them along with CurrentStep.
        /// </summary>
        public bool IsGeneralStep => _currentStep == 0;
        public bool IsSettingsStep => _currentStep == 1;
        public bool IsSummaryStep => _currentStep == 2;
        public bool ShowBack => _currentStep > 0;
        public bool ShowNext => _currentStep < 2;

        public string SummaryLocation
        {
            get => _summaryLocation;
            private set { _summaryLocation = value; OnPropertyChanged(nameof(SummaryLocation)); }
        }

        public string SummaryContent
        {
            get => _summaryContent;
            private set { _summaryContent = value; OnPropertyChanged(nameof(SummaryContent)); }
        }

        public string SummaryOcr
        {
            get => _summaryOcr;
            private set { _summaryOcr = value; OnPropertyChanged(nameof(SummaryOcr)); }
        }

        public string SummaryAsr
        {
            get => _summaryAsr;
            private set { _summaryAsr = value; OnPropertyChanged(nameof(SummaryAsr)); }
        }

        /// <summary>Sihirbazda "İleri": aktif adımın ayarları doğrulanır; hata varsa
        /// mesaj kutusunda gösterilir ve sihirbaz adımda kalır.</summary>
        private void GoNextStep()
        {
            if (IsBusy) return;

            // Step 0 uses the general checks, and any other step uses the settings checks.
            var errors = _currentStep == 0
                ? ValidateGeneralStep()
                : ValidateSettingsStep();
            if (errors.Count > 0)
            {
                ThemedMessageBox.Show(string.Join("\n", errors), Loc.T("Common_InvalidSettingsTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Advancing goes through the setter, which builds the summary when the step reaches 2.
            CurrentStep++;
        }

        /// <summary>1. adım: Dizin Adı + hedef yol + kaynaklar + uzantı seçimi.</summary>
        private List<string> ValidateGeneralStep()
        {
            var errors = new List<string>();
            var name = (IndexName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                errors.Add(Loc.T("Validation_IndexNameEmpty"));
            }
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                errors.Add(Loc.T("IndexWizard_InvalidName"));
            }

            // Only blankness is checked here; a missing target folder is created later when
            // indexing starts.
            if (string.IsNullOrWhiteSpace(IndexPath))
            {
                errors.Add(Loc.T("Validation_IndexPathEmpty"));
            }

            if (SourcePaths.Count == 0)
            {
                errors.Add(Loc.T("Validation_NoSourceFolder"));
            }
            else
            {
                foreach (var source in SourcePaths)
                {
                    // A source passes if it exists as either a folder or a file.
                    if (!Directory.Exists(source) && !File.Exists(source))
                        errors.Add(Loc.F("Validation_SourceNotFoundFormat", source));
                }
            }

            if (_selectedExtensions.Count == 0)
            {
                errors.Add(Loc.T("Validation_NoExtension"));
            }

            return errors;
        }

        /// <summary>2. adım: içerik indeksleme açıksa OCR ve ASR seçimleri doğrulanır.</summary>
        private List<string> ValidateSettingsStep()
        {
            var errors = new List<string>();
            // When content indexing is off, OCR and ASR choices are not checked at all.
            if (!SelectedOcrSettings.IndexContent)
            {
                return errors;
            }

            if (SelectedOcrSettings.IsEnabled && IsOcrAvailable)
            {
                // The missing-type error is raised only when some file types are offered and none
                // is ticked.
                if (OcrFileTypes.Count > 0 && !OcrFileTypes.Any(f => f.IsSelected))
                    errors.Add(Loc.T("IndexWizard_OcrNoTypes"));

                if (!SelectedOcrSettings.Validate(out var ocrErrors))
                    errors.AddRange(ocrErrors);
            }

            if (SelectedAsrSettings.IsEnabled && IsAsrAvailable && AsrFileTypes.Count > 0 &&
                !AsrFileTypes.Any(f => f.IsSelected))
            {
                errors.Add(Loc.T("IndexWizard_AsrNoTypes"));
            }

            return errors;
        }

        /// <summary>3. adım: seçimlerin sade özeti ("Tam yol" = hedef klasör ⧺ Dizin
        /// Adı, ham kaynak yollar yerine).</summary>
        private void BuildSummary()
        {
            var name = (IndexName ?? string.Empty).Trim();
            // The name is trimmed only for display; IndexName itself is rewritten when indexing
            // starts.
            SummaryLocation = string.IsNullOrWhiteSpace(IndexPath)
                ? "-"
                : Path.Combine(IndexPath, name);

            var contentOn = SelectedOcrSettings.IndexContent;
            SummaryContent = contentOn ? Loc.T("IndexWizard_On") : Loc.T("IndexWizard_Off");
            SummaryOcr = contentOn && SelectedOcrSettings.IsEnabled && IsOcrAvailable
                ? Loc.F("IndexWizard_FeatureOnFormat",
                    string.Join(", ", SelectedOcrSettings.Extensions),
                    AsrLanguageOption.NameOf(SelectedOcrSettings.Language))
                : Loc.T("IndexWizard_Off");
            SummaryAsr = contentOn && SelectedAsrSettings.IsEnabled && IsAsrAvailable
                ? Loc.F("IndexWizard_FeatureOnFormat",
                    string.Join(", ", SelectedAsrSettings.Extensions),
                    AsrLanguageOption.NameOf(SelectedAsrSettings.Language))
                : Loc.T("IndexWizard_Off");
        }

        /// <summary>Bağlı iş tamamlandığında çağrılır:
        /// <c>true</c> = iş başarıyla bitti; <c>false</c> = başarısız oldu ya da iptal edildi.</summary>
        public Action<bool> IndexingCompletedCallback { get; set; }

        private void BrowseIndex()
        {
            var dialog = new OpenFolderDialog { Title = Loc.T("IndexCreation_SelectIndexLocationTitle"), Multiselect = false };
            // The dialog opens at the current target if that folder exists.
            if (Directory.Exists(IndexPath))
                dialog.InitialDirectory = IndexPath;
            if (dialog.ShowDialog() != true) return;
            IndexPath = dialog.FolderName;
        }

        /// <summary>Yolu tam yola çevirir ve sonuna tek bir dizin ayracı ekler;
        /// önek karşılaştırmasında kullanılır. Başarısız olursa null döner.</summary>
        private static string TryFullDirPrefix(string path)
        {
            // Trailing separators are trimmed and one is appended, so "D:\Idx\" and "D:\Idx" both
            // become "D:\Idx\" and a prefix test matches whole folder names.
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; }
            catch { return null; }
        }

        /// <summary>Seçili ayarlarla indeks tanımını doğrular, hedef klasörü hazırlar ve
        /// oluşturma işini kuyruğa verir.</summary>
        private Task StartIndexAsync()
        {
            // A repeated start while a job is attached does nothing.
            if (IsBusy) return Task.CompletedTask;

            StatusMessage = Loc.T("IndexCreation_Validating");

            // If no extension is selected, the recommended set is used instead.
            var extensions = _selectedExtensions.Count > 0
                ? _selectedExtensions.ToList()
                : FileProcessor.RecommendedGroup.SelectMany(g => g.Value).Distinct().ToList();

            ApplyContentSelection();

            // The unique name is written back so the UI shows the name actually used. Folders do
            // not count here, so an existing folder of that name is handled by the non-empty
            // prompt below.
            IndexName = EnsureUniqueIndexName(IndexName);
            var indexPath = Path.Combine(IndexPath, IndexName);
            var sourcePaths = SourcePaths.ToList();

            // Kaynak klasör hedef dizinin içinde (ya da onunla aynı) olamaz.
            var targetPrefix = TryFullDirPrefix(indexPath);
            // Example: target "D:\Idx\Docs" gives the prefix "D:\Idx\Docs\"; a source
            // "D:\Idx\Docs\In" starts with it and is rejected, while "D:\Idx" does not. If the
            // target prefix cannot be computed, this check is skipped.
            var insideSource = targetPrefix == null ? null
                : sourcePaths.FirstOrDefault(s => TryFullDirPrefix(s)?.StartsWith(targetPrefix,
                    System.StringComparison.OrdinalIgnoreCase) ?? false);
            if (insideSource != null)
            {
                StatusMessage = Loc.T("Common_InvalidSettings");
                ThemedMessageBox.Show(Loc.F("IndexCreation_SourceInsideIndexFormat", insideSource),
                    Loc.T("Common_InvalidSettingsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return Task.CompletedTask;
            }

            // Kaydedilecek tanım bütün olarak doğrulanır.
            var indexDef = new IndexDefinition
            {
                Name = IndexName,
                IndexPath = indexPath,
                SourcePaths = sourcePaths,
                Extensions = extensions,
                AsrSettings = SelectedAsrSettings,
                OcrSettings = SelectedOcrSettings,
            };
            // The definition is built only to run its Validate; the job below is built separately.
            if (!indexDef.Validate(out var errors))
            {
                StatusMessage = Loc.T("Common_InvalidSettings");
                ThemedMessageBox.Show(string.Join("\n", errors),
                    Loc.T("Common_InvalidSettingsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return Task.CompletedTask;
            }

            // Aynı hedef için yerine konamayan, bitmemiş bir iş varsa yenisi başlatılmaz.
            var existingJob = _jobService.FindUnfinishedJob(indexPath);
            // An unfinished job marked replaceable does not block a new one.
            if (existingJob != null && !existingJob.IsReplaceable)
            {
                StatusMessage = Loc.T("IndexCreation_JobExists");
                ThemedMessageBox.Show(Loc.T("IndexCreation_JobExistsMessage"),
                    Loc.T("IndexCreation_JobExistsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return Task.CompletedTask;
            }

            // Hedef klasör boş değilse kullanıcıya sorulur.
            var folderHadContent = false;
            // A folder whose contents cannot be read is treated as empty.
            try { folderHadContent = Directory.Exists(indexPath) &&
                    Directory.EnumerateFileSystemEntries(indexPath).Any(); }
            catch { /* içerik okunamadı → uyarısız devam */ }

            // The default button is No, and any answer other than Yes cancels.
            if (folderHadContent &&
                ThemedMessageBox.Show(Loc.F("IndexCreation_FolderNotEmptyMessage", indexPath),
                    Loc.T("IndexCreation_FolderNotEmptyTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                StatusMessage = Loc.T("Common_OperationCanceled");
                return Task.CompletedTask;
            }

            try
            {
                // CreateDirectory also succeeds when the folder already exists; a failure is
                // logged and nothing is enqueued.
                Directory.CreateDirectory(indexPath);
            }
            catch (System.Exception ex)
            {
                StatusMessage = Loc.F("IndexCreation_FolderCreateFailedFormat", ex.Message);
                _logger.LogError(ex, "İndeks klasörü oluşturulamadı: {Path}", indexPath);
                return Task.CompletedTask;
            }

            // The job receives Clone() results rather than the settings objects the wizard keeps
            // editing, and FolderHadContent records the user's answer to the non-empty prompt.
            var job = new IndexingJob
            {
                Kind = IndexingJobKind.Create,
                IndexName = IndexName,
                IndexPath = indexPath,
                SourcePaths = sourcePaths,
                Extensions = extensions,
                OcrSettings = SelectedOcrSettings.Clone(),
                AsrSettings = SelectedAsrSettings.Clone(),
                FolderHadContent = folderHadContent,
            };

            // The job returned by Enqueue, not the local instance, is the one attached.
            AttachToJob(_jobService.Enqueue(job));
            return Task.CompletedTask;
        }

        /// <summary>Mevcut bir işe bağlar: ayarları gösterir ve özet adımına geçer.
        /// Hiçbir şey yeniden başlatılmaz.</summary>
        public void AttachExisting(IndexingJob job)
        {
            IndexName = job.IndexName;
            // job.IndexPath already includes the index name, so its parent becomes the target
            // folder; a root path with no parent is kept as it is.
            IndexPath = Path.GetDirectoryName(job.IndexPath) ?? job.IndexPath;
            SourcePaths.Clear();
            foreach (var source in job.SourcePaths)
                SourcePaths.Add(source);
            // Clones again keep the wizard's later edits apart from the job's own settings
            // objects.
            SelectedOcrSettings = job.OcrSettings.Clone();
            SelectedAsrSettings = job.AsrSettings.Clone();
            _selectedExtensions = job.Extensions.ToList();
            UpdateSelectedExtensionsSummary();
            InitOcrAsrFileTypes();
            AttachToJob(job);
            // The step setter builds the summary from the values just loaded; if the wizard is
            // already at step 2, the setter returns early and the summary is not rebuilt.
            CurrentStep = 2; // Özet
        }

        protected override void OnJobCompleted(IndexingJob job)
        {
            // The callback runs before the base handling and gets true only for the Succeeded
            // state, so a failed or cancelled job reports false.
            IndexingCompletedCallback?.Invoke(job.State == IndexingJobState.Succeeded);
            base.OnJobCompleted(job);
        }
    }
}
