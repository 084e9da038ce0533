/*
 * Updates an on-disk Lucene index in place and answers folder-name searches over its parts. For a
 * sharded index, UpdateOutdatedPartAsync rescans only one part's key range through
 * ScanShardRangeAsync. It compares the scan with the stored state and sorts files into adds,
 * updates, partial extensions, reanalysis, case renames and deletes. It applies them through
 * UpdateShardAsync and stamps the part with the manifest's settings revision only while it still
 * holds the lease and the index revision is unchanged. UpdateIndexAsync sends sharded indexes to
 * ShardedIndexAsync and runs single indexes through an IndexingJob under a lock file. Folder
 * search caches one FolderCatalog per index, keyed on its part readers' identity and version, and
 * rebuilds it in the background when that key changes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using ExcelDataReader;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsgReader.Outlook;
using Odak.Asr;
using Odak.Indexing.Sharding;
using Odak.Models;
using Odak.Ocr;
using RapidOcrNet;
using SharpCompress.Archives;
using SharpCompress.Common;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Tokenization;
using Whisper.net;
using Whisper.net.Ggml;
using LuceneDirectory = Lucene.Net.Store.Directory;
using System.Linq;
using System.Net.Http;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>
        /// Brings one part up to the manifest's settings revision. Returns true only after the part
        /// revision, change stamp and stats have been written. Returns false when the lease moved
        /// to another machine or the index revision changed while the part was being processed; the
        /// index operations already applied stay in place in both cases.
        /// </summary>
        private async Task<bool> UpdateOutdatedPartAsync(string indexPath, ShardManifest manifest, ShardRange shard,
            string partPath, IReadOnlyList<string> roots, int ordinal, IndexingContext ctx, OcrSettings? ocrSettings,
            ShardLease lease, UpdateResult updateResult, CancellationToken token)
        {
            // The label is the part's file name, used in logs and passed to the scan as the
            // progress text.
            var label = ShardLayout.PartName(shard.Id);
            _logger.LogInformation("Parça alındı (güncelleme): {Part}", label);
            var partStartedUtc = DateTime.UtcNow;
            // Clears the current shard and restarts the part timer before the scan, and beats the
            // lease right away so a long scan starts from a fresh heartbeat.
            ctx.CurrentShard = null;
            ctx.CurrentPartStartUtc = partStartedUtc;
            lease.BeatNow();

            // GetIndexState fills docRevisions with each stored document's revision and returns
            // path to (ticks, size); both maps ignore case.
            var docRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var state = GetIndexState(partPath, docRevisions);
            var failed = new List<string>();
            // Archive entries are taken from the stored state only when the manifest's extension
            // set is unchanged; otherwise every archive is opened again. Roots or locations that
            // could not be scanned come back in failed.
            var scanned = await ScanShardRangeAsync(roots, shard, ctx, label, token, state, reuseArchives: !manifest.RevisionExtensionsChanged, failedOut: failed).ConfigureAwait(false);
            // Copying into a case-insensitive map means two scanned keys that differ only in
            // letter case collapse into one, and the later one wins.
            var current = new Dictionary<string, (long ModifiedTicks, long Size)>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in scanned) current[kv.Key] = kv.Value;
            // Duplicate failed prefixes are removed so the per-key prefix check later does less
            // work.
            var failedPrefixes = failed.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            var ops = new ShardOps();
            // Bu revizyonda zaten işlenmiş dosyalar.
            var alreadyDone = 0;
            // OCR/ASR sınırı yükseldiyse kayıtların kapsama bilgisi yüklenir; yoksa null döner.
            var coverageByFile = LoadCoverageIfLimitRaised(partPath, ocrSettings, manifest.RevisionBaseOcrSettings, manifest.RevisionBaseAsrSettings);
            // The branches are checked in order and only the first match counts. A new key is an
            // add. A changed time or size is an update. A key whose stored revision is at or above
            // the manifest revision is counted as done. A needed feature pass is an update. A
            // planned extension goes to Extends. A reanalysis flag sends it to Reanalyze. For
            // example, a file with the same ticks and size, stored revision 3, manifest revision
            // 4, no feature or coverage change and RevisionReanalyze set lands in Reanalyze.
            foreach (var kv in current)
            {
                if (!state.TryGetValue(kv.Key, out var prev)) ops.Adds.Add(kv.Key);
                else if (kv.Value.ModifiedTicks != prev.ModifiedTicks || kv.Value.Size != prev.Size) ops.Updates.Add(kv.Key);
                else if (docRevisions.TryGetValue(kv.Key, out var rev) && rev >= manifest.SettingsRevision) alreadyDone++;
                else if (NeedsFeatureReprocess(kv.Key, kv.Value.Size, ocrSettings, manifest.RevisionBaseOcrSettings, manifest.RevisionBaseAsrSettings)) ops.Updates.Add(kv.Key);
                else if (coverageByFile != null && TryPlanExtension(kv.Key, kv.Value.Size, coverageByFile, ocrSettings,
                             manifest.RevisionBaseOcrSettings, manifest.RevisionBaseAsrSettings, out var extension))
                    ops.Extends[kv.Key] = extension;
                else if (manifest.RevisionReanalyze) ops.Reanalyze.Add(kv.Key);
            }
            // Only extended records are logged here. They process just the missing part of an
            // earlier OCR/ASR limited result instead of reindexing the whole file.
            if (ops.Extends.Count > 0)
                _logger.LogInformation("Sınır yükseldi: {Part} parçasında {Count} kaydın yalnızca eksik kısmı işlenecek.",
                    label, ops.Extends.Count);

            // Seeded with the updated keys so that NoteCaseRename can tell a changed file from one
            // whose stored path differs only in letter case.
            var changedKeys = new HashSet<string>(ops.Updates, StringComparer.OrdinalIgnoreCase);
            // Stored keys are checked against the scan. Because current ignores case, a key still
            // found there goes to NoteCaseRename. A key not found is deleted unless it lies under
            // a location that failed to scan.
            foreach (var kv in state)
            {
                if (current.ContainsKey(kv.Key)) NoteCaseRename(changedKeys, kv.Key, ops.CaseRenames);
                // Taranamayan bir konumdaki kayıtlar indeksten silinmez.
                else if (failedPrefixes.Length == 0 || !IsUnderFailedPrefix(kv.Key, failedPrefixes)) ops.Deletes.Add(kv.Key);
            }

            // When nothing changed, UpdateShardAsync is skipped, yet the part is still stamped
            // with the new revision below. Before the update runs, the timer is reset and the
            // lease is beaten again, because classification may have taken time.
            if (ops.Count > 0)
            {
                ctx.CurrentPartStartUtc = DateTime.UtcNow;
                lease.BeatNow();
                // current is passed along so that the writer uses the freshly scanned ticks and
                // sizes, not the stored ones.
                await UpdateShardAsync(partPath, shard.Id, ops, current, ordinal, ctx.ShardsTotal, ctx, ocrSettings, updateResult, token).ConfigureAwait(false);
            }

            // Kira başka bilgisayara geçtiyse sonuç işaretlenmez.
            if (!lease.VerifyOwnership())
            {
                // Stamping here would let two machines both claim the part, so the method stops
                // before any revision or stats are written.
                _logger.LogWarning("Parça kirası başka bilgisayara geçmiş, güncelleme işaretlenmedi: {Part}", label);
                return false;
            }
            // Parçayı bu revizyona yükselt.
            if (TryReadRevision(indexPath, out var manifestRev, out _) && manifestRev != manifest.SettingsRevision)
            {
                _logger.LogInformation("İndeks revizyonu değişmiş, parça işaretlenmedi: {Part}", label);
                return false;
            }
            // The part revision is written before the change stamp is touched, so anything that
            // reacts to the stamp already sees the new part revision.
            ShardLayout.WritePartRevision(indexPath, shard.Id, manifest.SettingsRevision);
            TouchChangeStamp(indexPath);
            // SON manifest yazımı için istatistik biriktir.
            try { ShardStatsStore.Write(indexPath, new ShardPartStats
                { ShardId = shard.Id, Files = current.Count, DurationSeconds = (DateTime.UtcNow - partStartedUtc).TotalSeconds,
                  Machine = Environment.MachineName, FinishedUtc = DateTime.UtcNow, Revision = manifest.SettingsRevision }); }
            catch (Exception statEx) { _logger.LogDebug(statEx, "Parça istatistiği yazılamadı: {Part}", label); }
            _logger.LogInformation("Parça güncellendi: {Part} ({Count} işlem, {Done} dosya bu revizyonda zaten işlenmişti)",
                label, ops.Count, alreadyDone);
            // True tells the caller this part is done at the manifest's revision.
            return true;
        }

        // Yalnızca parçanın anahtar aralığındaki dosyaları tarar; bilinen indeks durumu verilirse taramaya devredilir.
        private async Task<List<KeyValuePair<string, (long ModifiedTicks, long Size)>>> ScanShardRangeAsync(
            IReadOnlyList<string> roots, ShardRange shard, IndexingContext parent, string label, CancellationToken token,
            Dictionary<string, (long ModifiedTicks, long Size)>? known = null, bool reuseArchives = false,
            ICollection<string>? failedOut = null)
        {
            // A child context limited to the half-open key range of the shard. It shares progress,
            // extension sets, the index folder prefix and exclusions with the parent. Its found
            // files and failed prefixes are not copied from the parent, so they start as the
            // context itself sets them up.
            var rangeCtx = new IndexingContext
            {
                Progress = parent.Progress,
                ExtHashSet = parent.ExtHashSet,
                ArchiveExts = parent.ArchiveExts,
                StartTime = DateTime.UtcNow,
                IndexDirPrefix = parent.IndexDirPrefix,
                ExcludedPrefixes = parent.ExcludedPrefixes,
                HasRange = true,
                RangeStart = shard.StartKey,
                RangeEnd = shard.EndKey
            };
            // With known state, files whose stored ticks and size can be reused need no fresh
            // probing. Grouped archive entries are added only when the caller allows archive
            // reuse.
            if (known != null)
            {
                rangeCtx.KnownIndexState = known;
                if (reuseArchives) rangeCtx.KnownArchiveEntries = GroupArchiveEntries(known);
            }
            // force makes the phase message show even if a report went out just before.
            ReportScanPhase(rangeCtx, Localization.Loc.F("Lucene_ScanningPartFormat", label), force: true);

            foreach (var root in roots)
            {
                // Cancellation is checked between roots. A single root that is already being
                // scanned is not interrupted here.
                token.ThrowIfCancellationRequested();
                // A root that is neither a folder nor a file is recorded as a failed prefix.
                // Callers then keep, rather than delete, every stored key under it.
                if (!System.IO.Directory.Exists(root) && !File.Exists(root))
                {
                    // Kaynak konumu şu an erişilemiyor: bu konumdaki kayıtlar silinmez.
                    rangeCtx.FailedScanPrefixes.Add(ToDirPrefix(root));
                    continue;
                }
                await ScanFileSystemIterativeAsync(root, rangeCtx, token).ConfigureAwait(false);
            }

            // Archives queued during the file-system walk are opened only after all roots are
            // done.
            ScanPendingArchives(rangeCtx, token);
            // Failed prefixes from the walk and from missing roots are added to the caller's
            // collection, which may already hold entries.
            if (failedOut != null) foreach (var fp in rangeCtx.FailedScanPrefixes) failedOut.Add(fp);
            // Returns a list snapshot of the files found in range, each with its modified ticks
            // and size.
            return rangeCtx.SystemFiles.ToList();
        }

        /// <summary>
        /// Tests the half-open range [RangeStart, RangeEnd) under the planner's key comparer. An
        /// empty start means no lower bound and a null end means no upper bound. For start "c:\b"
        /// and end "c:\d", the key "c:\c\x" is in range while "c:\d" itself is out.
        /// </summary>
        private static bool KeyInRange(string key, IndexingContext ctx)
        {
            var cmp = ShardPlanner.KeyComparer;
            if (ctx.RangeStart.Length > 0 && cmp.Compare(key, ctx.RangeStart) < 0) return false;
            return ctx.RangeEnd == null || cmp.Compare(key, ctx.RangeEnd) < 0;
        }

        /// <summary>
        /// Decides whether a directory walk may enter a folder. It refuses when the folder prefix
        /// compares at or after RangeEnd. It allows the folder when there is no lower bound, when
        /// the prefix is at or after RangeStart, or when RangeStart begins with the prefix, meaning
        /// the range starts inside this folder. For start "c:\data\m", the prefix "c:\data\" sorts
        /// before it yet is entered because the start lies beneath it.
        /// </summary>
        private static bool DirMayContainRange(string dirPrefix, IndexingContext ctx)
        {
            var cmp = ShardPlanner.KeyComparer;
            if (ctx.RangeEnd != null && cmp.Compare(dirPrefix, ctx.RangeEnd) >= 0) return false;
            return ctx.RangeStart.Length == 0
                   || cmp.Compare(dirPrefix, ctx.RangeStart) >= 0
                   || ctx.RangeStart.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A full build goes through the same sharded pipeline as updates, with the flag set to
        /// true, normal priority, no update result and no change scope.
        /// </summary>
        public Task<int> IndexDirectoryAsync(IReadOnlyList<string> sourcePaths, string indexPath,
            IEnumerable<string> extensionsToInclude, IProgress<ProgressReportModel> progress, CancellationToken token,
            OcrSettings ocrSettings, AsrSettings asrSettings, IReadOnlyList<string>? excludedPaths = null) =>
            ShardedIndexAsync(sourcePaths, indexPath, extensionsToInclude, progress, token, ocrSettings, asrSettings,
                true, false, null, null, excludedPaths);

        /// <summary>
        /// Updates the index at indexPath from the given sources. A sharded index is handled by the
        /// part pipeline and gets a fresh UpdateResult. A single index is updated by an IndexingJob
        /// that fills updateResult. Throws IOException when the index folder is missing or its
        /// parts folder exists without a readable manifest, and DirectoryNotFoundException when no
        /// source can be reached.
        /// </summary>
        public async Task<UpdateResult> UpdateIndexAsync(
            IReadOnlyList<string> sourcePaths,
            string indexPath,
            IEnumerable<string> extensionsToInclude,
            IProgress<ProgressReportModel> progress,
            CancellationToken token,
            OcrSettings ocrSettings,
            AsrSettings asrSettings,
            bool lowPriority = false,
            OcrSettings? previousOcr = null,
            AsrSettings? previousAsr = null,
            IReadOnlyList<string>? changeScope = null)
        {
            // Checked before any lock or context exists, so a missing index folder fails fast with
            // nothing to clean up.
            if (!System.IO.Directory.Exists(indexPath))
                throw new IOException(Localization.Loc.F("Lucene_IndexUnreachableFormat", indexPath));
            // parts/ klasörü var ama manifest okunamıyorsa parçalı indeks tek indeks gibi güncellenmez.
            if (!ShardLayout.IsShardedIndex(indexPath) && System.IO.Directory.Exists(ShardLayout.PartsDir(indexPath)))
                throw new IOException(Localization.Loc.F("Lucene_ManifestUnreadableFormat", indexPath));
            // Parçalı indeks parça akışıyla güncellenir.
            if (ShardLayout.IsShardedIndex(indexPath))
            {
                var shardedResult = new UpdateResult();
                await ShardedIndexAsync(sourcePaths, indexPath, extensionsToInclude, progress, token, ocrSettings, asrSettings,
                    false, lowPriority, shardedResult, changeScope).ConfigureAwait(false);
                return shardedResult;
            }

            // A null ASR setting is replaced by defaults so later code reading _currentAsrSettings
            // never sees null.
            _currentAsrSettings = asrSettings ?? new AsrSettings();

            // IndexDirPrefix is built from the full path of the index, so the scan can recognise
            // the index's own folder when it lies inside a source root.
            var ctx = new IndexingContext
            {
                Progress = progress,
                ExtHashSet = new HashSet<string>(extensionsToInclude, StringComparer.OrdinalIgnoreCase),
                ArchiveExts = BuildArchiveExtSet(ocrSettings),
                StartTime = DateTime.UtcNow,
                IndexDirPrefix = ToDirPrefix(Path.GetFullPath(indexPath))
            };
            var updateResult = new UpdateResult();
            // _activeCtx and BeginOperation are undone in the finally block, which runs whether
            // the job succeeds, throws or is cancelled.
            _activeCtx = ctx;
            BeginOperation();
            _logger.LogInformation("Güncelleme BAŞLADI. Index: {IndexPath}", indexPath);
            // Both stay null until the lock is made, so the finally block only closes or deletes a
            // lock this call actually created.
            FileStream? lockStream = null;
            string? lockToken = null;
            try
            {
                // At least one source must exist. Otherwise the call throws and lists every
                // configured source, one per line.
                var availableRoots = sourcePaths.Where(p => System.IO.Directory.Exists(p) || File.Exists(p)).ToList();
                if (availableRoots.Count == 0)
                    throw new DirectoryNotFoundException(Localization.Loc.F("Lucene_NoSourceAccessibleFormat", string.Join("\n", sourcePaths)));
                // Ulaşılamayan kaynakların altındaki kayıtlar silinmiş sayılmaz, indekste kalır.
                foreach (var missing in sourcePaths.Where(p => !System.IO.Directory.Exists(p) && !File.Exists(p)))
                {
                    // Each missing source becomes a failed prefix so its stored records survive
                    // this update.
                    ctx.FailedScanPrefixes.Add(ToDirPrefix(missing));
                    _logger.LogWarning("Güncelleme: Kaynak erişilemiyor, bu konumdaki kayıtlar korunuyor: {Path}", missing);
                }

                // Güncelleme sürerken indeks başka bir işlem tarafından değiştirilmesin diye kilit al.
                lockToken = Guid.NewGuid().ToString("N");
                // The random token written into the lock file lets TryDeleteOwnLockFile in the
                // finally block remove this lock only while it is still ours.
                lockStream = CreateLockFile(indexPath, lockToken);

                // Analiz sürümü eskiyse indeks yeni sürümle yeniden analiz edilir.
                var existingMetadata = GetIndexMetadata(indexPath);
                // An index without metadata counts as analyzer version 1. Below version 4, a
                // normal-priority run moves to version 4 and sets the settings revision to 4. For
                // example, stored version 2 gives final 4 on a normal run but stays 2 on a
                // low-priority run.
                var keepAnalyzer = existingMetadata?.AnalyzerVersion ?? 1;
                var reanalyzeLegacy = !lowPriority && keepAnalyzer < 4; // düşük öncelikli çalıştırma bunu sonraki çalıştırmaya bırakır
                var finalAnalyzer = reanalyzeLegacy ? 4 : keepAnalyzer;
                if (reanalyzeLegacy) ctx.SettingsRevision = 4;
                // Commit data is built with the analyzer version already in the index, not the
                // target version.
                ctx.CommitUserData = BuildCommitData(sourcePaths, extensionsToInclude, existingMetadata, ocrSettings, asrSettings, keepAnalyzer);

                // A single index is updated through IndexingJob, which reads the stored state,
                // rescans the roots and applies adds, updates, moves and deletions in one writer.
                var job = new IndexingJob
                {
                    locals = new UpdateLocals
                    {
                        Service = this, ctx = ctx, indexPath = indexPath, sourcePaths = sourcePaths,
                        extensionsToInclude = extensionsToInclude.ToList(), ocrSettings = ocrSettings,
                        previousOcr = previousOcr ?? existingMetadata?.OcrSettings, previousAsr = previousAsr ?? existingMetadata?.AsrSettings,
                        updateResult = updateResult, progress = progress, token = token,
                    },
                    reanalyzeLegacy = reanalyzeLegacy, existingMetadata = existingMetadata, availableRoots = availableRoots,
                    finalAnalyzer = finalAnalyzer, keepAnalyzer = keepAnalyzer,
                };
                // The job runs on the thread pool. The token passed to Task.Run only stops a job
                // that has not started yet; the job sees cancellation through locals.token.
                // previousOcr and previousAsr fall back to the values stored in the index
                // metadata.
                await Task.Run(() => job.RunAsync(), token).ConfigureAwait(false);
                return updateResult;

                await Task.Run(async () =>
                {
                    var analyzer = LuceneAnalyzerFactory.CreateForIndex(indexPath, finalAnalyzer, !lowPriority);
                    ctx.Analyzer = analyzer;
                    var deletionPolicy = new Lucene.Net.Index.KeepOnlyLastCommitDeletionPolicy();
                    var indexConfig = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)
                    {
                        OpenMode = OpenMode.CREATE,
                        IndexDeletionPolicy = deletionPolicy
                    };

                    using var directory = FSDirectory.Open(indexPath);
                    IndexReader? reader = null;
                    try { reader = DirectoryReader.Open(directory); } catch { reader = null; }

                    ctx.ExistingIndexComplete = reader == null || ResolveIndexResumeRevision(indexPath, reader, ctx.CommitUserData) >= ctx.SettingsRevision;
                    var docRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var state = GetIndexState(indexPath, docRevisions);

                    bool fsChanged = ScanFileSystem(ctx, state);
                    bool canPatch = reader != null && ExtensionsAreSuperset(existingMetadata, extensionsToInclude);
                    // Erişilemeyen kaynakların altındaki kayıtlar silinmez.
                    var failedPrefixes = ctx.FailedScanPrefixes.ToArray();

                    List<string>? gcChanged = null, gcDeleted = null;

                    if (lowPriority)
                    {
                        var changedKeys = gcChanged != null
                            ? new HashSet<string>(gcChanged, StringComparer.OrdinalIgnoreCase)
                            : new HashSet<string>();
                        foreach (var kvp in state)
                        {
                            if (ctx.SystemFiles.ContainsKey(kvp.Key))
                                NoteCaseRename(changedKeys, kvp.Key, ctx.KeyRenames);
                            else if (((gcDeleted == null && gcChanged == null) || changedKeys.Contains(kvp.Key))
                                     && (failedPrefixes.Length == 0 || !IsUnderFailedPrefix(kvp.Key, failedPrefixes)))
                                ctx.ToDelete.Add(kvp.Key);
                        }
                        ctx.ToAdd = changedKeys.Where(ctx.SystemFiles.ContainsKey).ToList();
                        if (ctx.ToAdd.Count > 0 || ctx.ToDelete.Count > 0) { canPatch = reader != null; fsChanged = true; _activeCtx = null; }
                    }
                    if (!fsChanged && canPatch && reader != null)
                    {
                        var needsWork = ctx.SystemFiles.Keys.Any(key => NeedsFeatureReprocess(key, state.GetValueOrDefault(key).Size, ocrSettings,
                                previousOcr ?? existingMetadata?.OcrSettings, previousAsr));
                        if (needsWork || ExtensionCoverageGrew(existingMetadata, reader) || (!lowPriority && keepAnalyzer < 4))
                            canPatch = false;
                    }
                    var spreadsheetSet = new HashSet<string>(AppConstants.AllSpreadsheetExtensions, StringComparer.OrdinalIgnoreCase);
                    if (!fsChanged && canPatch && reader != null)
                    {
                        ctx.ExistingPaths = CollectIndexedPaths(reader);
                        var iqueue = BuildArchiveCoreQueue(ctx);
                        await ScanArchiveQueueAsync(iqueue, ctx, new ConcurrentQueue<IndexDocument>(), token);
                        if (lowPriority)
                            ctx.ExistingPaths.ExceptWith(gcChanged ?? ctx.ToDelete);
                        bool dormant = !lowPriority && keepAnalyzer < 4;
                        bool unfinished = docRevisions.Values.Any(v => v < ctx.SettingsRevision);
                        var spreadsheetEnd = ctx.ExistingIndexComplete
                            ? AppConstants.SpreadsheetExtensionsByAnalyzer[Math.Clamp((int)finalAnalyzer, 1, 4)]
                            : spreadsheetSet;
                        var collectionEnd = ctx.ExistingIndexComplete
                            ? AppConstants.CollectionExtensionsByAnalyzer[Math.Clamp((int)finalAnalyzer, 1, 4)]
                            : AppConstants.AllCollectionExtensions;
                        var lockedExts = lowPriority ? spreadsheetSet : spreadsheetEnd;
                        if (!unfinished)
                        {
                            foreach (var key in ctx.SystemFiles.Keys)
                            {
                                if (!ctx.ExistingPaths.Contains(key) || !(ctx.SystemFiles.TryGetValue(key, out var newer) && state.TryGetValue(key, out var stored) && (newer.Size != stored.Size || newer.ModifiedTicks != stored.ModifiedTicks)))
                                    continue;
                                var ext = Path.GetExtension(key);
                                if (BaseCollectionDocument.IsBaseProgram(key)) ctx.ToAdd.Add(key);
                                else if (dormant
                                         || lockedExts.Contains(ext)
                                         || ((unfinished || keepAnalyzer < 4) && ShouldUpgradeIndexedOnUpdate(ext, lockedExts, collectionEnd, newer.Size, finalAnalyzer, ocrSettings, asrSettings)))
                                    ctx.ToAdd.Add(key);

                            }
                        }

                        if (!lowPriority)
                            CollectInterruptedDocuments(ctx, spreadsheetEnd, collectionEnd, token);

                        ctx.ToDelete = state.Keys.Where(key => !ctx.SystemFiles.ContainsKey(key) && !ctx.ExistingPaths.Contains(key)
                                && (failedPrefixes.Length == 0 || !IsUnderFailedPrefix(key, failedPrefixes))).ToList();
                    }

                    if (ctx.ToAdd.Count > 0 || ctx.ToDelete.Count > 0)
                    {
                        _logger.LogInformation("Değişiklik ({ExistingCount} kayıt) tespit edildi: {AddCount} yeni, {DeleteCount} silinen.", state.Count, ctx.ToAdd.Count, ctx.ToDelete.Count);
                        if (canPatch && reader != null)
                        {
                            reader.Dispose();
                            await RemoveFromIndexInBatchesAsync(indexPath, ctx, token);
                            reader = DirectoryReader.Open(directory);
                        }
                        else
                        {
                            reader?.Dispose();
                            indexConfig.UseCompoundFile = true;

                            var writer = new IndexWriter(directory, indexConfig);
                            writer.Commit();
                            ctx.Writer = writer;
                            reader = DirectoryReader.Open(directory);
                        }

                        var success = await IndexFileSystemAsync(reader, ctx, token);

                        if (success)
                        {
                            var remainingCore = ctx.ArchiveCoreSet.Count(c => ctx.SystemFiles.ContainsKey(c) && !ctx.ExistingPaths.Contains(c));
                            if (remainingCore > 0)
                                _logger.LogWarning("Arşiv taraması tamamlanmadı ({Remaining} çekirdek dosya). Kalan dosyalardaki arşivler indekste korunuyor.", remainingCore);

                            // Ulaşılamayan kaynağa ait kayıtlar indekste kalır.
                            var retain = ctx.DeferredDeletions.Where(d => failedPrefixes.Any(p => d.IndexPath.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
                            if (retain.Count > 0)
                                _logger.LogWarning("Kaynak erişilemiyor, {Count} kayıt indekste korunuyor (kalkık bölüm).", retain.Count);
                            var deferred = ctx.DeferredDeletions.Except(retain).ToList();

                            var spreadsheetsMissingSize = ctx.ExistingPaths.Where(key =>
                                !ctx.SystemFiles.ContainsKey(key) &&
                                spreadsheetSet.Contains(Path.GetExtension(key).ToLowerInvariant()) &&
                                reader != null)
                                .ToList();
                            foreach (var path in spreadsheetsMissingSize)
                                ctx.AddDeferredSpreadsheetDeletion(path, expectedFileSize: null);

                            var requiredNow = ctx.SystemFiles
                                .Where(kv => !ctx.ArchiveCoreSet.Contains(kv.Key)
                                             && (BaseCollectionDocument.IsBaseProgram(kv.Key)
                                                 || ShouldUpgradeIndexedOnUpdate(Path.GetExtension(kv.Key), spreadsheetSet, AppConstants.AllCollectionExtensions, kv.Value.Size,
                                                     finalAnalyzer, ocrSettings, asrSettings)))
                                .Select(kv => kv.Key)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            var missingRequired = requiredNow.Where(key => !ctx.ExistingPaths.Contains(key) && !ctx.FailedPaths.ContainsKey(key)).ToList();

                            using (var verifyReader = DirectoryReader.Open(directory))
                            {
                                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                foreach (var p in EnumerateIndexedPaths(verifyReader, key => counts[key] = counts.GetValueOrDefault(key) + 1))
                                    if (requiredNow.Contains(p)) counts.Remove(p);
                                foreach (var kv in counts)
                                    for (int d = 1; d < kv.Value; d++)
                                        ctx.DeferredDeletions.Add(new(kv.Key, IndexPath: kv.Key));
                                var missingIndex = new HashSet<string>(missingRequired, StringComparer.OrdinalIgnoreCase);
                                foreach (var p in EnumerateIndexedPaths(verifyReader, path =>
                                {
                                    if (!requiredNow.Contains(path) || !ctx.ArchiveEntryKeys.Add(path))
                                        return;
                                    ctx.Progress?.Report(new ProgressReportModel { CurrentFile = path });
                                    ctx.ArchiveRepairRequests?.Writer.TryWrite(path);
                                }))
                                {
                                    bool isArchiveEntry = ctx.ArchiveCoreSet.Any(core => (p.StartsWith(core + "||", StringComparison.OrdinalIgnoreCase) || p.StartsWith(core + ":\\", StringComparison.OrdinalIgnoreCase)));
                                    if (requiredNow.Contains(p) && isArchiveEntry && missingIndex.Add(p))
                                        missingRequired.Add(p);
                                }
                            }
                            if (ctx.CandidateTotal > 0 && ctx.StatProcessedThisRun.Count == 0 && ctx.Processed.Value == 0)
                                _logger.LogWarning("Bu çalıştırmada hiç dosya işlenmedi ({Candidates} aday) — eski revizyonda biten işlem vb.", ctx.CandidateTotal);

                            if (ctx.DeferredDeletions.Count > 0)
                            {
                                var handled = new HashSet<(object?, string)>();
                                int total = ctx.DeferredDeletions.Count;
                                foreach (var item in ctx.DeferredDeletions)
                                {
                                    var identity = (item.Volume, item.Key);
                                    if (!handled.Add(identity)) continue;
                                    token.ThrowIfCancellationRequested();
                                    ctx.Progress?.Report(new ProgressReportModel
                                    {
                                        CurrentFile = item.EntryName ?? Path.GetFileName(item.Key) ?? item.Key,
                                        Message = Localization.Loc.T("Lucene_PhaseDeleting") + ": " + Localization.Loc.F("Lucene_SpreadsheetDeletionDetailFormat", item.Key),
                                        Current = total,
                                        Total = total
                                    });
                                    try
                                    {
                                        var candidatesToUse = item.Key != item.IndexPath ? new List<string?> { item.IndexPath, item.Key } : new List<string?> { item.Key };
                                        foreach (var targetPath in candidatesToUse.Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase))
                                        {
                                            if (reader == null) reader = DirectoryReader.Open(directory);
                                            var searcher = new IndexSearcher(reader);
                                            var query = new TermQuery(new Term("path_exact", targetPath));
                                            var hits = searcher.Search(query, 1);
                                            if (hits.TotalHits == 0) continue;
                                            if (hits.TotalHits > 1)
                                            {
                                                ctx.Progress?.Report(new ProgressReportModel
                                                {
                                                    CurrentFile = item.EntryName ?? Path.GetFileName(item.Key) ?? item.Key,
                                                    Message = Localization.Loc.T("Lucene_PhaseDeleting") + ": " + Localization.Loc.F("Lucene_DeferredCleanupChunksFormat", hits.TotalHits, item.Key)
                                                });
                                            }
                                            for (int hitIdx = 1; hitIdx < hits.TotalHits; hitIdx++) ctx.Writer!.DeleteDocuments(new TermQuery(new Term("path_exact", targetPath)));
                                            ctx.Writer!.DeleteDocuments(query);
                                            _logger.LogInformation("Ertelenmiş indeks silmesi tamamlandı: {TargetPath}", targetPath);
                                            break;
                                        }
                                    }
                                    catch (Exception dryDelEx) { _logger.LogDebug(dryDelEx, "Ertelenmiş indeks silinemedi: {Key}", item.Key); }
                                }
                            }

                            foreach (var path in deferred)
                            {
                                if (state.ContainsKey(path.Key))
                                    _logger.LogWarning("Kaynak dosya artık geçerli değil ancak indeksten silinmedi: {Path}", path.Key);
                                else
                                    _logger.LogWarning("Kaynak dosya artık geçerli değil ancak indeksten silinmedi (kayıt indekste inmezde onarilir): {Path}", path.Key);
                            }

                            if (missingRequired.Count > 0)
                            {
                                ctx.HasPendingDeletions = true;
                                var sample = string.Join(", ", missingRequired.Take(5).Select(k => Path.GetFileName(k) ?? k));
                                ctx.Progress?.Report(new ProgressReportModel
                                {
                                    Message = Localization.Loc.T("Lucene_PhaseDone") + ": " + Localization.Loc.F("Lucene_ReviewFilesFormat", missingRequired.Count, sample)
                                });
                                _logger.LogWarning("İndeks eksik bırakılıyor: {Count} dosya uygun zaman orada eksik/güncelsizmiş indeks olarak kalmış: {Sample}", missingRequired.Count, sample);
                            }

                            if (ctx.Writer != null)
                            {
                                ctx.Writer.SetCommitData(ctx.CommitUserData);
                                ctx.Writer.Commit();
                                ctx.Writer.MaybeMerge();
                                ctx.Writer.WaitForMerges();
                            }
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Değişiklik yok, işlem atlandı.");
                        ctx.Progress?.Report(new ProgressReportModel { Message = Localization.Loc.T("Lucene_PhaseNoChanges") });
                    }
                    // The writer opened on the rebuild path is closed before the directory it writes to.
                    ctx.Writer?.Dispose();
                    ctx.Writer = null;
                    _logger.LogInformation("Güncelleme TAMAMLANDI.");
                }, token).ConfigureAwait(false);
            }
            finally
            {
                // Clearing the active context first keeps other code from seeing a context whose
                // resources are about to be released.
                _activeCtx = null;
                // Writer disposal errors are swallowed so that the analyzer, the lock and the
                // workers are still released.
                try { ctx.Writer?.Dispose(); } catch { }
                ctx.Analyzer?.Dispose();
                // The lock stream is closed before the lock file is deleted, since the open stream
                // may hold the file.
                lockStream?.Close();
                if (lockToken != null) TryDeleteOwnLockFile(indexPath, lockToken);
                // The nested finally makes EndOperation run even if releasing OCR or stopping ASR
                // workers throws.
                try
                {
                    _ocrService.ReleaseIfIdle();
                    _asrService.StopAllWorkers();
                }
                finally { EndOperation(); }
            }

            return updateResult;
        }

        /// <summary>
        /// Joins the identity-and-version key of each part reader in order, for example
        /// "123:5|456:9". The key changes when a reader is reopened, its version changes, or parts
        /// are added or removed.
        /// </summary>
        private static string FolderCatalogKey(IEnumerable<DirectoryReader> readers) =>
            string.Join("|", readers.Select(PartReaderKey));

        /// <summary>
        /// Searches each index's folder catalog with nameQuery and returns at most limit folders
        /// per index. A folder path seen in an earlier index is skipped. The merged list is sorted
        /// by folder name in the current culture, ignoring case.
        /// </summary>
        private List<SearchResult> FindMatchingFolders(List<(string Path, SearcherLease Lease)> readers, Query nameQuery, int limit)
        {
            var results = new List<SearchResult>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in readers.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase))
            {
                FolderCatalog catalog;
                // A catalog that cannot be built is logged as a warning and that index is skipped;
                // the other indexes are still searched.
                try { catalog = GetFolderCatalog(group.Key, group.Select(r => r.Lease.Reader).ToList()); }
                catch (Exception ex) { _logger.LogWarning(ex, "Klasör kataloğu oluşturulamadı: {Path}", group.Key); continue; }
                // TryIncRef fails once the catalog reader has been closed, for example after a
                // background rebuild released the last reference. In that case the index is
                // skipped for this search.
                if (catalog == null || !catalog.Reader.TryIncRef()) continue;
                try
                {
                    var indexName = new DirectoryInfo(group.Key).Name;
                    // Lucene needs a positive hit count. For MaxDoc 0 and limit 50 this gives 1,
                    // and for MaxDoc 10 and limit 50 it gives 10.
                    var n = Math.Max(1, Math.Min(catalog.Reader.MaxDoc, limit));
                    var hits = catalog.Searcher.Search(nameQuery, n).ScoreDocs;
                    foreach (var sd in hits)
                    {
                        var doc = catalog.Searcher.Doc(sd.Doc);
                        var path = doc.Get(FolderPathField);
                        // Empty paths and folders already returned from another index are left
                        // out.
                        if (string.IsNullOrEmpty(path) || !taken.Add(path)) continue;
                        // Zero ticks, meaning no timestamp, give DateTime.MinValue. Otherwise the
                        // stored UTC ticks are converted to local time.
                        var ticks = doc.GetField(FolderTicksField)?.GetInt64Value() ?? 0L;
                        results.Add(new SearchResult
                        {
                            Path = path,
                            FileName = Path.GetFileName(path),
                            Extension = string.Empty,
                            IndexName = indexName,
                            IndexPath = group.Key,
                            Size = doc.GetField(FolderSizeField)?.GetInt64Value() ?? 0L,
                            ModificationDate = ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue,
                            DirectoryPath = Path.GetDirectoryName(path) ?? path,
                            FileType = string.Empty,
                            FileIcon = null,
                            IsFolder = true,
                            FolderFileCount = (int)(doc.GetField(FolderCountField)?.GetInt64Value() ?? 0L),
                            RelevanceTier = 1,
                            HitCount = 0
                        }.MarkMetadataLoaded());
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Klasör kataloğunda arama yapılamadı: {Path}", group.Key); }
                finally { catalog.Reader.DecRef(); }
            }
            // Ordering happens only after all indexes have been searched, so results from
            // different indexes are interleaved by name.
            return results.OrderBy(r => r.FileName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// The fast path reads the cache without a lock. When the readers' key differs from the
        /// cached one, the stale catalog is still returned and a background rebuild is started. On
        /// a miss, the catalog is built under a per-index lock, and the cache is checked again
        /// inside the lock so that two callers do not both build it.
        /// </summary>
        private FolderCatalog GetFolderCatalog(string indexPath, IReadOnlyList<DirectoryReader> partReaders)
        {
            var key = FolderCatalogKey(partReaders);
            if (_folderCatalogs.TryGetValue(indexPath, out var cached))
            {
                // Parça okuyucuları değiştiyse eldeki katalog döner, yenisi arka planda kurulur.
                if (!string.Equals(cached.Key, key, StringComparison.Ordinal)) StartFolderCatalogRebuild(indexPath);
                return cached;
            }
            lock (_folderCatalogLocks.GetOrAdd(indexPath, _ => new object()))
            {
                if (_folderCatalogs.TryGetValue(indexPath, out cached)) return cached;
                var catalog = BuildFolderCatalog(indexPath, partReaders, key);
                _folderCatalogs[indexPath] = catalog;
                return catalog;
            }
        }

        // Klasör kataloğunu arka planda yeniden kurar; aynı indeks için aynı anda tek yenileme çalışır.
        private void StartFolderCatalogRebuild(string indexPath)
        {
            // The rebuild map is used as a set of indexes in flight. TryAdd fails while a rebuild
            // for this index is still running, so a second request is dropped.
            if (!_folderCatalogRebuilds.TryAdd(indexPath, 0)) return;
            Task.Run(() =>
            {
                // Leases are taken for every current part, so the readers stay open while the
                // catalog is built. They are released in the finally block.
                var leases = new List<SearcherLease>();
                try
                {
                    foreach (var part in GetPartsForSearch(indexPath)) leases.Add(AcquireSearcher(part));
                    var readers = leases.Select(l => l.Reader).ToList();
                    var catalog = BuildFolderCatalog(indexPath, readers, FolderCatalogKey(readers));
                    FolderCatalog? old = null;
                    // The swap uses the same per-index lock object as GetFolderCatalog's build
                    // path.
                    lock (_folderCatalogLocks.GetOrAdd(indexPath, _ => new object()))
                    {
                        _folderCatalogs.TryGetValue(indexPath, out old);
                        _folderCatalogs[indexPath] = catalog;
                    }
                    // Eski kataloğu kullanan aramalar sürüyor olabilir; son DecRef okuyucuyu kapatır.
                    try { if (old != null) old.Reader.DecRef(); } catch { }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Klasör kataloğu yenilenemedi: {Path}", indexPath); }
                finally
                {
                    foreach (var lease in leases) lease.Dispose();
                    // The in-flight mark is removed even after a failure, so the next key mismatch
                    // can start a new rebuild.
                    _folderCatalogRebuilds.TryRemove(indexPath, out _);
                }
            });
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the object's identity hash, ignoring any override.
        /// Pairing it with the reader version means a reopened or newer reader yields a different
        /// key.
        /// </summary>
        private static string PartReaderKey(DirectoryReader reader) => $"{RuntimeHelpers.GetHashCode(reader)}:{reader.Version}";

        /// <summary>
        /// Walks every segment and skips deleted documents; a null LiveDocs means the segment has
        /// none. The path is read from binary doc values when the document has them, and from the
        /// stored field otherwise. Archive entries are cut at "||" to their container, so
        /// "C:\d\a.zip||x.txt" counts toward "C:\d". Each folder collects a document count, a size
        /// total and the latest modified ticks. Missing size or date values add 0.
        /// </summary>
        private static Dictionary<string, FolderAggregate> CollectPartDirectories(DirectoryReader reader)
        {
            var localDirs = new Dictionary<string, FolderAggregate>(StringComparer.OrdinalIgnoreCase);
            // One BytesRef is reused for every binary doc value read, so each path is copied out
            // with Utf8ToString before the next read.
            var br = new BytesRef();
            foreach (var leaf in reader.Leaves)
            {
                var ar = leaf.AtomicReader;
                var live = ar.LiveDocs;
                var withField = ar.GetDocsWithField("path_exact");
                var values = ar.GetBinaryDocValues("path_exact");
                var sizeDv = ar.GetNumericDocValues("size");
                var timeDv = ar.GetNumericDocValues("modified_date");
                for (int i = 0; i < ar.MaxDoc; i++)
                {
                    if (live != null && !live.Get(i)) continue;
                    string path;
                    if (withField != null && values != null && withField.Get(i))
                    {
                        values.Get(i, br);
                        path = br.Utf8ToString();
                    }
                    else
                    {
                        // The visitor loads only the path_exact stored field, not the whole
                        // document.
                        var visitor = new DocumentStoredFieldVisitor("path_exact");
                        ar.Document(i, visitor);
                        path = visitor.Document.Get("path_exact");
                    }
                    if (string.IsNullOrEmpty(path)) continue;
                    int pipe = path.IndexOf("||", StringComparison.Ordinal);
                    if (pipe >= 0) path = path.Substring(0, pipe);
                    var dir = Path.GetDirectoryName(path);
                    // A path with no parent folder, such as a drive root, has no directory name
                    // and is left out.
                    if (string.IsNullOrEmpty(dir)) continue;
                    if (!localDirs.TryGetValue(dir, out var f))
                    {
                        f = new FolderAggregate();
                        localDirs[dir] = f;
                    }
                    f.Count++;
                    f.Size += sizeDv != null ? sizeDv.Get(i) : 0L;
                    var t = timeDv != null ? timeDv.Get(i) : 0L;
                    if (t > f.MaxTicks) f.MaxTicks = t;
                }
            }
            return localDirs;
        }
    }
}
