/*
 * Drives a three-step wizard that edits the source folders, file types and OCR/ASR settings of an
 * existing index and then queues an update job for it. The constructor seeds its state from the
 * index's shared shard manifest when one can be read, and from the local index definition
 * otherwise. The original sources are recorded so that later edits must still keep at least one of
 * them. Moving between steps runs that step's validation. Reaching step 2 builds the summary text.
 * Starting an update checks the settings and asks before an analyzer upgrade, then either attaches
 * to an unfinished job or enqueues a new one. Aborting asks the job service whether the update can
 * be aborted, then aborts it and closes the wizard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Odak;
using Odak.Indexing;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;
using Odak.UI;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;

namespace Odak.ViewModels
{
    /// <summary>
    /// Mevcut bir indeksi güncelleyen sihirbaz: genel adım (kaynak klasörler ve dosya türleri),
    /// ayarlar adımı (OCR/ASR) ve özet adımı.
    /// </summary>
    public class IndexUpdateViewModel : BaseIndexingViewModel
    {
        /// <summary>
        /// The definition of the index being updated. It supplies the name, path and local
        /// settings, and it becomes the job's target index.
        /// </summary>
        private readonly IndexDefinition _indexToUpdate;
        /// <summary>
        /// Normalized source paths as they were when the wizard opened. HasOriginalSource compares
        /// against this list, so it must be filled only after SourcePaths has been seeded.
        /// </summary>
        private readonly List<string> _originalSources;
        /// <summary>
        /// True while AbortUpdateAsync is running. It blocks a new start, a second abort and the
        /// abort command's CanExecute, and it is reset in that method's finally block.
        /// </summary>
        private bool _abortInProgress;
        /// <summary>
        /// Current wizard step, 0 = general, 1 = settings, 2 = summary. It is written only through
        /// the CurrentStep setter, which clamps the value.
        /// </summary>
        private int _currentStep;

        /// <summary>Güncellenen indeksin adı; değiştirilemez.</summary>
        public string IndexName { get; }

        /// <summary>Adlandırması sabit: indeksin bulunduğu depolama alanı.</summary>
        public string IndexPath { get; }

        /// <summary>Taranacak kaynak klasörler.</summary>
        public System.Collections.ObjectModel.ObservableCollection<string> SourcePaths { get; }
            = new System.Collections.ObjectModel.ObservableCollection<string>();

        // Sihirbaz özeti: değerler kullanıcı son adıma gelince üretilir.
        private string _summaryLocation = "";
        private string _summaryContent = "";
        private string _summaryOcr = "";
        private string _summaryAsr = "";

        /// <summary>
        /// The order matters: the manifest is loaded before sources, settings and extensions are
        /// seeded, because each of them prefers the manifest's value.
        /// </summary>
        public IndexUpdateViewModel(IIndexService indexService, IndexSettingsService settingsService, IndexDefinition indexToUpdate, ILogger<IndexUpdateViewModel> logger)
            : base(indexService, settingsService, logger)
        {
            // A null definition is rejected at once, because every later step reads from it.
            _indexToUpdate = indexToUpdate ?? throw new ArgumentNullException(nameof(indexToUpdate));

            IndexName = _indexToUpdate.Name;
            // A missing index path becomes an empty string. LoadSharedManifest then returns null,
            // and the summary shows "-".
            IndexPath = _indexToUpdate.IndexPath ?? string.Empty;

            // Paylaşılan manifest varsa mevcut verinin ayarları oradan okunur.
            ShardManifest? sharedManifest = LoadSharedManifest(IndexPath);

            // Kaynak klasörler ve dosya türleri paylaşılan manifestten okunur, böylece makineler
            // arasında ekran geçmişi birbirinden farklı olmaz.
            var sourceCollection = sharedManifest?.SourcePaths;
            // The manifest list is used only when it is non-null and non-empty. A manifest with
            // zero sources falls back to the definition's list.
            foreach (string source in sourceCollection != null && sourceCollection.Count > 0
                ? sourceCollection
                : _indexToUpdate.SourcePaths)
            {
                SourcePaths.Add(source);
            }

            // The snapshot is taken after seeding. For example, a seeded "C:\Data\" is stored as
            // "C:\Data".
            _originalSources = SourcePaths.Select(NormalizePath).ToList();

            // Mevcut OCR/ASR ayarları kopya olarak yüklenir.
            SelectedOcrSettings = (sharedManifest?.OcrSettings ?? indexToUpdate.OcrSettings)?.Clone()
                                  ?? OcrSettings.CreateDefaultForIndex();
            // The manifest's settings win over the definition's. If both are null, the index
            // defaults are used. Each found object is replaced by its Clone() result, so wizard
            // edits act on that returned object.
            SelectedAsrSettings = (sharedManifest?.AsrSettings ?? indexToUpdate.AsrSettings)?.Clone()
                                  ?? AsrSettings.CreateDefaultForIndex();
            // GPU/model yolu makineye özeldir, paylaşılan manifestte tutulmaz.
            if (sharedManifest != null && indexToUpdate.AsrSettings != null)
            {
                // These two values are copied only when a manifest supplied the rest of the ASR
                // settings and the local definition has ASR settings to copy from.
                SelectedAsrSettings.UseGpu = indexToUpdate.AsrSettings.UseGpu;
                SelectedAsrSettings.ModelPath = indexToUpdate.AsrSettings.ModelPath;
            }

            // ToList gives the wizard its own list, so adding or removing extensions does not
            // change the manifest's or the definition's list.
            _selectedExtensions = (sharedManifest?.Extensions != null && sharedManifest.Extensions.Count > 0
                ? sharedManifest.Extensions
                : _indexToUpdate.Extensions ?? new List<string>()).ToList();
            UpdateSelectedExtensionsSummary();

            // File-type lists for OCR and ASR are built here. ValidateSettingsStep inspects them
            // when the user leaves step 1.
            InitOcrAsrFileTypes();

            // The start command has no CanExecute. StartUpdateAsync ignores the call itself while
            // busy or aborting.
            StartUpdateCommand = new AsyncRelayCommand(_ => StartUpdateAsync());
            // Abort is offered only while a job is attached, not finished, has no cancellation
            // requested, and no abort is already running.
            AbortUpdateCommand = new AsyncRelayCommand(
                _ => AbortUpdateAsync(),
                _ => _job is { IsFinished: false, IsCancellationRequested: false } && !_abortInProgress);
            NextStepCommand = new RelayCommand(_ => GoNextStep());
            // Going back is ignored while busy. The setter clamps the step, so going back from
            // step 0 has no effect.
            PreviousStepCommand = new RelayCommand(_ => { if (!IsBusy) CurrentStep--; });
            AddSourceCommand = new RelayCommand(_ => AddSource());
            // The remove command is disabled when only one source is left, so the list cannot
            // become empty.
            RemoveSourceCommand = new RelayCommand(RemoveSource, _ => SourcePaths.Count > 1);

            // Bu indeks için bitmemiş bir iş varsa ekran o işe bağlanır ve özet adımına geçer.
            IndexingJob? unfinished = _jobService.FindUnfinishedJob(IndexPath);
            // A replaceable unfinished job does not block the wizard. Only a non-replaceable job
            // takes over the screen and jumps straight to the summary.
            if (unfinished != null && !unfinished.IsReplaceable)
            {
                AttachToJob(unfinished);
                CurrentStep = 2;
            }
        }

        public ICommand NextStepCommand { get; }
        public ICommand AbortUpdateCommand { get; }
        public ICommand PreviousStepCommand { get; }
        public ICommand AddSourceCommand { get; }
        public ICommand RemoveSourceCommand { get; }

        /// <summary>
        /// Adds folders chosen in a multi-select dialog. Duplicates and folders already covered by
        /// a listed folder are skipped. A new folder that covers listed folders replaces them.
        /// </summary>
        private void AddSource()
        {
            if (IsBusy) return;

            var dialog = new OpenFolderDialog
            {
                Title = Loc.T("IndexCreation_SelectSourceFolderTitle"),
                Multiselect = true
            };

            // The dialog opens in the parent of the last listed source. Separators are trimmed
            // first so the result is the parent: "C:\Data\" becomes "C:\Data", whose directory
            // name is "C:\".
            string lastSource = SourcePaths.LastOrDefault();
            if (!string.IsNullOrEmpty(lastSource))
            {
                try
                {
                    string? parent = Path.GetDirectoryName(lastSource.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                        dialog.InitialDirectory = parent;
                }
                catch
                {
                    // Geçersiz bir yol seçim kutusunun açılmasını engellemesin.
                }
            }

            // A cancelled or closed dialog leaves the list unchanged.
            if (dialog.ShowDialog() != true)
                return;

            var skipped = new List<string>();
            // SourcePaths is updated inside the loop, so folders picked together in one dialog are
            // also checked against each other.
            foreach (string selected in dialog.FolderNames)
            {
                if (string.IsNullOrWhiteSpace(selected)) continue;

                string path = NormalizePath(selected);
                // Duplicates are found after normalization and ignore case, so "c:\data\" matches
                // a listed "C:\Data".
                if (SourcePaths.Any(p => NormalizePath(p).Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    skipped.Add(Loc.F("IndexCreation_AlreadyInListFormat", path));
                    continue;
                }

                // Üst klasör eklendiyse altındakiler zaten taranır; alt klasör eklendiyse üstü taranmış olur.
                string? coveredBy = SourcePaths.FirstOrDefault(p => IsUnder(path, NormalizePath(p)));
                // Example: with "C:\Data" listed, choosing "C:\Data\A\B" is skipped because
                // "C:\Data" already covers it.
                if (coveredBy != null)
                {
                    skipped.Add(Loc.F("IndexCreation_AlreadyCoveredFormat", path, coveredBy));
                    continue;
                }

                // Example: with "C:\Data\A" and "C:\Data\B" listed, choosing "C:\Data" removes
                // both and adds "C:\Data".
                List<string> subsumed = SourcePaths.Where(p => IsUnder(NormalizePath(p), path)).ToList();
                foreach (string child in subsumed)
                    SourcePaths.Remove(child);

                SourcePaths.Add(path);
            }

            // All skipped folders are reported together in one message after the loop, not one by
            // one.
            if (skipped.Count > 0)
            {
                ThemedMessageBox.Show(
                    Loc.T("IndexCreation_NotAdded") + "\n" + string.Join("\n", skipped),
                    Loc.T("Common_InvalidSettingsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Removes one source. The removal is refused when the remaining list would contain no
        /// original source and no folder that covers one.
        /// </summary>
        private void RemoveSource(object parameter)
        {
            if (IsBusy || parameter is not string path || SourcePaths.Count <= 1) return;

            // The remaining list is computed first so the original-source rule can be checked
            // before anything is removed.
            List<string> remaining = SourcePaths
                .Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!HasOriginalSource(remaining))
            {
                ThemedMessageBox.Show(
                    Loc.T("IndexUpdate_KeepOriginalSourceMessage"),
                    Loc.T("Common_InvalidSettingsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            SourcePaths.Remove(path);
        }

        /// <summary>
        /// Returns true if any original source is itself in the list or lies under a listed folder.
        /// Example: original "C:\Data\Docs" is kept by "C:\Data" but not by "C:\Data\Docs\Sub".
        /// </summary>
        private bool HasOriginalSource(IEnumerable<string> sources)
        {
            var normalizedSources = sources.Select(NormalizePath).ToList();
            return _originalSources.Any(original => normalizedSources.Any(source =>
                source.Equals(original, StringComparison.OrdinalIgnoreCase) || IsUnder(original, source)));
        }

        /// <summary>
        /// Returns the shard manifest only for a non-empty path that has a sharded layout and a
        /// manifest that loads. A load failure or an exception is logged and yields null, which
        /// sends the constructor to the local definition.
        /// </summary>
        private ShardManifest? LoadSharedManifest(string indexPath)
        {
            try
            {
                if (string.IsNullOrEmpty(indexPath) || !ShardLayout.IsShardedIndex(indexPath))
                    return null;

                if (ShardManifestStore.TryLoad(indexPath, out ShardManifest? manifest, out string? error))
                    return manifest;

                _logger.LogWarning("İndeks manifesti okunamadı, yerel ayarlar kullanılıyor: {Path} {Error}", indexPath, error);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "İndeks manifesti okunamadı, yerel ayarlar kullanılıyor: {Path}", indexPath);
            }
            return null;
        }

        /// <summary>
        /// If canonicalization throws, the trimmed raw input is used instead. Comparisons still
        /// work on a path that cannot be canonicalized.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return TrimKeepRoot(ShardPath.ToCanonical(path));
            }
            catch
            {
                return TrimKeepRoot(path.Trim());
            }
        }

        /// <summary>
        /// Sondaki ayırıcıları siler; "D:\" gibi kök yolda ayırıcı korunur.
        /// </summary>
        private static string TrimKeepRoot(string path)
        {
            // Examples: "C:\Data\" gives "C:\Data", and "D:\" trims to "D:" and is then returned
            // as "D:\".
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0) return path;          // tamamı ayırıcıydı; dokunma.
            if (trimmed.Length == 2 && trimmed[1] == ':')  // "D:" göreli yoldur; "D:\" yapılır.
                return trimmed + Path.DirectorySeparatorChar;

            return trimmed;
        }

        /// <summary>
        /// child yolu parent klasörünün altında mı; adı aynı önekle başlayan kardeş klasörler sayılmaz.
        /// </summary>
        private static bool IsUnder(string child, string parent)
        {
            string withSep = parent.EndsWith(Path.DirectorySeparatorChar)
                ? parent
                : parent + Path.DirectorySeparatorChar;

            // The strict length check means a path is never under itself. Equal paths must be
            // tested separately, as ValidateGeneralStep does.
            return child.Length > withSep.Length && child.StartsWith(withSep, StringComparison.OrdinalIgnoreCase);
        }

        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                // Sihirbazın üç adımı vardır; aralık dışındaki değerler sınırlanır.
                int clamped = Math.Clamp(value, 0, 2);
                // Returning early on an unchanged value means setting step 2 again does not
                // rebuild the summary and raises no notifications.
                if (_currentStep == clamped) return;

                _currentStep = clamped;

                // The summary is built before the notifications, so the summary page shows current
                // values when it becomes visible.
                if (clamped == 2)
                    BuildSummary();

                OnPropertyChanged(nameof(CurrentStep));
                OnPropertyChanged(nameof(IsGeneralStep));
                OnPropertyChanged(nameof(IsSettingsStep));
                OnPropertyChanged(nameof(IsSummaryStep));
                OnPropertyChanged(nameof(ShowBack));
                OnPropertyChanged(nameof(ShowNext));
            }
        }

        public bool IsGeneralStep => _currentStep == 0;
        public bool IsSettingsStep => _currentStep == 1;
        public bool IsSummaryStep => _currentStep == 2;
        /// <summary>
        /// Back is hidden on the first step and Next on the last. On step 2 only the start or abort
        /// actions are left.
        /// </summary>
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

        /// <summary>
        /// Validates the step being left and advances only when it has no errors. Step 0 uses the
        /// general checks, and any other step uses the settings checks.
        /// </summary>
        private void GoNextStep()
        {
            if (IsBusy) return;

            var errors = _currentStep == 0 ? ValidateGeneralStep() : ValidateSettingsStep();
            if (errors.Count > 0)
            {
                ThemedMessageBox.Show(
                    string.Join("\n", errors),
                    Loc.T("Common_InvalidSettingsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Called on step 2, this would run the settings checks and then clamp back to 2, so
            // nothing changes.
            CurrentStep++;
        }

        /// <summary>
        /// Collects every general-step problem instead of stopping at the first, so the user sees
        /// them all at once.
        /// </summary>
        private List<string> ValidateGeneralStep()
        {
            var errors = new List<string>();

            if (SourcePaths.Count == 0)
            {
                errors.Add(Loc.T("Validation_NoSourceFolder"));
            }
            else
            {
                foreach (string path in SourcePaths)
                {
                    // Existence is tested on the path as listed. A path that exists as a file is
                    // also accepted.
                    if (!Directory.Exists(path) && !File.Exists(path))
                        errors.Add(Loc.F("Validation_SourceNotFoundFormat", path));
                }

                if (!HasOriginalSource(SourcePaths))
                    errors.Add(Loc.T("IndexUpdate_KeepOriginalSourceMessage"));

                // Sources equal to or inside the index folder are rejected. Example: with index
                // "D:\Idx", the source "D:\Idx\docs" fails. A source that contains the index
                // folder is not caught by this check.
                string normalizedIndexPath = NormalizePath(IndexPath);
                foreach (string path in SourcePaths)
                {
                    string normalizedSource = NormalizePath(path);
                    // Kaynak, indeksin kendi içindeyse indeks kendi içeriğini tarar.
                    if (normalizedSource.Equals(normalizedIndexPath, StringComparison.OrdinalIgnoreCase)
                        || IsUnder(normalizedSource, normalizedIndexPath))
                    {
                        errors.Add(Loc.F("IndexCreation_SourceInsideIndexFormat", path));
                    }
                }
            }

            // An empty extension list makes the general step invalid even when every source is
            // valid.
            if (_selectedExtensions == null || _selectedExtensions.Count == 0)
                errors.Add(Loc.T("Validation_NoExtension"));

            return errors;
        }

        private List<string> ValidateSettingsStep()
        {
            var errors = new List<string>();

            // When content indexing is off, OCR and ASR are not validated at all.
            if (!SelectedOcrSettings.IndexContent)
                return errors;

            if (SelectedOcrSettings.IsEnabled && IsOcrAvailable)
            {
                // The missing-type error appears only when OCR types exist and none is selected.
                // An empty type list raises no error.
                if (OcrFileTypes.Count > 0 && !OcrFileTypes.Any(f => f.IsSelected))
                    errors.Add(Loc.T("IndexWizard_OcrNoTypes"));
                if (!SelectedOcrSettings.Validate(out var ocrErrors))
                    errors.AddRange(ocrErrors);
            }

            if (SelectedAsrSettings.IsEnabled && IsAsrAvailable
                && AsrFileTypes.Count > 0 && !AsrFileTypes.Any(f => f.IsSelected))
            {
                errors.Add(Loc.T("IndexWizard_AsrNoTypes"));
            }

            return errors;
        }

        /// <summary>
        /// The OCR and ASR lines read "on" only when content indexing is on, the feature is
        /// enabled, and it is available on this machine. Otherwise they read "off".
        /// </summary>
        private void BuildSummary()
        {
            // A blank index path is shown as "-" instead of an empty field.
            SummaryLocation = string.IsNullOrWhiteSpace(IndexPath) ? "-" : IndexPath;

            bool indexContent = SelectedOcrSettings.IndexContent;
            SummaryContent = indexContent ? Loc.T("IndexWizard_On") : Loc.T("IndexWizard_Off");
            SummaryOcr = indexContent && SelectedOcrSettings.IsEnabled && IsOcrAvailable
                ? Loc.F("IndexWizard_FeatureOnFormat", string.Join(", ", SelectedOcrSettings.Extensions), AsrLanguageOption.NameOf(SelectedOcrSettings.Language))
                : Loc.T("IndexWizard_Off");
            SummaryAsr = indexContent && SelectedAsrSettings.IsEnabled && IsAsrAvailable
                ? Loc.F("IndexWizard_FeatureOnFormat", string.Join(", ", SelectedAsrSettings.Extensions), AsrLanguageOption.NameOf(SelectedAsrSettings.Language))
                : Loc.T("IndexWizard_Off");
        }

        protected override string NoExtensionsSummaryText => Loc.T("IndexUpdate_NoExtensionsError");

        public ICommand StartUpdateCommand { get; }

        /// <summary>
        /// The steps run in order: apply the content selection, do full validation, check for an
        /// unfinished job, ask about an upgrade, check busy again, then enqueue. Any failing step
        /// returns without queuing.
        /// </summary>
        private async Task StartUpdateAsync()
        {
            if (IsBusy || _abortInProgress) return;

            ApplyContentSelection();

            // A separate copy of the extensions is made, so later wizard edits do not change the
            // list held by the probe or the job.
            List<string> extensions = (_selectedExtensions ?? new List<string>()).ToList();

            // Kuyruğa alınmadan önce tam ayar doğrulaması çalışır.
            var probe = new IndexDefinition
            {
                Name = _indexToUpdate.Name,
                IndexPath = _indexToUpdate.IndexPath,
                SourcePaths = SourcePaths.ToList(),
                Extensions = extensions,
                OcrSettings = SelectedOcrSettings,
                AsrSettings = SelectedAsrSettings
            };
            // The probe holds the live wizard settings objects and is used only for validation.
            // The queued job gets Clone() results instead.
            if (!probe.Validate(out var errors))
            {
                StatusMessage = Loc.T("Common_InvalidSettings");
                ThemedMessageBox.Show(string.Join("\n", errors), Loc.T("Common_InvalidSettingsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The check is repeated at start time, because a non-replaceable job may have appeared
            // after the wizard opened. The wizard attaches to that job instead of queuing a second
            // one.
            IndexingJob? unfinished = _jobService.FindUnfinishedJob(_indexToUpdate.IndexPath ?? string.Empty);
            if (unfinished != null && !unfinished.IsReplaceable)
            {
                AttachToJob(unfinished);
                CurrentStep = 2;
                return;
            }

            // Sürüm yükseltmesi gerekiyorsa kullanıcıdan onay alınır.
            // Paylaşılan indekslerde erişim bir ağ işlemi olduğundan arayüzü bloke etmemek için arka planda denetlenir.
            bool requiresUpgrade = await Task.Run(RequiresVersionUpgrade);
            // Declining the upgrade prompt ends the start without queuing anything.
            if (requiresUpgrade
                && ThemedMessageBox.Show(
                    Loc.T("IndexUpdate_UpgradeWarning"),
                    Loc.T("IndexUpdate_UpgradeTitle"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }

            // Onay beklenirken başka bir iş başlamış olabilir.
            if (IsBusy || _abortInProgress)
                return;

            // The job receives its own Clone() of each settings object, so changes made in the
            // wizard after queuing do not reach it.
            var job = new IndexingJob
            {
                Kind = IndexingJobKind.Update,
                IndexName = IndexName,
                IndexPath = _indexToUpdate.IndexPath ?? string.Empty,
                SourcePaths = SourcePaths.ToList(),
                Extensions = extensions,
                OcrSettings = SelectedOcrSettings.Clone(),
                AsrSettings = SelectedAsrSettings.Clone(),
                TargetIndex = _indexToUpdate
            };

            // Whatever Enqueue returns becomes the attached job that the progress display and
            // abort command use.
            AttachToJob(_jobService.Enqueue(job));
        }

        /// <summary>
        /// Returns true only when the stored analyzer version is below 4. Any exception is logged
        /// and returns false, so the update then starts without the upgrade prompt.
        /// </summary>
        private bool RequiresVersionUpgrade()
        {
            try
            {
                if (string.IsNullOrEmpty(IndexPath))
                    return false;

                // For a sharded index, a manifest that fails to load, or a sharded index that is
                // incomplete, yields false and no prompt. Example: a complete index with manifest
                // version 3 yields true.
                if (ShardLayout.IsShardedIndex(IndexPath))
                {
                    // Paylaşılan indekslerde sürüm paylaşılan manifestten okunur.
                    if (ShardManifestStore.TryLoad(IndexPath, out ShardManifest? manifest, out _)
                        && manifest != null
                        && manifest.AnalyzerVersion < 4
                        && !ShardLayout.IsIncompleteShardedIndex(IndexPath))
                    {
                        return true;
                    }

                    return false;
                }

                // A non-sharded index with no metadata gives false. With metadata version 3 it
                // gives true.
                StoredIndexMetadata? local = _indexService.GetIndexMetadata(IndexPath);
                return local != null && local.AnalyzerVersion < 4;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sürüm yükseltme kontrolü yapılamadı: {Path}", IndexPath);
                return false;
            }
        }

        // İptal edilebilirlik önce arka planda denetlenir.
        private async Task AbortUpdateAsync()
        {
            // The job is held in a local variable because DetachFromJob runs later in this method,
            // and the job is still needed afterwards.
            IndexingJob? job = _job;
            if (job == null || job.IsFinished || _abortInProgress)
                return;

            // After the background check, the job may have finished in the meantime. In that case
            // nothing is shown.
            UpdateAbortResult check = await Task.Run(() => _jobService.CheckUpdateAbort(job.IndexPath));
            if (job.IsFinished)
                return;

            // NotAbortable gets its own message. Busy and Failed share the busy message, and the
            // abort stops there.
            if (check == UpdateAbortResult.NotAbortable || check == UpdateAbortResult.Busy || check == UpdateAbortResult.Failed)
            {
                string message = check == UpdateAbortResult.NotAbortable
                    ? Loc.T("IndexUpdate_AbortNotPossible")
                    : Loc.T("IndexUpdate_AbortBusy");
                ThemedMessageBox.Show(message, Loc.T("IndexUpdate_AbortTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only an Aborted check result leads to the shared confirmation text. Every other
            // remaining result leads to the local one.
            bool shared = check == UpdateAbortResult.Aborted;
            var confirm = ThemedMessageBox.Show(
                shared ? Loc.T("IndexUpdate_AbortConfirmShared") : Loc.T("IndexUpdate_AbortConfirmLocal"),
                Loc.T("IndexUpdate_AbortTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (confirm != MessageBoxResult.Yes)
                return;

            // İş onay beklenirken bitmiş olabilir.
            if (job.IsFinished)
                return;

            // The flag is set and the job detached before the awaited abort. The start and abort
            // commands stay blocked while it runs.
            _abortInProgress = true;
            DetachFromJob();
            StatusMessage = Loc.T("IndexUpdate_Aborting");
            CurrentFile = string.Empty;
            IsIndeterminate = true;
            // Asks WPF to re-query every command's CanExecute, so the abort button reflects the
            // new flag without waiting for user input.
            CommandManager.InvalidateRequerySuggested();

            UpdateAbortResult result;
            try
            {
                // An exception from the abort is logged and treated as Failed, so the user still
                // gets a result message.
                result = await _jobService.AbortUpdateEverywhereAsync(job);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Güncelleme iptali başarısız: {Path}", job.IndexPath);
                result = UpdateAbortResult.Failed;
            }
            finally
            {
                // The flag and busy state are reset even if the abort throws. Otherwise the wizard
                // would stay blocked.
                _abortInProgress = false;
                IsBusy = false;
            }

            // Aborted and NothingToAbort each have their own message, and Failed has one too.
            // Every other result gets the local-only message.
            string text = result switch
            {
                UpdateAbortResult.Aborted => Loc.T("IndexUpdate_AbortDone"),
                UpdateAbortResult.NothingToAbort => Loc.T("IndexUpdate_AbortLocalDone"),
                UpdateAbortResult.Failed => Loc.T("IndexUpdate_AbortFailed"),
                _ => Loc.T("IndexUpdate_AbortLocalOnly")
            };
            ThemedMessageBox.Show(text, Loc.T("IndexUpdate_AbortTitle"), MessageBoxButton.OK, MessageBoxImage.Information);

            OperationSucceeded = false;
            // The wizard closes with false after any abort attempt that reached this point,
            // whether or not the abort succeeded.
            RequestClose?.Invoke(false);
        }

        /// <summary>
        /// When the update result says it was aborted elsewhere, the user is told before the base
        /// completion handling runs.
        /// </summary>
        protected override void OnJobCompleted(IndexingJob job)
        {
            // Güncelleme başka bir yerden iptal edildiyse kullanıcı bilgilendirilir.
            if (job.UpdateResult?.AbortedElsewhere == true)
            {
                ThemedMessageBox.Show(
                    Loc.T("IndexUpdate_AbortedElsewhere"),
                    Loc.T("IndexUpdate_AbortTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // The base handling runs for every completed job, whether or not the notice was shown.
            base.OnJobCompleted(job);
        }
    }
}
