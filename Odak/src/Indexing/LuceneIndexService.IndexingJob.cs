/*
 * Updates a Lucene index incrementally. RunAsync reads the stored index state, scans every
 * available root and then pending archives, and compares what it scanned against the index. The
 * differences become additions, updates, removals and moved-file pairs. Unchanged files are also
 * queued again when OCR, ASR or recovered-file handling now applies to them, and in trial mode new
 * additions are capped. When there is nothing to do, only metadata is committed. Otherwise one
 * IndexWriter, shared through ctx, applies deletes and moves, re-analyzes legacy documents, and
 * runs per-file and per-archive tasks limited by a semaphore before committing. On cancellation
 * the work done so far is committed with keepAnalyzer and the exception is rethrown.
 */
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Odak.Localization;
using Odak.Models;
using Odak.Indexing.Extraction;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        private sealed partial class IndexingJob
        {
            public async Task RunAsync()
            {
                // The scan phase is reported as indeterminate because the number of files is still
                // unknown.
                ReportScanPhase(locals.ctx, Loc.T("Lucene_ReadingIndex"), true, null);
                // docRevisions is handed to GetIndexState only in reanalyze mode.
                // NeedsRevisionUpgrade reads it later to pick documents for re-analysis.
                var docRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var oldIndexState = locals.Service.GetIndexState(locals.indexPath,
                    reanalyzeLegacy ? docRevisions : null);
                // Keys containing "||" are entries inside an archive, so the hint counts only
                // plain files. For example, the keys "a.txt", "b.pdf" and "x.zip||c.txt" give a
                // hint of 2.
                locals.ctx.ScanTotalHint = oldIndexState.Keys.Count(k => !k.Contains("||"));
                locals.ctx.KnownIndexState = oldIndexState;
                // Earlier archive entries are given to the scan context only when the extension
                // set and the OCR archive key match the stored metadata. Otherwise this method
                // leaves KnownArchiveEntries unset.
                if (SameExtensions(existingMetadata?.Extensions, locals.extensionsToInclude)
                    && locals.Service.ArchiveKey(existingMetadata?.OcrSettings) == locals.Service.ArchiveKey(locals.ocrSettings))
                    locals.ctx.KnownArchiveEntries = GroupArchiveEntries(oldIndexState);

                ReportScanPhase(locals.ctx, Loc.T("Lucene_ScanningFiles"), true, null);
                // Roots are scanned one after another, with cancellation checked before each root.
                // Results build up in ctx.SystemFiles.
                foreach (var scanRoot in availableRoots) { locals.token.ThrowIfCancellationRequested(); await locals.Service.ScanFileSystemIterativeAsync(scanRoot, locals.ctx, locals.token).ConfigureAwait(false); }
                // Archives recorded during the file-system scan are processed only after every
                // root is done.
                locals.Service.ScanPendingArchives(locals.ctx, locals.token);

                // This phase is reported as indeterminate as well, since detection runs before
                // TotalCount is known.
                ReportScanPhase(locals.ctx, Loc.T("Lucene_DetectingChanges"), true, null);
                var filesToAdd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var updateList = new List<string>(); // güncellenecekler
                var filesToRemove = new List<string>();

                // A scanned key missing from the old state is an addition. A key whose size or
                // modified ticks differ is an update. For example, the same size with newer ticks
                // still counts as an update.
                foreach (var kv in locals.ctx.SystemFiles)
                    if (!oldIndexState.ContainsKey(kv.Key))
                        filesToAdd.Add(kv.Key);
                    else if (kv.Value.Size != oldIndexState[kv.Key].Size
                          || kv.Value.ModifiedTicks != oldIndexState[kv.Key].ModifiedTicks)
                        updateList.Add(kv.Key);

                // updateSet mirrors updateList for fast lookups, and the two are always extended
                // together.
                var updateSet = new HashSet<string>(updateList, StringComparer.OrdinalIgnoreCase);

                // Güncelleme: OCR/ASR bu turda açıldıysa ya da ayarları değiştiyse değişmemiş dosyalar da yeniden işlenir.
                int newOcrReprocess = 0;
                // This flag is computed once because it depends only on settings, not on any
                // single file.
                var recoveredFeatureNew = locals.Service.RecoveredFeatureNew(locals.ocrSettings, locals.previousOcr, locals.previousAsr);
                foreach (var kv in locals.ctx.SystemFiles)
                {
                    // Only plain files that are already indexed and unchanged are checked here.
                    // New and already-updated files are handled elsewhere.
                    if (kv.Key.Contains("||") || !oldIndexState.ContainsKey(kv.Key) || updateSet.Contains(kv.Key)) continue;
                    string key = kv.Key;
                    string ext = Path.GetExtension(key).ToLowerInvariant();
                    long size = kv.Value.Size;
                    // A file needs OCR again when OCR is now on, allowed by the current limits,
                    // enabled for this extension and the file size is within bounds, and when OCR
                    // was previously off, this extension was previously excluded, or the OCR
                    // parameters changed. If previousOcr is null, the first test is true, so the
                    // file qualifies.
                    bool reqOcr = IsOcrCandidateExtension(ext) && locals.ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex && FeatureExtAllowed(locals.ocrSettings.Extensions, ext) && size >= OcrMinFileBytes && size <= OcrMaxFileBytes && (!(locals.previousOcr?.IsEnabled ?? false) || !FeatureExtAllowed(locals.previousOcr.Extensions, ext) || OcrParamsChanged(locals.previousOcr, locals.ocrSettings));
                    // ASR follows the same rule, with no minimum size and a maximum of 0x80000000
                    // bytes (2 GiB).
                    bool reqAsr = IsAsrCandidateExtension(ext) && locals.Service._currentAsrSettings.IsEnabled && App.CurrentLimits.AsrAllowedInIndex && FeatureExtAllowed(locals.Service._currentAsrSettings.Extensions, ext) && size <= 0x80000000L && (!(locals.previousAsr?.IsEnabled ?? false) || !FeatureExtAllowed(locals.previousAsr.Extensions, ext) || AsrParamsChanged(locals.previousAsr, locals.Service._currentAsrSettings));
                    // OCR'ın içerik indeksleme ayarı değiştiyse yeniden işle.
                    bool reqContentChanged = locals.previousOcr != null && locals.previousOcr.IndexContent != locals.ocrSettings.IndexContent;
                    // .eyp files are re-OCRed with no extension filter and no size bounds,
                    // whenever OCR was off before or its parameters changed.
                    bool reqEypOcr = ext == ".eyp" && locals.ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex && (!(locals.previousOcr?.IsEnabled ?? false) || OcrParamsChanged(locals.previousOcr, locals.ocrSettings));
                    // recoveredFeatureNew applies only to extensions that FileProcessor treats as
                    // recovered.
                    bool reqRecovered = recoveredFeatureNew && FileProcessor.IsRecoveredExtension(ext);
                    // The counter includes every reason above, not just OCR.
                    if (reqOcr || reqAsr || reqContentChanged || reqEypOcr || reqRecovered) { updateList.Add(key); updateSet.Add(key); newOcrReprocess++; }
                }
                // This is logged only when at least one unchanged file was queued again.
                if (newOcrReprocess > 0) locals.Service._logger.LogInformation("Güncelleme: OCR/ASR yeni açıldığı için {Count} mevcut dosya yeniden işlenecek.", newOcrReprocess);

                // Kökü veya alt klasörü taranamayan kök/arşiv içindeki kayıtları silme: taranamadı diye kayıt silinmiş gibi davranmak bir dosyayı eklemeden silen, geri alınamaz bir sonuç verirdi.
                var failedScanPrefixes = locals.ctx.FailedScanPrefixes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // skipped counts old entries kept because they sit under a location that failed to
                // scan.
                int skipped = 0;
                // Küçük/büyük harf yeniden adlandırmaları ayrıca not edilir.
                var caseRenames = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each old entry is still present (checked only for a case rename), kept because
                // its location failed to scan, or scheduled for removal.
                foreach (var kv in oldIndexState)
                {
                    // caseRenames is later passed to UpdateFileAsync.
                    if (locals.ctx.SystemFiles.ContainsKey(kv.Key)) { NoteCaseRename(updateSet, kv.Key, caseRenames); continue; }
                    if (failedScanPrefixes.Length > 0 && IsUnderFailedPrefix(kv.Key, failedScanPrefixes)) { skipped++; continue; }
                    filesToRemove.Add(kv.Key);
                }
                if (skipped > 0) locals.Service._logger.LogWarning("Güncelleme: {Count} dosya taranamayan klasör/arşiv altında olduğu için silinmedi. Taranamayan konum sayısı: {Prefixes}", skipped, failedScanPrefixes.Length);

                // Hızlı tespit: aynı ad, boyut ve zaman damgasına sahip silinen/eklenen dosya çiftleri taşınma sayılır.
                var movedPairs = new List<(string oldPath, string newPath, long ticks, long size)>();
                // movedOldPaths lets the removal loop below skip old paths that the move handling
                // deletes itself.
                var movedOldPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Move detection runs only when both additions and removals exist.
                if (filesToAdd.Count > 0 && filesToRemove.Count > 0)
                {
                    // The signature is file name|size|ticks. A queue per signature pairs files
                    // that share a signature in first-in, first-out order, so one old path is
                    // never matched twice.
                    var removeBySig = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var oldKey in filesToRemove)
                    {
                        // Archive entries take no part in move detection.
                        if (oldKey.Contains("||")) continue;
                        var st = oldIndexState[oldKey];
                        var sig = $"{Path.GetFileName(oldKey)}|{st.Size}|{st.ModifiedTicks}";
                        if (!removeBySig.TryGetValue(sig, out var q)) removeBySig[sig] = q = new Queue<string>();
                        q.Enqueue(oldKey);
                    }
                    if (removeBySig.Count > 0)
                    {
                        // The loop walks a copy because matched keys are removed from filesToAdd
                        // during the loop. For example, an old "C:\a\r.pdf" and a new "D:\b\r.pdf"
                        // with the same size and ticks become one pair.
                        foreach (var newKey in filesToAdd.ToList())
                        {
                            if (newKey.Contains("||")) continue;
                            var fi = locals.ctx.SystemFiles[newKey];
                            var sig = $"{Path.GetFileName(newKey)}|{fi.Size}|{fi.ModifiedTicks}";
                            if (removeBySig.TryGetValue(sig, out var q) && q.Count > 0)
                            {
                                var oldKey = q.Dequeue();
                                movedPairs.Add((oldKey, newKey, fi.ModifiedTicks, fi.Size));
                                movedOldPaths.Add(oldKey);
                                filesToAdd.Remove(newKey);
                            }
                        }
                    }
                }

                // Moved old paths are left out here because they are deleted later, together with
                // their replacement.
                var finalRemove = new List<Term>();
                foreach (var f in filesToRemove)
                {
                    if (movedOldPaths.Contains(f)) continue;
                    finalRemove.Add(new Term("path_exact", f));
                    // updateResult is locked because the worker tasks started later write to it
                    // too.
                    lock (locals.updateResult) locals.updateResult.Deleted.Add(f);
                }

                // Deneme sürümü: mevcut kayıtlarla birlikte dosya sınırını aşmasın.
                if (App.CurrentLimits.IsTrialMode)
                {
                    var max = App.CurrentLimits.MaxIndexFiles;
                    // The budget is the limit minus the entries left after removals. For example,
                    // a limit of 1000, 950 old entries and 10 removals give 60 slots. Moved files
                    // are not counted against it.
                    var remainingBudget = Math.Max(0, max - (oldIndexState.Count - finalRemove.Count));
                    if (filesToAdd.Count > remainingBudget)
                    {
                        var skippedCount = filesToAdd.Count - remainingBudget;
                        // HashSet enumeration order is not defined, so which new files are kept is
                        // arbitrary.
                        var keep = filesToAdd.Take(remainingBudget).ToList();
                        filesToAdd.Clear();
                        foreach (var k in keep) filesToAdd.Add(k);
                        locals.Service._logger.LogInformation("Kısıtlı mod: {Skipped} yeni dosya {Max} dosya sınırı nedeniyle eklenmedi.", skippedCount, max);
                        locals.progress.Report(new ProgressReportModel { Message = Loc.F("Lucene_TrialSkippedFormat", skippedCount, max), IsIndeterminate = true });
                    }
                }

                // Yeniden çözümleme modunda eski kayıtlar saklanan içerikten yeniden çözümlenir.
                var reanalyzePaths = reanalyzeLegacy ? oldIndexState.Keys.Where(k => NeedsRevisionUpgrade(k, locals.ctx, filesToAdd, updateSet, docRevisions) && LooksRecoveredDocExt(Path.GetExtension(k))).ToList() : new List<string>();

                // TotalCount counts items. WorkTotal below weighs them so that progress reflects
                // heavier work.
                locals.ctx.TotalCount = filesToAdd.Count + updateList.Count + finalRemove.Count + movedPairs.Count + reanalyzePaths.Count;
                // İlerleme için iş ağırlıklı sayılır.
                locals.ctx.WorkOcr = locals.ocrSettings;
                // Removals, moves and re-analyses count as 1 each. Additions and updates are
                // weighted by WorkWeightOf.
                locals.ctx.WorkTotal = finalRemove.Count + movedPairs.Count + reanalyzePaths.Count
                    + filesToAdd.Concat(updateList).Sum(locals.WorkWeightOf);

                // Even when nothing changed, metadata is committed so that the current sources,
                // extensions, OCR settings and analyzer are recorded.
                if (locals.ctx.TotalCount == 0)
                {
                    // Each using declaration is disposed at the end of this block, in reverse
                    // order: writer, then analyzer, then directory.
                    using var d = OpenIndexDirectory(locals.indexPath);
                    using var a = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
                    using var w = new IndexWriter(d, BuildIndexWriterConfig(a));
                    locals.Service.CommitWithMetadata(w, locals.sourcePaths, locals.extensionsToInclude, existingMetadata, locals.ocrSettings, finalAnalyzer);
                    // The cache is invalidated so that later searches open the new commit.
                    locals.Service.InvalidateSearcherCache(locals.indexPath);
                }
                else
                {
                    if (movedPairs.Count > 0) locals.Service._logger.LogInformation("Taşınma tespiti: {Count} dosya taşınmış/yeniden adlandırılmış görünüyor.", movedPairs.Count);
                    using (var d = OpenIndexDirectory(locals.indexPath))
                    {
                        // The analyzer and the writer are stored on ctx so that the worker tasks
                        // share one writer session.
                        locals.ctx.Analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
                        var cfg = BuildIndexWriterConfig(locals.ctx.Analyzer);
                        // ctx.Writer still points to this writer after the using block disposes
                        // it.
                        using var writer = locals.ctx.Writer = new IndexWriter(d, cfg);

                        try
                        {
                            if (finalRemove.Any())
                            {
                                locals.ctx.Writer.DeleteDocuments(finalRemove.ToArray());
                                // Deletes count as finished files and finished work in the
                                // progress totals.
                                Interlocked.Add(ref locals.ctx.FileCount, finalRemove.Count);
                                AddWork(locals.ctx, finalRemove.Count);
                            }

                            // Taşınanlar: saklanan içerik varsa belge yeniden ayrıştırılmadan kopyalanır.
                            int cheapMoved = 0;
                            foreach (var m in movedPairs)
                            {
                                locals.token.ThrowIfCancellationRequested();
                                FeatureCoverage mcov;
                                // A null result means no stored content exists, so the move cannot
                                // be copied cheaply.
                                var storedText = locals.Service.TryGetStoredContentForMove(locals.indexPath, m.oldPath, out mcov);
                                if (storedText != null)
                                {
                                    // The new document is built from the stored text, and mcov
                                    // marks the same feature coverage on it.
                                    var doc = BuildLuceneDocument(m.newPath, Path.GetExtension(m.newPath), m.ticks, m.size, storedText);
                                    mcov.ApplyTo(doc, true, true);
                                    locals.ctx.Writer.AddDocument(doc);
                                    // The old document is deleted in the same uncommitted session,
                                    // so both changes land in one commit.
                                    locals.ctx.Writer.DeleteDocuments(new Term("path_exact", m.oldPath));
                                    lock (locals.updateResult) { locals.updateResult.Added.Add(m.newPath); locals.updateResult.Deleted.Add(m.oldPath); }
                                    cheapMoved++;
                                    var mc = Interlocked.Increment(ref locals.ctx.FileCount);
                                    AddWork(locals.ctx, 1);
                                    ReportProgressThrottled(locals.ctx, Loc.F("Lucene_MovedFormat", Path.GetFileName(m.newPath)), m.newPath, mc);
                                }
                                else
                                {
                                    // Without stored content, the new path goes back into
                                    // filesToAdd and is fully processed below. The old document is
                                    // still deleted now.
                                    filesToAdd.Add(m.newPath);
                                    locals.ctx.Writer.DeleteDocuments(new Term("path_exact", m.oldPath));
                                    lock (locals.updateResult) locals.updateResult.Deleted.Add(m.oldPath);
                                }
                            }
                            if (movedPairs.Count > 0) locals.Service._logger.LogInformation("Taşınma: {Cheap} dosya kopyalandı (parse/OCR yapılmadan), {Re} dosya yeniden işlenecek.", cheapMoved, movedPairs.Count - cheapMoved);

                            // Saklanan içerikten yeniden çözümleme; dönen yollar yeniden işlenir.
                            if (reanalyzePaths.Count > 0)
                            {
                                // ReanalyzeFromStored returns the paths it could not handle from
                                // stored content, and each of them joins updateList.
                                foreach (var path in locals.Service.ReanalyzeFromStored(locals.indexPath, locals.ctx, reanalyzePaths, locals.token))
                                {
                                    // A re-analyzed path was already counted as 1 unit, so only
                                    // the rest of its weight is added. A weight of 5 adds 4.
                                    long extra = locals.ctx.SystemFiles.TryGetValue(path, out var scanned) ? locals.Service.WorkWeight(path, scanned.Size, locals.ocrSettings) - 1 : 0;
                                    if (extra > 0) Interlocked.Add(ref locals.ctx.WorkTotal, extra);
                                    updateList.Add(path);
                                }
                            }

                            // The degree of parallelism depends on the OCR settings.
                            var maxDegree = locals.Service.GetMaxDegreeOfParallelism(locals.ocrSettings);
                            using var sem = new SemaphoreSlim(maxDegree);

                            // Plain files and archive entries are split here because archive
                            // entries are processed per archive.
                            var allFilesToProcess = filesToAdd.Concat(updateList).Where(p => !p.Contains("||")).ToList();
                            var allArchiveProcessing = filesToAdd.Concat(updateList).Where(p => p.Contains("||")).ToList();
                            // Entries are grouped by the part before "||". For example,
                            // "x.zip||a.txt" and "x.zip||b.txt" form one group, "x.zip".
                            var grouped = allArchiveProcessing.GroupBy(p => p.Split(new[] { "||" }, 2, StringSplitOptions.None)[0], StringComparer.OrdinalIgnoreCase).ToList();
                            // This snapshot includes the paths from re-analysis, so an archive
                            // task can tell updates from additions.
                            var updateKeySet = new HashSet<string>(updateList, StringComparer.OrdinalIgnoreCase);
                            var tasks = new List<Task>(allFilesToProcess.Count + grouped.Count);

                            try
                            {
                                // Arşiv dışı dosyalar: RAM kritikse beklenir, eşzamanlılık semaphore ile sınırlanır.
                                foreach (var path in allFilesToProcess)
                                {
                                    locals.token.ThrowIfCancellationRequested();
                                    // While memory is critical, new work waits before it takes a
                                    // slot.
                                    await ThrottleIfRamCriticalAsync(locals.token).ConfigureAwait(false);
                                    await sem.WaitAsync(locals.token).ConfigureAwait(false);
                                    // A slot is taken before the task starts, and the semaphore is
                                    // passed into the task. This method never releases it.
                                    // Task.Run gets CancellationToken.None so that a task, once
                                    // queued, always runs.
                                    tasks.Add(Task.Run(() => locals.Service.UpdateFileAsync(path, locals.ctx, filesToAdd, caseRenames, locals.ocrSettings, locals.updateResult, sem, locals.token), CancellationToken.None));
                                }

                                // Arşivler: her arşiv grubu tek görevde işlenir; önce arşiv kilidi alınır.
                                foreach (var archive in grouped)
                                {
                                    locals.token.ThrowIfCancellationRequested();
                                    await ThrottleIfRamCriticalAsync(locals.token).ConfigureAwait(false);
                                    // The archive lock is taken before the semaphore. If waiting
                                    // for the semaphore fails, the lock is released before the
                                    // exception is rethrown.
                                    await _archiveLock.WaitAsync(locals.token).ConfigureAwait(false);
                                    try
                                    {
                                        await sem.WaitAsync(locals.token).ConfigureAwait(false);
                                    }
                                    catch { _archiveLock.Release(); throw; }
                                    // These locals capture this group's values for the lambda.
                                    var archivePath = archive.Key;
                                    var keys = archive.ToList();
                                    tasks.Add(Task.Run(() => locals.Service.UpdateArchiveGroupAsync(archivePath, keys, updateKeySet, locals.ocrSettings, locals.ctx, locals.updateResult, sem, locals.token), CancellationToken.None));
                                }
                            }
                            finally
                            {
                                // Başlatılan tüm görevlerin bitmesi beklenir; görev hataları burada yutulur.
                                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
                            }

                            // After every task has finished, a pending cancellation sends control
                            // to the partial-commit path instead of the full commit.
                            locals.token.ThrowIfCancellationRequested();
                            // A full commit records finalAnalyzer, while the partial commit below
                            // records keepAnalyzer.
                            locals.Service.CommitWithMetadata(locals.ctx.Writer!, locals.sourcePaths, locals.extensionsToInclude, existingMetadata, locals.ocrSettings, finalAnalyzer);
                            locals.Service.InvalidateSearcherCache(locals.indexPath);
                        }
                        catch (OperationCanceledException)
                        {
                            // İptal: o ana kadarki değişiklikler kaydedilir.
                            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(locals.Service._logger, "Güncelleme iptal edildi → Partial Commit.");
                            // Changes made so far, including deletes and moves, are committed so
                            // that completed work survives the cancellation.
                            locals.Service.CommitWithMetadata(locals.ctx.Writer!, locals.sourcePaths, locals.extensionsToInclude, existingMetadata, locals.ocrSettings, keepAnalyzer);
                            locals.Service.InvalidateSearcherCache(locals.indexPath);
                            // The exception is rethrown so that the caller still sees the
                            // cancellation.
                            throw;
                        }
                    }
                }
            }
        }
    }
}
