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
            /// <summary>
            /// Runs one incremental update: read stored state, rescan roots, classify keys as add,
            /// update, remove or move, then apply everything through a single writer and commit.
            /// Keys containing "||" are archive entries, with the archive path before the
            /// separator.
            /// </summary>
            public async Task RunAsync()
            {
                ReportScanPhase(_ls.ctx, Loc.T("Lucene_ReadingIndex"), true, null);
                var docRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var oldIndexState = _ls.Service.GetIndexState(_ls.indexPath,
                    reanalyzeLegacy ? docRevisions : null);
                // Only top-level files count toward the scan hint; archive entries are excluded so
                // the hint matches what the filesystem scan will visit.
                _ls.ctx.ScanTotalHint = oldIndexState.Keys.Count(k => !k.Contains("||"));
                _ls.ctx.KnownIndexState = oldIndexState;
                // Known archive entries are reused only when the extension set and OCR archive key
                // both match the stored metadata; otherwise every archive is rescanned from
                // scratch.
                if (SameExtensions(existingMetadata?.Extensions, _ls.extensionsToInclude)
                    && _ls.Service.ArchiveKey(existingMetadata?.OcrSettings) == _ls.Service.ArchiveKey(_ls.ocrSettings))
                    _ls.ctx.KnownArchiveEntries = GroupArchiveEntries(oldIndexState);

                ReportScanPhase(_ls.ctx, Loc.T("Lucene_ScanningFiles"), true, null);
                foreach (var scanRoot in availableRoots) { _ls.token.ThrowIfCancellationRequested(); await _ls.Service.ScanFileSystemIterativeAsync(scanRoot, _ls.ctx, _ls.token).ConfigureAwait(false); }
                _ls.Service.ScanPendingArchives(_ls.ctx, _ls.token);

                ReportScanPhase(_ls.ctx, Loc.T("Lucene_DetectingChanges"), true, null);
                var filesToAdd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var updateList = new List<string>(); // güncellenecekler
                var filesToRemove = new List<string>();

                // A file counts as changed when either its length or its last-write ticks differ;
                // an unchanged size with a new timestamp still triggers an update.
                foreach (var kv in _ls.ctx.SystemFiles)
                    if (!oldIndexState.ContainsKey(kv.Key))
                        filesToAdd.Add(kv.Key);
                    else if (kv.Value.Size != oldIndexState[kv.Key].Size
                          || kv.Value.ModifiedTicks != oldIndexState[kv.Key].ModifiedTicks)
                        updateList.Add(kv.Key);

                // The set mirrors updateList so membership checks stay constant-time; both must be
                // kept in step whenever a key is added.
                var updateSet = new HashSet<string>(updateList, StringComparer.OrdinalIgnoreCase);

                // Güncelleme: OCR/ASR bu turda açıldıysa ya da ayarları değiştiyse değişmemiş dosyalar da yeniden işlenir.
                int newOcrReprocess = 0;
                var ocrFeatureNew = _ls.Service.RecoveredFeatureNew(_ls.ocrSettings, _ls.previousOcr, _ls.previousAsr);
                foreach (var kv in _ls.ctx.SystemFiles)
                {
                    // Only unchanged top-level files already in the index are considered here;
                    // new, already-updated and archive-entry keys are handled elsewhere, so
                    // nothing is queued twice.
                    if (kv.Key.Contains("||") || !oldIndexState.ContainsKey(kv.Key) || updateSet.Contains(kv.Key)) continue;
                    string curKeyOcr = kv.Key;
                    string extOcr = Path.GetExtension(curKeyOcr).ToLowerInvariant();
                    long SizeOcr = kv.Value.Size;
                    // OCR reprocessing applies only when OCR is currently allowed for this
                    // extension and size, and was previously off, excluded this extension, or used
                    // different parameters.
                    bool reqOcr = IsOcrCandidateExtension(extOcr) && _ls.ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex && FeatureExtAllowed(_ls.ocrSettings.Extensions, extOcr) && SizeOcr >= OcrMinFileBytes && SizeOcr <= OcrMaxFileBytes && (!(_ls.previousOcr?.IsEnabled ?? false) || !FeatureExtAllowed(_ls.previousOcr.Extensions, extOcr) || OcrParamsChanged(_ls.previousOcr, _ls.ocrSettings));
                    // The ASR size cap is 0x80000000 bytes, which is 2 GiB; larger audio or video
                    // files are never queued for speech reprocessing.
                    bool reqAsr = IsAsrCandidateExtension(extOcr) && _ls.Service._currentAsrSettings.IsEnabled && App.CurrentLimits.AsrAllowedInIndex && FeatureExtAllowed(_ls.Service._currentAsrSettings.Extensions, extOcr) && SizeOcr <= 0x80000000L && (!(_ls.previousAsr?.IsEnabled ?? false) || !FeatureExtAllowed(_ls.previousAsr.Extensions, extOcr) || AsrParamsChanged(_ls.previousAsr, _ls.Service._currentAsrSettings));
                    // OCR'ın içerik indeksleme ayarı değiştiyse yeniden işle.
                    bool reqExifNew = _ls.previousOcr != null && _ls.previousOcr.IndexContent != _ls.ocrSettings.IndexContent;
                    bool reqGitLink = extOcr == ".eyp" && _ls.ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex && (!(_ls.previousOcr?.IsEnabled ?? false) || OcrParamsChanged(_ls.previousOcr, _ls.ocrSettings));
                    bool reqWhtMono = ocrFeatureNew && FileProcessor.IsRecoveredExtension(extOcr);
                    // Any single reason is enough; the key goes into both updateList and updateSet
                    // so later loops see it as already scheduled.
                    if (reqOcr || reqAsr || reqExifNew || reqGitLink || reqWhtMono) { updateList.Add(curKeyOcr); updateSet.Add(curKeyOcr); newOcrReprocess++; }
                }
                if (newOcrReprocess > 0) _ls.Service._logger.LogInformation("Güncelleme: OCR/ASR yeni açıldığı için {Count} mevcut dosya yeniden işlenecek.", newOcrReprocess);

                // Kökü veya alt klasörü taranamayan kök/arşiv içindeki kayıtları silme: taranamadı diye kayıt silinmiş gibi davranmak bir dosyayı eklemeden silen, geri alınamaz bir sonuç verirdi.
                var failedScanPrefixes = _ls.ctx.FailedScanPrefixes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                int skipped = 0;
                // Küçük/büyük harf yeniden adlandırmaları ayrıca not edilir.
                var caseRenames = new Dictionary<string, string>(StringComparer.Ordinal);
                // An old key still present on disk is kept; otherwise it is deleted unless it lies
                // under a root or archive that failed to scan.
                foreach (var kv in oldIndexState)
                {
                    // The key matched case-insensitively, so it may differ in case from the
                    // scanned path; NoteCaseRename records that pair.
                    if (_ls.ctx.SystemFiles.ContainsKey(kv.Key)) { NoteCaseRename(updateSet, kv.Key, caseRenames); continue; }
                    if (failedScanPrefixes.Length > 0 && IsUnderFailedPrefix(kv.Key, failedScanPrefixes)) { skipped++; continue; }
                    filesToRemove.Add(kv.Key);
                }
                if (skipped > 0) _ls.Service._logger.LogWarning("Güncelleme: {Count} dosya taranamayan klasör/arşiv altında olduğu için silinmedi. Taranamayan konum sayısı: {Prefixes}", skipped, failedScanPrefixes.Length);

                // Hızlı tespit: aynı ad, boyut ve zaman damgasına sahip silinen/eklenen dosya çiftleri taşınma sayılır.
                var movedPairs = new List<(string oldPath, string newPath, long ticks, long size)>();
                var movedOldPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Move detection only runs when there are both removals and additions; a signature
                // is file name, length and write ticks, so a renamed file is never treated as
                // moved.
                if (filesToAdd.Count > 0 && filesToRemove.Count > 0)
                {
                    var removeBySig = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var oldKey in filesToRemove)
                    {
                        if (oldKey.Contains("||")) continue;
                        var st = oldIndexState[oldKey];
                        var sig = $"{Path.GetFileName(oldKey)}|{st.Size}|{st.ModifiedTicks}";
                        // A queue per signature lets several identical files pair one-to-one with
                        // new paths instead of all mapping to one old path.
                        if (!removeBySig.TryGetValue(sig, out var q)) removeBySig[sig] = q = new Queue<string>();
                        q.Enqueue(oldKey);
                    }
                    if (removeBySig.Count > 0)
                    {
                        foreach (var newKey in filesToAdd.ToList())
                        {
                            if (newKey.Contains("||")) continue;
                            var fi = _ls.ctx.SystemFiles[newKey];
                            var sig = $"{Path.GetFileName(newKey)}|{fi.Size}|{fi.ModifiedTicks}";
                            if (removeBySig.TryGetValue(sig, out var q) && q.Count > 0)
                            {
                                var oldKey = q.Dequeue();
                                movedPairs.Add((oldKey, newKey, fi.ModifiedTicks, fi.Size));
                                movedOldPaths.Add(oldKey);
                                // The matched new path leaves filesToAdd so it is not parsed a
                                // second time; the old path is excluded from plain deletion below.
                                filesToAdd.Remove(newKey);
                            }
                        }
                    }
                }

                var finalRemove = new List<Term>();
                foreach (var f in filesToRemove)
                {
                    // Moved sources are deleted later in the move loop, only after their
                    // replacement has been decided.
                    if (movedOldPaths.Contains(f)) continue;
                    finalRemove.Add(new Term("path_exact", f));
                    lock (_ls.updateResult) _ls.updateResult.Deleted.Add(f);
                }

                // Deneme sürümü: mevcut kayıtlarla birlikte dosya sınırını aşmasın.
                if (App.CurrentLimits.IsTrialMode)
                {
                    var max = App.CurrentLimits.MaxIndexFiles;
                    // The budget counts documents that survive this run, so deletions free room.
                    // Example: limit 1000, 980 indexed, 30 removed gives 50 free slots.
                    var remainingBudget = Math.Max(0, max - (oldIndexState.Count - finalRemove.Count));
                    if (filesToAdd.Count > remainingBudget)
                    {
                        var skippedCount = filesToAdd.Count - remainingBudget;
                        // Which new files survive the cut depends on HashSet enumeration order,
                        // not path or date.
                        var keep = filesToAdd.Take(remainingBudget).ToList();
                        filesToAdd.Clear();
                        foreach (var k in keep) filesToAdd.Add(k);
                        _ls.Service._logger.LogInformation("Kısıtlı mod: {Skipped} yeni dosya {Max} dosya sınırı nedeniyle eklenmedi.", skippedCount, max);
                        _ls.progress.Report(new ProgressReportModel { Message = Loc.F("Lucene_TrialSkippedFormat", skippedCount, max), IsIndeterminate = true });
                    }
                }

                // Yeniden çözümleme modunda eski kayıtlar saklanan içerikten yeniden çözümlenir.
                var deniramisIsmi = reanalyzeLegacy ? oldIndexState.Keys.Where(k => NeedsRevisionUpgrade(k, _ls.ctx, filesToAdd, updateSet, docRevisions) && LooksRecoveredDocExt(Path.GetExtension(k))).ToList() : new List<string>();

                // Archive entries count individually here, although they are later processed per
                // archive group.
                _ls.ctx.TotalCount = filesToAdd.Count + updateList.Count + finalRemove.Count + movedPairs.Count + deniramisIsmi.Count;
                // İlerleme için iş ağırlıklı sayılır.
                _ls.ctx.WorkOcr = _ls.ocrSettings;
                // Removals, moves and reanalysis weigh 1 each; adds and updates use a per-file
                // weight so OCR or ASR-heavy files move the progress bar more.
                _ls.ctx.WorkTotal = finalRemove.Count + movedPairs.Count + deniramisIsmi.Count
                    + filesToAdd.Concat(updateList).Sum(_ls.WorkWeightOf);

                // With nothing to do, a commit still happens so the stored metadata records the
                // current extensions, OCR settings and analyzer.
                if (_ls.ctx.TotalCount == 0)
                {
                    using var d = OpenIndexDirectory(_ls.indexPath);
                    using var a = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
                    using var w = new IndexWriter(d, BuildIndexWriterConfig(a));
                    _ls.Service.CommitWithMetadata(w, _ls.sourcePaths, _ls.extensionsToInclude, existingMetadata, _ls.ocrSettings, finalAnalyzer);
                    _ls.Service.InvalidateSearcherCache(_ls.indexPath);
                }
                else
                {
                    if (movedPairs.Count > 0) _ls.Service._logger.LogInformation("Taşınma tespiti: {Count} dosya taşınmış/yeniden adlandırılmış görünüyor.", movedPairs.Count);
                    using (var d = OpenIndexDirectory(_ls.indexPath))
                    {
                        _ls.ctx.Analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
                        var cfg = BuildIndexWriterConfig(_ls.ctx.Analyzer);
                        using var writer = _ls.ctx.Writer = new IndexWriter(d, cfg);

                        try
                        {
                            if (finalRemove.Any())
                            {
                                _ls.ctx.Writer.DeleteDocuments(finalRemove.ToArray());
                                Interlocked.Add(ref _ls.ctx.FileCount, finalRemove.Count);
                                AddWork(_ls.ctx, finalRemove.Count);
                            }

                            // Taşınanlar: saklanan içerik varsa belge yeniden ayrıştırılmadan kopyalanır.
                            int cheapMoved = 0;
                            foreach (var m in movedPairs)
                            {
                                _ls.token.ThrowIfCancellationRequested();
                                FeatureCoverage mcov;
                                var storedText = _ls.Service.TryGetStoredContentForMove(_ls.indexPath, m.oldPath, out mcov);
                                if (storedText != null)
                                {
                                    // Reusing stored text skips parsing, OCR and ASR; feature
                                    // coverage is copied so the new document keeps the same OCR
                                    // flags.
                                    var doc = BuildLuceneDocument(m.newPath, Path.GetExtension(m.newPath), m.ticks, m.size, storedText);
                                    mcov.ApplyTo(doc, true, true);
                                    _ls.ctx.Writer.AddDocument(doc);
                                    // The add comes before deleting the old path; both land in the
                                    // same commit, so a successful commit never shows the file as
                                    // missing.
                                    _ls.ctx.Writer.DeleteDocuments(new Term("path_exact", m.oldPath));
                                    lock (_ls.updateResult) { _ls.updateResult.Added.Add(m.newPath); _ls.updateResult.Deleted.Add(m.oldPath); }
                                    cheapMoved++;
                                    var mc = Interlocked.Increment(ref _ls.ctx.FileCount);
                                    AddWork(_ls.ctx, 1);
                                    ReportProgressThrottled(_ls.ctx, Loc.F("Lucene_MovedFormat", Path.GetFileName(m.newPath)), m.newPath, mc);
                                }
                                else
                                {
                                    // Without stored content the new path is queued for full
                                    // processing while the old document is still removed.
                                    filesToAdd.Add(m.newPath);
                                    _ls.ctx.Writer.DeleteDocuments(new Term("path_exact", m.oldPath));
                                    lock (_ls.updateResult) _ls.updateResult.Deleted.Add(m.oldPath);
                                }
                            }
                            if (movedPairs.Count > 0) _ls.Service._logger.LogInformation("Taşınma: {Cheap} dosya kopyalandı (parse/OCR yapılmadan), {Re} dosya yeniden işlenecek.", cheapMoved, movedPairs.Count - cheapMoved);

                            // Saklanan içerikten yeniden çözümleme; dönen yollar yeniden işlenir.
                            if (deniramisIsmi.Count > 0)
                            {
                                foreach (var path in _ls.Service.ReanalyzeFromStored(_ls.indexPath, _ls.ctx, deniramisIsmi, _ls.token))
                                {
                                    // Each returned path was counted with weight 1 during setup;
                                    // only the extra weight beyond that is added, so the work
                                    // total is not double counted.
                                    long extra = _ls.ctx.SystemFiles.TryGetValue(path, out var fi0) ? _ls.Service.WorkWeight(path, fi0.Size, _ls.ocrSettings) - 1 : 0;
                                    if (extra > 0) Interlocked.Add(ref _ls.ctx.WorkTotal, extra);
                                    updateList.Add(path);
                                }
                            }

                            var maxDegree = _ls.Service.GetMaxDegreeOfParallelism(_ls.ocrSettings);
                            using var sem = new SemaphoreSlim(maxDegree);

                            var allFilesToProcess = filesToAdd.Concat(updateList).Where(p => !p.Contains("||")).ToList();
                            var allArchiveProcessing = filesToAdd.Concat(updateList).Where(p => p.Contains("||")).ToList();
                            // Entries are grouped by archive path so each archive is opened once
                            // for all of its changed entries.
                            var grouped = allArchiveProcessing.GroupBy(p => p.Split(new[] { "||" }, 2, StringSplitOptions.None)[0], StringComparer.OrdinalIgnoreCase).ToList();
                            // The processing code receives the update keys so it can tell updates
                            // from additions inside an archive.
                            var updateKeySet = new HashSet<string>(updateList, StringComparer.OrdinalIgnoreCase);
                            var tasks = new List<Task>(allFilesToProcess.Count + grouped.Count);

                            try
                            {
                                // Arşiv dışı dosyalar: RAM kritikse beklenir, eşzamanlılık semaphore ile sınırlanır.
                                foreach (var path in allFilesToProcess)
                                {
                                    _ls.token.ThrowIfCancellationRequested();
                                    await ThrottleIfRamCriticalAsync(_ls.token).ConfigureAwait(false);
                                    // Each task releases the semaphore in finally, so a failed
                                    // file never permanently lowers the concurrency.
                                    await sem.WaitAsync(_ls.token).ConfigureAwait(false);
                                    tasks.Add(Task.Run(() => _ls.Service.UpdateFileAsync(path, _ls.ctx, filesToAdd, caseRenames, _ls.ocrSettings, _ls.updateResult, sem, _ls.token), CancellationToken.None));
                                }

                                // Arşivler: her arşiv grubu tek görevde işlenir; önce arşiv kilidi alınır.
                                foreach (var archive in grouped)
                                {
                                    _ls.token.ThrowIfCancellationRequested();
                                    await ThrottleIfRamCriticalAsync(_ls.token).ConfigureAwait(false);
                                    // The archive lock is taken before a semaphore slot; if
                                    // waiting for the slot is cancelled the lock is released at
                                    // once so it cannot stay held.
                                    await _archiveLock.WaitAsync(_ls.token).ConfigureAwait(false);
                                    try
                                    {
                                        await sem.WaitAsync(_ls.token).ConfigureAwait(false);
                                    }
                                    catch { _archiveLock.Release(); throw; }
                                    var archivePath = archive.Key;
                                    var keys = archive.ToList();
                                    tasks.Add(Task.Run(() => _ls.Service.UpdateArchiveGroupAsync(archivePath, keys, updateKeySet, _ls.ocrSettings, _ls.ctx, _ls.updateResult, sem, _ls.token), CancellationToken.None));
                                }
                            }
                            finally
                            {
                                // Başlatılan tüm görevlerin bitmesi beklenir; görev hataları burada yutulur.
                                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
                            }

                            // Because task errors are swallowed, cancellation is rechecked here so
                            // a cancelled run takes the partial-commit path instead of the normal
                            // commit.
                            _ls.token.ThrowIfCancellationRequested();
                            _ls.Service.CommitWithMetadata(_ls.ctx.Writer!, _ls.sourcePaths, _ls.extensionsToInclude, existingMetadata, _ls.ocrSettings, finalAnalyzer);
                            _ls.Service.InvalidateSearcherCache(_ls.indexPath);
                        }
                        catch (OperationCanceledException)
                        {
                            // İptal: o ana kadarki değişiklikler kaydedilir.
                            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_ls.Service._logger, "Güncelleme iptal edildi → Partial Commit.");
                            // On cancellation, work already written is committed, using
                            // keepAnalyzer instead of finalAnalyzer, before the exception is
                            // rethrown to the caller.
                            _ls.Service.CommitWithMetadata(_ls.ctx.Writer!, _ls.sourcePaths, _ls.extensionsToInclude, existingMetadata, _ls.ocrSettings, keepAnalyzer);
                            _ls.Service.InvalidateSearcherCache(_ls.indexPath);
                            throw;
                        }
                    }
                }
            }
        }
    }
}
