/*
 * Builds or updates a sharded Lucene index that several machines can work on at once, coordinating
 * through the index folder's manifest, leases and published part directories. ShardedIndexAsync
 * reconciles the caller's arguments with the stored manifest unless rebuilding. It then takes the
 * plan or update lease, may plan a distributed settings update, and hands the actual work to a
 * ShardedIndexJob run on a thread-pool task. Its finally block clears the shared _activeCtx,
 * disposes the analyzer and leases, stops OCR/ASR workers and pairs EndOperation with the earlier
 * BeginOperation. BuildShardAsync builds one part in a work directory, resuming from earlier
 * commits when a signature file matches, saving progress on cancellation, and publishing only
 * while it still owns the part. WaitForOtherMachinesAsync polls for parts whose leases have
 * lapsed, and the static helpers compute the resume signature and detect resumable or saved work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Odak.Asr;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;
using Odak.Ocr;

namespace Odak.Indexing
{
    public partial class LuceneIndexService
    {
        /// <summary>
        /// Returns the context's FileCount once the job completes. When rebuild is false the
        /// manifest is authoritative. A manual update compares the caller's arguments with it,
        /// writes differences into the manifest object and records them in the flags below, which
        /// later decide whether a distributed update is planned or the call is refused.
        /// </summary>
        private async Task<int> ShardedIndexAsync(IReadOnlyList<string> sourcePaths,
            string indexPath, IEnumerable<string> extensionsToInclude, IProgress<ProgressReportModel> progress,
            CancellationToken token, OcrSettings ocrSettings, AsrSettings asrSettings, bool rebuild,
            bool isAutomatic = false, UpdateResult updateResult = null,
            IReadOnlyList<string> changeScope = null, IReadOnlyList<string> excludedPaths = null)
        {
            // Holds added roots followed by removed roots. It stays null while the source set is
            // unchanged, and a non-null value is what later marks a source change.
            List<string> sourceDelta = null;
            List<string> addedSources = null;
            var reanalyzeExisting = false;
            ShardManifest existingManifest = null;
            OcrSettings previousOcr = null;
            AsrSettings previousAsr = null;
            var settingsChanged = false;
            var extensionsChanged = false;
            // A rebuild skips all reconciliation and uses the caller's paths, extensions and
            // OCR/ASR settings as given.
            if (!rebuild)
            {
                // An update runs with the manifest's paths, extensions, OCR and ASR settings; only the local GPU and model choice come from the caller.
                existingManifest = ShardManifestStore.Load(indexPath);
                // Automatic updates take the manifest unchanged and never raise any of the change
                // flags here.
                if (!isAutomatic)
                {
                    // A path whose canonicalization throws is kept raw, and duplicates are then
                    // dropped case-insensitively, so "C:\A" and "c:\a" count once.
                    var currentSources = sourcePaths.Select(p => { try { return ShardPath.ToCanonical(p); } catch { return p; } }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var currentExtensions = extensionsToInclude.ToList();
                    var currentAsr = asrSettings ?? new AsrSettings();
                    // A different archive key changes which archive contents are read, so it
                    // counts as an extension change as well as a settings change.
                    if (ArchiveKey(ocrSettings) != ArchiveKey(existingManifest.OcrSettings))
                    {
                        extensionsChanged = true;
                        settingsChanged = true;
                    }
                    // When either content key differs, the old settings are kept in
                    // previousOcr/previousAsr and clones of the new ones replace them in the
                    // manifest. A non-null previousOcr later signals a content-settings change.
                    if (OcrContentKey(ocrSettings) != OcrContentKey(existingManifest.OcrSettings) ||
                        AsrContentKey(currentAsr) != AsrContentKey(existingManifest.AsrSettings))
                    {
                        previousOcr = existingManifest.OcrSettings;
                        previousAsr = existingManifest.AsrSettings;
                        existingManifest.OcrSettings = ocrSettings.Clone();
                        existingManifest.AsrSettings = currentAsr.Clone();
                        settingsChanged = true;
                    }
                    if (!SameExtensions(existingManifest.Extensions, currentExtensions))
                    {
                        existingManifest.Extensions = currentExtensions;
                        extensionsChanged = true;
                        settingsChanged = true;
                    }
                    // The set is built from the manifest's stored sources. Example: stored {A,B}
                    // and requested {B,C} give addedSources [C], sourceDelta [C,A], and manifest
                    // sources [B,C].
                    var currentSourceSet = new HashSet<string>(existingManifest.SourcePaths, StringComparer.OrdinalIgnoreCase);
                    if (!currentSourceSet.SetEquals(currentSources))
                    {
                        var requestedSet = new HashSet<string>(currentSources, StringComparer.OrdinalIgnoreCase);
                        addedSources = currentSources.Where(p => !currentSourceSet.Contains(p)).ToList();
                        sourceDelta = addedSources.Concat(existingManifest.SourcePaths.Where(p => !requestedSet.Contains(p))).ToList();
                        existingManifest.SourcePaths = currentSources;
                        settingsChanged = true;
                    }
                    // A manifest with AnalyzerVersion below 4 is flagged for re-analysis, but only
                    // when the index is not left incomplete.
                    if (existingManifest.AnalyzerVersion < 4 && !ShardLayout.IsIncompleteShardedIndex(indexPath))
                    {
                        reanalyzeExisting = true;
                        settingsChanged = true;
                    }
                }
                // The caller's ASR settings are kept aside so that only UseGpu and ModelPath are
                // taken from them below.
                var runAsrSettings = asrSettings;
                sourcePaths = existingManifest.SourcePaths;
                extensionsToInclude = existingManifest.Extensions;
                ocrSettings = existingManifest.OcrSettings;
                // The manifest's ASR settings are cloned, so the local GPU and model overrides
                // stay out of the stored manifest.
                asrSettings = (existingManifest.AsrSettings ?? new AsrSettings()).Clone();
                if (runAsrSettings != null)
                {
                    asrSettings.UseGpu = runAsrSettings.UseGpu;
                    asrSettings.ModelPath = runAsrSettings.ModelPath;
                }
            }

            // Canonicalized again because in update mode sourcePaths now comes from the manifest
            // rather than the caller.
            var roots = sourcePaths.Select(p => { try { return ShardPath.ToCanonical(p); } catch { return p; } })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var extList = extensionsToInclude.ToList();
            string cleanIndexPath;
            try { cleanIndexPath = ShardPath.ToCanonical(indexPath); }
            catch { cleanIndexPath = indexPath; }
            // Workers read _currentAsrSettings, which is never null here because a default
            // AsrSettings is substituted.
            var currentAsrForWorkers = asrSettings ?? new AsrSettings();
            _currentAsrSettings = currentAsrForWorkers;

            // The context is shared with the job and with every part. Loaded manifests supply the
            // excluded paths, and the excludedPaths argument is used only when there is no
            // manifest, as in a rebuild.
            var ctx = new IndexingContext
            {
                Progress = progress,
                ExtHashSet = new HashSet<string>(extList, StringComparer.OrdinalIgnoreCase),
                ArchiveExts = BuildArchiveExtSet(ocrSettings),
                StartTime = DateTime.UtcNow,
                IndexDirPrefix = ToDirPrefix(cleanIndexPath),
                ExcludedPrefixes = BuildExcludedPrefixes(existingManifest?.ExcludedPaths ?? excludedPaths),
                IndexPath = indexPath
            };
            // Published before BeginOperation; the outer finally clears it and calls EndOperation
            // on every exit from the try block, including exceptions.
            _activeCtx = ctx;
            BeginOperation();
            _logger.LogInformation("Parçalı indeksleme BAŞLADI ({Mode}). {Count} kaynak: {Sources}",
                rebuild ? "oluşturma" : "güncelleme", roots.Count, string.Join(" | ", roots));
            ShardLease planLease = null;
            ShardLease updateLease = null;
            try
            {
                // A rebuild must hold the exclusive "plan" lease; failing to get it means another
                // machine is rebuilding. EnsureNoOtherActiveLeases then checks the index's other
                // leases while this one is held.
                if (rebuild)
                {
                    Directory.CreateDirectory(indexPath);
                    planLease = ShardLeaseManager.TryAcquire(indexPath, "plan", "plan", _logger)
                        ?? throw new IndexBusyException(Loc.T("Lucene_RebuildingElsewhere"));
                    EnsureNoOtherActiveLeases(indexPath, planLease);
                }
                else
                {
                    // An update is refused outright while any machine holds the plan lease.
                    if (ShardLeaseManager.IsLeaseActive(indexPath, "plan"))
                        throw new IndexBusyException(Loc.T("Lucene_RebuildingElsewhere"));
                    // On an incomplete index only work with unchanged settings may continue. A
                    // settings change is rejected with the pending part count, so the pending
                    // parts must be finished first.
                    if (ShardLayout.IsIncompleteShardedIndex(indexPath))
                    {
                        if (settingsChanged)
                        {
                            var pendingCount = existingManifest != null ? ShardLayout.FindPendingParts(indexPath, existingManifest).Count : 0;
                            _logger.LogWarning("Tamamlanmamış indekste ayar değişikliği reddedildi. Bekleyen parça: {Pending}, OCR/ASR: {Feature}, Uzantı/arşiv: {Ext}, Kaynak: {Sources}. {Path}",
                                pendingCount, previousOcr != null, extensionsChanged, sourceDelta != null, indexPath);
                            throw new InvalidOperationException(Loc.F("Lucene_PendingWorkBeforeSettingsFormat", pendingCount));
                        }
                        // Settings matched: process only unleased parts. Do not hold the global update lease while waiting for another machine.
                        _logger.LogInformation("Parçalı indeks henüz tamamlanmadı; yalnızca boştaki parçalar işlenecek. {Path}", indexPath);
                    }
                    else
                    {
                        // On a complete index the update lease is tried. If another machine holds
                        // it, a plain update still proceeds on unleased parts, but a settings
                        // change or a non-empty changeScope is refused.
                        updateLease = ShardLeaseManager.TryAcquire(indexPath, "update", "update", _logger);
                        if (updateLease == null)
                        {
                            if (settingsChanged || (changeScope != null && changeScope.Count > 0))
                                throw new IndexBusyException(Loc.T("Lucene_UpdatingElsewhere"));
                            _logger.LogInformation("Parçalı indeks başka bir bilgisayarda güncelleniyor; yalnızca boştaki parçalar işlenecek. {Path}", indexPath);
                        }
                        else if (settingsChanged)
                        {
                            // With the update lease held, the settings change is planned here.
                            // Only a pure source change, with no OCR/ASR, extension or re-analysis
                            // change, tries splitting existing parts for added roots. Removed
                            // roots are the sourceDelta entries the split did not handle: with
                            // sourceDelta [C,A] and C handled, removedSources is [A].
                            List<string> removedSources = null;
                            var partMoves = new List<PlannedPartMove>();
                            try
                            {
                                if (previousOcr == null && !extensionsChanged && !reanalyzeExisting && sourceDelta != null)
                                {
                                    ctx.CommitUserData = BuildCommitData(roots, extList, null, ocrSettings, null, 0);
                                    var split = await SplitPlanForAddedRootsAsync(indexPath, existingManifest, addedSources ?? new List<string>(), ctx, token).ConfigureAwait(false);
                                    partMoves = split.Moves;
                                    removedSources = sourceDelta.Where(p => !split.Handled.Contains(p)).ToList();
                                }
                                StartDistributedUpdate(indexPath, existingManifest, previousOcr, previousAsr, extensionsChanged, removedSources, partMoves.Select(m => m.Source.Id).ToList(), reanalyzeExisting, sourceDelta != null);
                                CompletePlannedMoves(indexPath, existingManifest, partMoves, ctx);
                            }
                            finally
                            {
                                // The planned moves are disposed whether planning succeeds or
                                // throws.
                                foreach (var move in partMoves) move.Dispose();
                            }
                            // After planning, the job receives settingsChanged false and no update
                            // lease. The lease is released here, before the build starts.
                            settingsChanged = false;
                            updateLease.Dispose();
                            updateLease = null;
                        }
                    }
                }

                // Recomputed after any planning from the final roots, extensions and OCR settings
                // that the job will use.
                ctx.CommitUserData = BuildCommitData(roots, extList, null, ocrSettings, null, 0);
                // The plan, build and update body runs in ShardedIndexJob, which takes these locals as its fields.
                var run = new ShardedIndexJob
                {
                    service = this, indexPath = indexPath, roots = roots, extList = extList, rebuild = rebuild, ctx = ctx,
                    ocrSettings = ocrSettings, asrSettings = asrSettings, updateResult = updateResult, changeScope = changeScope,
                    token = token, progress = progress, isAutomatic = isAutomatic, existingManifest = existingManifest,
                    previousOcr = previousOcr, previousAsr = previousAsr, settingsChanged = settingsChanged,
                    extensionsChanged = extensionsChanged, planLease = planLease, updateLease = updateLease,
                    excludedPaths = excludedPaths,
                };
                // Task.Run moves the job off the caller's context. A token already cancelled stops
                // the task from starting, and the exception reaches the finally below.
                await Task.Run(() => run.RunShardedUpdateAsync(), token).ConfigureAwait(false);
            }
            finally
            {
                // Cleanup runs in this order: context cleared, analyzer disposed, leases released,
                // then OCR/ASR workers stopped. The inner finally guarantees EndOperation even if
                // stopping workers throws.
                _activeCtx = null;
                ctx.Analyzer?.Dispose();
                planLease?.Dispose();
                updateLease?.Dispose();
                try
                {
                    _ocrService.ReleaseIfIdle();
                    _asrService.StopAllWorkers();
                }
                finally { EndOperation(); }
            }

            // Reached only after a successful run, because exceptions propagate through the
            // finally above without logging completion.
            _logger.LogInformation("Parçalı indeksleme TAMAMLANDI. {Count} dosya.", ctx.FileCount);
            return ctx.FileCount;
        }

        /// <summary>Waits while other machines hold this index's pending parts and returns the pending parts that have become unleased.
        /// Null means the manifest revision changed or no part is pending anymore.</summary>
        private async Task<List<ShardRange>> WaitForOtherMachinesAsync(string indexPath, ShardManifest manifest,
            List<ShardRange> ordered, int loopRevision, IndexingContext ctx, CancellationToken token)
        {
            // Ensures the waiting message is logged once per call rather than once per poll.
            var logged = false;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // A changed manifest revision ends the wait with null so the caller can
                    // reload. If the revision cannot be read, waiting continues.
                    if (TryReadRevision(indexPath, out var revisionNow, out _) && revisionNow != loopRevision)
                        return null;
                    var pendingIds = ShardLayout.FindPendingParts(indexPath, manifest);
                    // Progress shows parts done as ordered minus pending: 10 ordered with 3
                    // pending shows 7.
                    ctx.ShardsDone = ordered.Count - pendingIds.Count;
                    if (pendingIds.Count == 0)
                        return null;
                    ctx.WaitingForOthers = true;
                    if (!logged)
                    {
                        _logger.LogInformation("Bu bilgisayardaki parçalar bitti; diğer bilgisayarlardaki {Count} parça bekleniyor. {Path}", pendingIds.Count, indexPath);
                        logged = true;
                    }
                    ReportScanPhase(ctx, Loc.F("Lucene_WaitingOtherMachinesFormat", pendingIds.Count), true);
                    // Polls every 15 seconds. Cancellation during the delay throws, and the
                    // finally still resets WaitingForOthers.
                    await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
                    // Only pending parts whose lease is no longer active are returned for this
                    // machine to claim. While all pending parts stay leased, the loop keeps
                    // waiting.
                    var claimable = ordered.Where(s => pendingIds.Contains(s.Id)
                        && !ShardLeaseManager.IsLeaseActive(indexPath, ShardLayout.PartName(s.Id))).ToList();
                    if (claimable.Count > 0)
                        return claimable;
                }
            }
            finally { ctx.WaitingForOthers = false; }
        }

        /// <summary>
        /// Returns true only when this machine published the part. It returns false when the lease
        /// was lost or another machine published first, and cancellation is rethrown after trying
        /// to save progress.
        /// </summary>
        private async Task<bool> BuildShardAsync(string indexPath, ShardManifest manifest, ShardRange shard,
            List<KeyValuePair<string, (long Modified, long Size)>> files, int ordinal, IndexingContext parent,
            OcrSettings ocrSettings, ShardLease lease, CancellationToken token)
        {
            // The published part always goes into version directory 1 of the part.
            var finalDir = ShardLayout.PartVersionDir(indexPath, shard.Id, 1);
            var network = ShardPath.IsNetworkPath(indexPath);
            // Local work directory when the output is on the network.
            var workDir = network
                ? Path.Combine(App.TempFolderPath, "shards", manifest.IndexId, ShardLayout.PartName(shard.Id))
                : finalDir + ".tmp";
            var resumeFile = Path.Combine(workDir, ShardLayout.ResumeFileName);
            var signature = BuildResumeSignature(manifest, shard, ocrSettings, parent);
            // A shared partial whose signature matches may be adopted into workDir before the
            // resume check below reads it.
            TryAdoptSharedPartial(indexPath, shard.Id, workDir, signature);
            Dictionary<string, (long Modified, long Size)> done = null;
            try
            {
                // Resuming needs the marker file to equal the signature exactly. A read failure
                // falls back to a fresh build.
                if (Directory.Exists(workDir) && File.Exists(resumeFile) && string.Equals(File.ReadAllText(resumeFile), signature, StringComparison.Ordinal))
                    done = GetIndexState(workDir, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Yarım kalan parça okunamadı, baştan oluşturulacak: {Part}", ShardLayout.PartName(shard.Id));
                done = null;
            }
            // An empty resumable state is treated like none. The work dir is wiped and recreated,
            // and the signature is written first so a later interruption can still resume.
            if (done == null || done.Count == 0)
            {
                done = null;
                if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                Directory.CreateDirectory(workDir);
                File.WriteAllText(resumeFile, signature);
            }
            IReadOnlyList<KeyValuePair<string, (long Modified, long Size)>> remaining = files;
            var deletions = new List<string>();
            var skippedCount = 0;
            long workDone = 0;
            // Already-indexed files with the same modified time and size are skipped and their
            // work weight credited. Other already-indexed paths, changed or no longer listed, are
            // queued for deletion. Example: done a(10,100), b(20,50); files a(10,100), b(21,50), c
            // gives a skipped, b deleted and re-indexed, c indexed.
            if (done != null)
            {
                var targetByPath = new Dictionary<string, (long Modified, long Size)>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in files) targetByPath[f.Key] = f.Value;
                foreach (var (path, fp) in done)
                {
                    if (targetByPath.TryGetValue(path, out var target) && target.Modified == fp.Modified && target.Size == fp.Size)
                    { skippedCount++; workDone += WorkWeight(path, target.Size, ocrSettings); }
                    else deletions.Add(path);
                }
                // remaining keeps files absent from done or whose modified time or size differs.
                var doneSnapshot = done;
                remaining = files.Where(f => !doneSnapshot.TryGetValue(f.Key, out var fp)
                    || fp.Modified != f.Value.Modified || fp.Size != f.Value.Size).ToList();
            }
            var commitData = ShardCommitData(parent, shard.Id);
            // The part context shares the extension set, analyzer and exclusions with the parent.
            // It measures progress against all of the part's files and starts FileCount and
            // WorkDone at the skipped totals, so a resumed part does not restart from zero.
            var shardCtx = new IndexingContext
            {
                Progress = parent.Progress, ExtHashSet = parent.ExtHashSet, Analyzer = parent.Analyzer,
                StartTime = DateTime.UtcNow, IndexDirPrefix = parent.IndexDirPrefix,
                ExcludedPrefixes = parent.ExcludedPrefixes, Parent = parent,
                MessagePrefix = Loc.F("Lucene_PartPrefixFormat", ordinal, parent.ShardsTotal),
                ShardId = shard.Id, TotalCount = files.Count, CommitUserData = commitData,
                WorkOcr = ocrSettings, WorkTotal = files.Sum(f => WorkWeight(f.Key, f.Value.Size, ocrSettings)),
                FileCount = skippedCount,
                WorkDone = workDone
            };
            // Only the remaining files are queued for the indexing loop.
            foreach (var f in remaining) shardCtx.SystemFiles[f.Key] = f.Value;
            // Exposes this part to the parent's progress reporting; the finally below clears it.
            parent.CurrentShard = shardCtx;
            parent.CurrentPartStartUtc = DateTime.UtcNow;
            ReportScanPhase(parent, Loc.F("Lucene_PartIndexingFormat", ShardLayout.PartName(shard.Id), files.Count), true);
            _logger.LogInformation("Parça indeksleniyor: {Part} ({Count} dosya)", ShardLayout.PartName(shard.Id), files.Count);
            if (skippedCount > 0)
            {
                var leftCount = remaining.Count;
                ReportScanPhase(parent, Loc.F("Lucene_PartResumeFormat", ShardLayout.PartName(shard.Id), skippedCount, leftCount), true);
                _logger.LogInformation("Parça kaldığı yerden devam ediyor: {Part} ({Done} dosya hazır, {Left} dosya kaldı)",
                    ShardLayout.PartName(shard.Id), skippedCount, leftCount);
            }
            var savedOnCancel = false;
            try
            {
                using var dir = OpenIndexDirectory(workDir);
                using var writer = new IndexWriter(dir, BuildIndexWriterConfig(parent.Analyzer));
                shardCtx.Writer = writer;
                try
                {
                    // Stale documents are removed by exact path before re-indexing, so changed
                    // files do not appear twice.
                    foreach (var path in deletions) writer.DeleteDocuments(new Term("path_exact", path));
                    await RunIndexingLoopAsync(shardCtx, ocrSettings, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Merges to 3 segments when the target shard size is positive and below 20000,
                    // otherwise to 5: 15000 gives 3, while 0 or 50000 give 5.
                    writer.ForceMerge(manifest.TargetShardSize > 0 && manifest.TargetShardSize < 20000 ? 3 : 5);
                    token.ThrowIfCancellationRequested();
                    writer.SetCommitData(commitData);
                    writer.Commit();
                }
                catch (OperationCanceledException)
                {
                    // After the save, the cancellation is rethrown so callers still stop. If
                    // saving fails, uncommitted changes are rolled back instead.
                    try
                    {
                        // Persist the completed files already added to the index. Without this, a pause before the shard's normal COMPLETED state
                        // would discard even all completed files. This partial commit is intentionally the recovery point for a later plain update.
                        writer.SetCommitData(commitData);
                        writer.Commit();
                        // The compare-exchange of 0 with 0 only reads FileCount atomically, since
                        // the indexing loop may update it concurrently.
                        _logger.LogInformation("Parça durduruldu, {Done}/{Total} dosya kaydedildi; sonraki güncellemede kaldığı yerden devam edecek: {Part}",
                            System.Threading.Interlocked.CompareExchange(ref shardCtx.FileCount, 0, 0), files.Count, ShardLayout.PartName(shard.Id));
                        savedOnCancel = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Durdurulan parçanın ilerlemesi kaydedilemedi: {Part}", ShardLayout.PartName(shard.Id));
                        try { writer.Rollback(); } catch { }
                    }
                    throw;
                }
                catch
                {
                    // Any other failure discards uncommitted changes and rethrows. The work dir
                    // and its resume marker stay, so a later run can resume from the last commit.
                    try { writer.Rollback(); } catch { }
                    throw;
                }
            }
            finally
            {
                parent.CurrentShard = null;
                // The partial is published only after a successful save on cancel. By this point
                // the using declarations have already disposed the writer and directory.
                if (savedOnCancel) PublishPartial(indexPath, shard.Id, workDir, network);
            }

            // If another machine took over the lease, the local result is discarded. A null lease
            // skips this check.
            if (lease != null && !lease.VerifyOwnership())
            {
                _logger.LogWarning("Parça kirası başka bilgisayara geçmiş, sonuç yayımlanmadı: {Part}", ShardLayout.PartName(shard.Id));
                try { Directory.Delete(workDir, true); } catch { }
                return false;
            }
            try { File.Delete(resumeFile); } catch { } // the resume marker itself must not enter the version
            // False means another machine already published this part, so this result is dropped.
            if (!PublishShard(workDir, finalDir, network))
            {
                _logger.LogInformation("Parça başka bir bilgisayar tarafından yayımlanmış, bu sonuç atıldı: {Part}", ShardLayout.PartName(shard.Id));
                return false;
            }
            _logger.LogInformation("Parça yayımlandı: {Part} ({Count} dosya)", ShardLayout.PartName(shard.Id), shardCtx.FileCount);
            // After publishing, older partials of the part are removed and the change stamp is
            // touched. The settings revision is recorded only when it is above 1.
            DeleteOlderPartials(indexPath, shard.Id, null);
            if (manifest.SettingsRevision > 1)
                ShardLayout.WritePartRevision(indexPath, shard.Id, manifest.SettingsRevision);
            TouchChangeStamp(indexPath);
            try
            {
                // Duration is measured from the first set value among the lease acquisition time,
                // the part start time and the part context's start time.
                var acquired = parent.CurrentPartAcquiredUtc != default ? parent.CurrentPartAcquiredUtc : parent.CurrentPartStartUtc != default ? parent.CurrentPartStartUtc : shardCtx.StartTime;
                // A stats write failure is logged at debug level only. The part is already
                // published, so the method still returns true.
                ShardStatsStore.Write(indexPath, new ShardPartStats
                {
                    ShardId = shard.Id, Files = files.Count, DurationSeconds = (DateTime.UtcNow - acquired).TotalSeconds,
                    Machine = Environment.MachineName, FinishedUtc = DateTime.UtcNow, Revision = manifest.SettingsRevision
                });
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Parça istatistiği yazılamadı: {Part}", ShardLayout.PartName(shard.Id)); }
            return true;
        }

        /// <summary>
        /// The signature joins, with newlines, the index id, the serialized shard range, the
        /// settings revision, the constant 4, the OCR and ASR content keys, and the sorted
        /// extension list. Any difference stops earlier work from being resumed. Extensions sort
        /// case-insensitively, so {".pdf", ".DOCX"} becomes ".DOCX;.pdf".
        /// </summary>
        private static string BuildResumeSignature(ShardManifest manifest, ShardRange shard, OcrSettings ocrSettings, IndexingContext parent)
        {
            var ext = string.Join(";", (parent.ExtHashSet ?? new HashSet<string>()).OrderBy(e => e, StringComparer.OrdinalIgnoreCase));
            return string.Join("\n", manifest.IndexId, JsonConvert.SerializeObject(shard),
                manifest.SettingsRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                4.ToString(System.Globalization.CultureInfo.InvariantCulture),
                OcrContentKey(ocrSettings), AsrContentKey(manifest.AsrSettings), ext);
        }

        // A pending part is resumable (safe without a lease) in three layouts: a partial (crash/pause), a local work copy
        // of a network index, or a tmp work dir beside the parts. All signature-gated inside BuildShardAsync.
        public static bool HasResumableWork(string indexPath)
        {
            // A missing or unreadable manifest, or any exception, yields false.
            try
            {
                if (!ShardManifestStore.TryLoad(indexPath, out var manifest, out _) || manifest == null) return false;
                if (ShardLayout.FindPartialParts(indexPath).Count > 0) return true;
                // Matches BuildShardAsync's local work layout for network indexes; any resume
                // marker anywhere beneath it counts.
                var localWorkRoot = Path.Combine(App.TempFolderPath, "shards", manifest.IndexId);
                if (Directory.Exists(localWorkRoot) && Directory.EnumerateFiles(localWorkRoot, ShardLayout.ResumeFileName, SearchOption.AllDirectories).Any())
                    return true;
                // A ".tmp" directory counts only when it contains a resume marker.
                var parts = ShardLayout.PartsDir(indexPath);
                return Directory.Exists(parts)
                    && Directory.EnumerateDirectories(parts, "*.tmp")
                        .Any(d => File.Exists(Path.Combine(d, ShardLayout.ResumeFileName)));
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies recursively and overwrites files with the same name. Files already in the target
        /// that the source lacks are kept.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.EnumerateFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (var dir in Directory.EnumerateDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        // Snapshot stamp of a crash-saved work dir, bound to the plan signature; -1 when the copy is not usable.
        private static long ReadSavedStamp(string workDir, string signature)
        {
            try
            {
                // Returns -1 when the marker is missing or mismatched or on an IO error. It
                // returns 0 when the signature matches but "odak.saved" is missing or unparsable,
                // and otherwise the parsed stamp.
                var resume = Path.Combine(workDir, ShardLayout.ResumeFileName);
                if (!File.Exists(resume) || !string.Equals(File.ReadAllText(resume), signature, StringComparison.Ordinal)) return -1;
                var stampFile = Path.Combine(workDir, "odak.saved");
                return File.Exists(stampFile) && long.TryParse(File.ReadAllText(stampFile), out var s) ? s : 0L;
            }
            catch { return -1; }
        }
    }
}
