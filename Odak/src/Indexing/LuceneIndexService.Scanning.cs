/*
 * Builds the set of files currently present, as a case-insensitive map of path to (last-write
 * ticks, size), and reads the existing Lucene index into the same shape so the two can be
 * compared. It also throttles progress and activity messages to the context's IProgress sink. A
 * fixed pool of workers shares one queue of directories: files that pass the extension and range
 * filters go into ctx.SystemFiles, and archive candidates are collected in ctx.PendingArchives.
 * ScanPendingArchives later expands those candidates into "archive||entry" keys. GetIndexState
 * reads live documents through doc values, falls back to stored fields, and records per-path
 * failure counts in _featureRetryCounts. ASR/OCR activity is written into the root context under
 * its ActivityLock, so child contexts share one display; shard counters are read and advanced
 * through Volatile and Interlocked.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Extraction;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;
using SharpCompress.Archives;
using SharpCompress.Readers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        // Oturum kökündeki ilerleyici (%, ETA, kalan dosya, aşama) — ana thread okur, tarama/özellik thread'leri ilerletir.
        public (int Done, int Total, double Fraction, TimeSpan StartupEstimate) GetShardProgress()
        {
            // The active context is copied to a local once, so a concurrent swap of _activeCtx
            // cannot change it partway through the method.
            var ctx = _activeCtx;
            if (ctx == null || ctx.ShardsTotal <= 0) return (0, 0, 0.0, TimeSpan.Zero);

            // Parti ilerleyicisi, birleştirmenin döktüğü part klasörlerinden gelir.
            // Bloke olmadan, seyrek ve arkaplanda okunur.
            if (ctx.CountPublishedParts && ctx.IndexPath != null
                && (DateTime.UtcNow - ctx.LastPublishedRefreshUtc).TotalSeconds >= 30)
            {
                // The timestamp is updated before the busy check, so a call that finds a refresh
                // already running also waits another 30 seconds instead of retrying on every poll.
                ctx.LastPublishedRefreshUtc = DateTime.UtcNow;
                // CompareExchange from 0 to 1 lets only one background disk count run at a time;
                // the finally block sets the flag back to 0 even when the read throws.
                if (Interlocked.CompareExchange(ref ctx.ShardsRefreshBusy, 1, 0) == 0)
                {
                    var refreshPath = ctx.IndexPath;
                    _ = Task.Run(() =>
                    {
                        // ShardsDone is overwritten with the number of completed part folders
                        // found on disk rather than incremented, so repeated refreshes cannot
                        // double-count.
                        try { Volatile.Write(ref ctx.ShardsDone, ShardLayout.FindCompletedParts(refreshPath).Count); }
                        catch { } // diskte okunamadı — ilerleme metni bir sonraki turda toparlar
                        finally { Volatile.Write(ref ctx.ShardsRefreshBusy, 0); }
                    });
                }
            }

            int done = Volatile.Read(ref ctx.ShardsDone);
            // Example: ShardsTotal 10 and ShardsDoneAtStart 4 give kalan 6. With done 7 and the
            // active shard half finished, fraction is (3 + 0.5) / 6 ≈ 0.58.
            int kalan = ctx.ShardsTotal - ctx.ShardsDoneAtStart;          // bu çalışmada işlenecek parti sayısı
            if (kalan <= 0) return (done, ctx.ShardsTotal, 1.0, TimeSpan.Zero);

            double aktifKesir = 0;
            var aktif = ctx.CurrentShard;
            // The active shard's partial progress is added only when it has a positive total;
            // before that, it contributes zero.
            if (aktif != null && aktif.TotalCount > 0) aktifKesir = WorkFractionOrZero(aktif);
            double fraction = ((done - ctx.ShardsDoneAtStart) + aktifKesir) / kalan;

            // A default start time means the shard phase has not begun, so zero is returned in the
            // StartupEstimate slot instead of an elapsed time measured from the year one.
            var phaseElapsed = ctx.ShardPhaseStartUtc == default ? TimeSpan.Zero : DateTime.UtcNow - ctx.ShardPhaseStartUtc;
            // The clamp keeps the value in 0–1 when the disk count in done runs ahead of the
            // in-memory expectation.
            return (done, ctx.ShardsTotal, Math.Clamp(fraction, 0.0, 1.0), phaseElapsed);
        }

        private static void AddDoneCount(IndexingContext ctx, int n)
        {
            // Zero or negative counts are ignored. Positive counts go to this context and its
            // parent, so the root's FileCount includes work done by child contexts.
            if (n <= 0) return;
            Interlocked.Add(ref ctx.FileCount, n);
            if (ctx.Parent is { } parent) Interlocked.Add(ref parent.FileCount, n);
            AddWork(ctx, n);
        }

        private static void ReportProgressThrottled(IndexingContext ctx, string message, string? filePath, int current)
        {
            var now = DateTime.UtcNow;
            // At most one report is sent per 500 ms, except when current has reached TotalCount,
            // so the final state is never dropped by the throttle.
            if (current < ctx.TotalCount && (now - ctx.LastProgressReport).TotalMilliseconds < 500) return;

            ctx.LastProgressReport = now;

            var elapsedSec = (now - ctx.StartTime).TotalSeconds;
            // Example: 300 files in 60 s gives a rate of 5 files/s; with 900 files left, the
            // estimate is 180 s, shown as 3 min 0 s.
            var rate = elapsedSec > 0 ? current / elapsedSec : 0.0;                      // dosya/sn
            var remainingFiles = ctx.TotalCount - current;
            var estimatedRemaining = rate > 0 ? TimeSpan.FromSeconds(remainingFiles / rate) : TimeSpan.Zero;
            // Kalan süre yalnız kök bildirimde, arka planda OCR çalışmıyorken ve 5 sn'den uzunsa gösterilir.
            var etaPart = "";
            if (ctx.Parent == null && Volatile.Read(ref ctx.ActiveOcrCount) == 0 && estimatedRemaining.TotalSeconds > 5)
            {
                // At one file per second or faster, the rate is included in the text. Slower runs
                // show only whole minutes plus the seconds component of the estimate.
                etaPart = rate >= 1.0
                    ? Loc.F("Lucene_EtaWithRateFormat", (int)estimatedRemaining.TotalMinutes, estimatedRemaining.Seconds, rate)
                    : Loc.F("Lucene_EtaFormat", (int)estimatedRemaining.TotalMinutes, estimatedRemaining.Seconds);
            }

            ctx.Progress?.Report(new ProgressReportModel
            {
                Message = message + etaPart,
                CurrentFile = filePath ?? "",
                Current = current,
                Total = ctx.TotalCount,
                IsIndeterminate = false
            });
        }

        private static IndexingContext RootOf(IndexingContext ctx) => ctx.Parent ?? ctx;

        private static void SetActivity(IndexingContext ctx, bool asr, string file, string detail, bool force)
        {
            // Activity fields live on the root context, so parallel child contexts overwrite one
            // shared ASR slot and one shared OCR slot under the root's lock.
            var root = RootOf(ctx);
            lock (root.ActivityLock)
            {
                if (asr) { root.AsrFile = file; root.AsrDetail = detail; }
                else     { root.OcrFile = file;  root.OcrDetail = detail; }
            }
            // ReportActivity takes the same lock again to read a consistent snapshot. It applies
            // the 500 ms throttle unless force is set.
            ReportActivity(ctx, force, file);
        }

        private static void ClearActivity(IndexingContext ctx, bool asr, string file)
        {
            var root = RootOf(ctx);
            lock (root.ActivityLock)
            {
                if (asr)
                {
                    if (string.Equals(root.AsrFile, file, StringComparison.OrdinalIgnoreCase)) // Eşzamanlı çağrıda diğer dosyanın izini silme.
                    { root.AsrFile = null; root.AsrDetail = null; }
                }
                else
                {
                    if (string.Equals(root.OcrFile, file, StringComparison.OrdinalIgnoreCase))
                    { root.OcrFile = null; root.OcrDetail = null; }
                }
            }
            // Clearing is always forced, so the display drops the finished file immediately
            // instead of waiting out the throttle.
            ReportActivity(ctx, true, file);
        }

        // Aktif ASR > OCR > sakin öncelik sırasıyla gösterim.
        private static void ReportActivity(IndexingContext ctx, bool force = false, string? fallbackFile = null)
        {
            var root = RootOf(ctx);
            var now = DateTime.UtcNow;
            string message;
            string current;
            lock (root.ActivityLock)
            {
                // The throttle timestamp is read and written inside the lock because every child
                // context reports through the same root.
                if (!force && (now - root.LastProgressReport).TotalMilliseconds < 500) return;
                root.LastProgressReport = now;
                if (root.AsrFile != null) { message = Loc.F("Lucene_AsrActivityFormat", root.AsrDetail); current = root.AsrFile; }
                else if (root.OcrFile != null) { message = "OCR: " + root.OcrDetail; current = root.OcrFile; }
                else { message = Loc.T("Lucene_Indexing"); current = fallbackFile ?? string.Empty; }
            }
            // Report is called after the lock is released, so the progress handler never runs
            // while ActivityLock is held.
            root.Progress?.Report(new ProgressReportModel { Message = message, CurrentFile = current, IsIndeterminate = false });
        }

        private static void ReportScanPhase(IndexingContext ctx, string message, bool force = false, string? currentPath = null)
        {
            var now = DateTime.UtcNow;
            // Scan-phase reports are indeterminate, with zero Current and Total. Unless forced,
            // they share the 500 ms throttle on this context's LastProgressReport.
            if (!force && (now - ctx.LastProgressReport).TotalMilliseconds < 500) return;
            ctx.LastProgressReport = now;
            ctx.Progress?.Report(new ProgressReportModel
            {
                Message = message,
                CurrentFile = currentPath ?? string.Empty,
                IsIndeterminate = true,
                Current = 0,
                Total = 0
            });
        }

        private static void ReportScanTick(IndexingContext ctx, string currentDir)
        {
            var now = DateTime.UtcNow;
            if ((now - ctx.LastProgressReport).TotalMilliseconds < 500) return;
            // Example: 450 files scanned against a hint of 1000 shows 45%. The percentage is
            // capped at 99, so it never reads 100 while the walk continues, even if the hint is
            // too low. The 100L multiplier keeps the product in 64 bits.
            var msg = ctx.ScanTotalHint > 0
                ? Loc.F("Lucene_ScanProgressPctFormat", Math.Min(99, (int)(ctx.ScannedFiles * 100L / ctx.ScanTotalHint)), ctx.ScannedFiles, ctx.ScannedDirs)
                : Loc.F("Lucene_ScanProgressFormat", ctx.ScannedFiles, ctx.ScannedDirs);
            // Forced because the throttle was already checked above.
            ReportScanPhase(ctx, msg, true, currentDir);
        }

        private Dictionary<string, (long ModifiedTicks, long Size)> GetIndexState(string indexPath, Dictionary<string, int>? revisions = null)
        {
            var map = new Dictionary<string, (long ModifiedTicks, long Size)>(StringComparer.OrdinalIgnoreCase);
            // Any failure is logged and rethrown as InvalidOperationException carrying the
            // localized message, so the caller never receives a partially filled map.
            try
            {
                using var dir = OpenIndexDirectory(indexPath);
                // A missing index yields an empty map, so every scanned file compares as new.
                if (!DirectoryReader.IndexExists(dir)) return map;
                var reader = DirectoryReader.Open(dir);
                try
                {
                    var br = new BytesRef();
                    foreach (var leaf in reader.Leaves)
                    {
                        var ar = leaf.AtomicReader;
                        var liveDocs = ar.LiveDocs;
                        var bdv = ar.GetBinaryDocValues("path_exact");
                        var docsWithField = ar.GetDocsWithField("path_exact");
                        var ndvModified = ar.GetNumericDocValues("modified_date");
                        var ndvSize = ar.GetNumericDocValues("size");
                        var ndvRetry = ar.GetNumericDocValues("feature_retry");
                        var ndvRev = revisions != null ? ar.GetNumericDocValues("settings_rev") : null;
                        // The fast doc-values path is used only if all four fields exist in this
                        // segment. Otherwise each document is read from stored fields.
                        bool hasDV = bdv != null && docsWithField != null && ndvModified != null && ndvSize != null;

                        for (int i = 0; i < ar.MaxDoc; i++)
                        {
                            // Deleted documents are skipped; a null LiveDocs means the segment has
                            // no deletions.
                            if (liveDocs != null && !liveDocs.Get(i)) continue;

                            string path;
                            long ticks, size;
                            int retryCount;
                            if (hasDV && docsWithField!.Get(i))
                            {
                                bdv!.Get(i, br);
                                path = br.Utf8ToString();
                                ticks = ndvModified!.Get(i);
                                size = ndvSize!.Get(i);
                                retryCount = ndvRetry != null ? (int)ndvRetry.Get(i) : 0;
                            }
                            else if (!TryReadStoredState(ar, i, out path, out ticks, out size, out retryCount))
                            {
                                // Documents lacking a path, a modified time or a size are left out
                                // of the map entirely.
                                continue;
                            }

                            if (string.IsNullOrEmpty(path)) continue;
                            if (ndvRev != null)
                            {
                                var r = ndvRev.Get(i);
                                // Only positive revisions are recorded, and TryAdd keeps the first
                                // value seen when a path appears in more than one live document.
                                if (r > 0) revisions!.TryAdd(path, (int)r);
                            }
                            // Başarısız deneme sayacı — 2+ başarısızlıkta işaret atılmaz, deneme durur.
                            if (retryCount > 0)
                            {
                                _featureRetryCounts[path] = retryCount;
                                // Example: retryCount 1 stores ticks -1, so the comparison sees a
                                // change and the file is processed again. retryCount 2 keeps the
                                // real ticks, so the file looks unchanged and is not retried.
                                if (retryCount < 2) ticks = -1; // Modified sentinel — dosya değişmiş sayılır ve yeniden denenir.
                            }
                            // TryAdd keeps the first live document for each path, compared
                            // case-insensitively; later duplicates are ignored.
                            map.TryAdd(path, (ticks, size));
                        }
                    }
                    // Past 50,000 entries, the whole retry dictionary is cleared rather than
                    // trimmed.
                    if (_featureRetryCounts.Count > 50_000) _featureRetryCounts.Clear();
                    _logger.LogInformation("GetIndexState: {Count} döküman okundu. Path: {IndexPath}", map.Count, indexPath);
                }
                finally { reader?.Dispose(); }
            }
            catch (Exception ex) { _logger.LogError(ex, "GetIndexState: {IndexPath}", indexPath); throw new InvalidOperationException(Loc.F("Lucene_IndexReadFailedFormat", ex.Message), ex); }
            return map;
        }

        private static bool TryReadStoredState(AtomicReader reader, int docId, out string path, out long ticks, out long size, out int retries)
        {
            // The visitor loads only these four stored fields, not the full document.
            var visitor = new DocumentStoredFieldVisitor("path_exact", "modified_date", "size", "feature_retry");
            reader.Document(docId, visitor);
            var doc = visitor.Document;
            path = doc.Get("path_exact");
            var modified = ReadStoredInt64(doc, "modified_date");
            var storedSize = ReadStoredInt64(doc, "size");
            // A missing feature_retry field reads as 0, meaning no recorded failures.
            retries = (int)ReadStoredInt64(doc, "feature_retry").GetValueOrDefault();
            ticks = modified.GetValueOrDefault();
            size = storedSize.GetValueOrDefault();
            // Succeeds only when the path and both numeric fields are present; the out values are
            // still assigned (zero or null) on failure.
            return path != null && modified.HasValue && storedSize.HasValue;
        }

        private async Task ScanFileSystemIterativeAsync(string rootPath, IndexingContext ctx, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A root that is itself a single file is filtered and recorded directly. A path that
            // is neither a file nor a directory returns without error.
            if (IsExcludedPath(rootPath, ctx)) return;
            if (File.Exists(rootPath)) { ScanItem(rootPath, ctx, token); return; }
            if (!System.IO.Directory.Exists(rootPath)) return;

            // Ağ yollarında daha çok paralel tarayıcı kullanılır.
            int degree;
            // If the network check throws, the local degree of 4 is used.
            try { degree = ShardPath.IsNetworkPath(rootPath) ? 8 : 4; } catch { degree = 4; }

            var queue = new ConcurrentQueue<string>();
            // pending counts directories that are queued or still being scanned. It starts at 1
            // for the root, and the semaphore receives one release per queued directory.
            var pending = new StrongBox<int>(1);
            using var signal = new SemaphoreSlim(0);
            queue.Enqueue(rootPath);
            signal.Release();

            var workers = new Task[degree];
            for (int w = 0; w < degree; w++)
            {
                workers[w] = Task.Run(async () =>
                {
                    while (true)
                    {
                        // Cancellation makes WaitAsync throw, which ends the worker, and the
                        // exception surfaces through WhenAll.
                        await signal.WaitAsync(token).ConfigureAwait(false);
                        // Waking to an empty queue is the exit signal: when pending reaches zero,
                        // Release(degree) wakes every worker, each finds nothing to dequeue, and
                        // returns.
                        if (!queue.TryDequeue(out string? dir)) return;
                        // pending is decremented only after ScanDirectory has counted and queued
                        // all subdirectories. Example: the root with two subfolders goes 1 → 3 →
                        // 2, so the count cannot reach zero while work remains.
                        try { ScanDirectory(dir, queue, pending, signal, ctx, token); }
                        finally { if (Interlocked.Decrement(ref pending.Value) == 0) signal.Release(degree); }
                    }
                }, token);
            }
            await Task.WhenAll(workers).ConfigureAwait(false);
            if (ctx.SkippedCloudFiles > 0)
                _logger.LogInformation("ScanFS: Yalnızca bulutta duran {Count} yeni dosya indirilmemek için atlandı. Kök: {Root}", ctx.SkippedCloudFiles, rootPath);
        }

        private void ScanDirectory(string dir, ConcurrentQueue<string> queue, StrongBox<int> pending, SemaphoreSlim signal, IndexingContext ctx, CancellationToken token)
        {

            string canonicalDir;
            try { canonicalDir = Path.GetFullPath(dir); } catch { canonicalDir = dir; }
            // Directories under the index's own folder are skipped by prefix comparison, so the
            // scan never walks into its own output.
            if (ctx.IndexDirPrefix is not null && ToDirPrefix(canonicalDir).StartsWith(ctx.IndexDirPrefix, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("ScanFS: İndeks klasörü taramadan hariç tutuldu: {Path}", dir);
                return;
            }
            if (IsExcludedPath(canonicalDir, ctx)) { _logger.LogDebug("ScanFS: Hariç tutulan klasör atlandı: {Path}", dir); return; }
            // Whole directories are pruned when their prefix cannot hold any key in this shard's
            // range.
            if (ctx.HasRange && !DirMayContainRange(ToDirPrefix(canonicalDir), ctx)) return;  // Parti aralığı dışındaki dizin atlanır.


            try
            {
                // Files are filtered and recorded inline on this worker thread; only
                // subdirectories go back to the shared queue.
                foreach (var info in new System.IO.DirectoryInfo(dir).EnumerateFileSystemInfos("*", ScanEnumerationOptions))
                {
                    token.ThrowIfCancellationRequested();
                    if (info is System.IO.FileInfo fi)
                        ScanItemFromFileInfo(fi, ctx, token);
                    else if (info is System.IO.DirectoryInfo sub)
                    {
                        // Bağlantı (reparse point) klasörleri izlenmez.
                        if (IsLinkDirectory(sub))
                        {
                            _logger.LogInformation("ScanFS: Bağlantı klasörü atlandı: {Path}", sub.FullName);
                            continue;
                        }
                        // Kuyruğa almadan önce bekleyen sayacı artırılır.
                        Interlocked.Increment(ref pending.Value);
                        queue.Enqueue(sub.FullName);
                        // The release comes after the enqueue, so a worker woken by it finds the
                        // item waiting.
                        signal.Release();
                    }
                }
            }
            catch (UnauthorizedAccessException ex) {
                // Entries enumerated before the error stay in SystemFiles; the directory's prefix
                // is added to FailedScanPrefixes.
                ctx.FailedScanPrefixes.Add(ToDirPrefix(canonicalDir));
                _logger.LogWarning("ScanFS: Erişim reddedildi: {Path} — {Msg}", dir, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) {
                ctx.FailedScanPrefixes.Add(ToDirPrefix(canonicalDir));
                _logger.LogWarning("ScanFS: Tarama hatası: {Path} — {Msg}", dir, ex.Message);
            }

            // The directory is counted as scanned even when enumeration failed partway.
            Interlocked.Increment(ref ctx.ScannedDirs);
            ReportScanTick(ctx, dir);
        }

        private static bool IsLinkDirectory(DirectoryInfo dir)
        {
            // A directory is treated as a link only if it has the reparse attribute and a non-null
            // LinkTarget. Any error reading either treats it as a normal directory, which is then
            // descended into.
            try { return (dir.Attributes & FileAttributes.ReparsePoint) != 0 && dir.LinkTarget != null; }
            catch { return false; }
        }

        /// <summary>
        /// The file counts as a placeholder if any of the masked attribute bits is set.
        /// </summary>
        private static bool IsCloudPlaceholder(System.IO.FileInfo fi) => (fi.Attributes & (System.IO.FileAttributes)0x441000) != 0; // OFFLINE|RECALL_ON_DATA_ACCESS|RECALL_ON_OPEN

        private void ScanItemFromFileInfo(FileInfo fi, IndexingContext ctx, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var ext = fi.Extension.ToLowerInvariant();
            // The lowercase extension is mapped through SelectionKey before the lookup; a null
            // ExtHashSet rejects every file.
            if (ctx.ExtHashSet?.Contains(Odak.Indexing.Extraction.FileProcessor.SelectionKey(ext)) != true) return;
            if (ctx.HasRange && !KeyInRange(fi.FullName, ctx)) return;

            // Yalnız bulutta duran dosya indirilmez: indekslenmişse indekste kayıtlı durumu korunur,
            // indekslenmemiş yeni dosya atlanır ve sayılır.
            if (IsCloudPlaceholder(fi))
            {
                if (ctx.KnownIndexState != null && ctx.KnownIndexState.TryGetValue(fi.FullName, out var known))
                {
                    // The indexed state is copied back unchanged, so the comparison treats the
                    // file as present and unmodified without reading its data.
                    ctx.SystemFiles[fi.FullName] = known;
                    return;
                }
                Interlocked.Increment(ref ctx.SkippedCloudFiles);
                return;
            }
            // The file's state is recorded in SystemFiles. Only real on-disk files increase
            // ScannedFiles; placeholders are not counted here.
            ctx.SystemFiles[fi.FullName] = (fi.LastWriteTimeUtc.Ticks, fi.Length);
            Interlocked.Increment(ref ctx.ScannedFiles);

            // Files at or above SkipFileSizeBytes are never queued as archives, though their own
            // entry is still recorded above.
            if (ctx.ArchiveExts != null && fi.Length < SkipFileSizeBytes)
            {
                // Uzantısı arşiv olmayan ama gerçek biçimi bir arşiv/disk görüntüsü olan dosya
                // (kurtarılmış dosyaların '.file' uzantısı gibi) — taranmazsa içindeki içerik hiçbir
                // zaman indekslenmiyordu.
                var isArchive = ctx.ArchiveExts.Contains(ext);
                if (!isArchive && FileProcessor.IsRecoveredExtension(ext))
                {
                    // Content-based type detection runs only for recovered extensions; other files
                    // are judged by extension alone.
                    var detected = FileProcessor.DetectFileType(fi.FullName);
                    isArchive = detected != null && ctx.ArchiveExts.Contains(detected);
                }
                if (isArchive)
                {
                    // Multiple scan workers add to this list concurrently, hence the lock.
                    lock (ctx.PendingArchives)
                        ctx.PendingArchives.Add((fi.FullName, fi));
                }
            }
        }

        private void ScanItem(string path, IndexingContext ctx, CancellationToken token)
        {
            // A failure on a single root file records the bare path as a failed prefix, without
            // the "||" suffix used for archives.
            try { ScanItemFromFileInfo(new FileInfo(path), ctx, token); }
            catch (Exception ex) { ctx.FailedScanPrefixes.Add(path); _logger.LogWarning("ScanItem: {Path} — {Msg}", path, ex.Message); }
        }

        private void ScanArchive(string archivePath, FileInfo archiveFi, IndexingContext ctx, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // Listings are cached per archive path, so an archive seen twice in one context is
                // opened only once.
                if (!ctx.ArchiveCache.ContainsKey(archivePath))
                {
                    var entries = new List<(string, long, long)>();
                    if (FileProcessor.IsIsoImage(archivePath))
                    {
                        ScanIsoEntries(archivePath, archiveFi, entries, ctx, token);
                    }
                    else
                    {
                        using var archive = ArchiveFactory.OpenArchive(archivePath);
                        int entryCount = 0;
                        // The 10,000 limit counts only entries that passed the filters;
                        // directories and unwanted extensions do not use up the budget.
                        const int MaxEntriesPerArchive = 10000;

                        foreach (var entry in archive.Entries)
                        {
                            if (entryCount >= MaxEntriesPerArchive)
                            {
                                _logger.LogWarning("Arşiv entry limiti ({Max}) aşıldı: {Path}", MaxEntriesPerArchive, archivePath);
                                break;
                            }
                            if (entry.IsDirectory || entry.Key == null) continue;
                            var ext = Path.GetExtension(entry.Key).ToLowerInvariant();
                            if (ctx.ExtHashSet?.Contains(FileProcessor.SelectionKey(ext)) != true) continue;
                            if (entry.Size > 2147483648L) // 2GB
                            {
                                _logger.LogInformation("Arşiv girdisi boyut sınırını aşıyor, atlandı: {Path}||{Key} ({SizeMB} MB)", archivePath, entry.Key, entry.Size / 1024 / 1024);
                                continue; // 2 GB sınırı — arşiv bombalaması önlemi.
                            }
                            // An entry without its own timestamp takes the archive file's
                            // last-write time, so its change detection follows the archive as a
                            // whole.
                            var ticks = entry.LastModifiedTime?.Ticks ?? archiveFi.LastWriteTimeUtc.Ticks;
                            entries.Add((entry.Key, ticks, entry.Size));
                            entryCount++;
                        }
                    }

                    // The listing is cached even when empty; a failure before this point caches
                    // nothing, and the archive is tried again next time.
                    ctx.ArchiveCache[archivePath] = entries;
                }

                if (!ctx.ArchiveCache.TryGetValue(archivePath, out var cachedEntries)) return;
                foreach (var (key, ticks, size) in cachedEntries)
                {
                    // Each entry gets a composite key of the archive path, "||", and the inner
                    // key, for example "C:\a.zip||docs/x.pdf".
                    var entryPath = archivePath + "||" + key;
                    ctx.SystemFiles[entryPath] = (ticks, size);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { ctx.FailedScanPrefixes.Add(archivePath + "||"); _logger.LogWarning(ex, "Arşiv taranamadı: {Path}", archivePath); }
        }

        private void ScanIsoEntries(string isoPath, FileInfo isoFi, List<(string, long, long)> entries, IndexingContext ctx, CancellationToken token)
        {
            using var iso = new IsoImage(isoPath);
            foreach (var (key, size, date) in iso.EnumerateFiles())
            {
                token.ThrowIfCancellationRequested();
                // Here the cap is applied to the list length, and on reaching it the rest of the
                // image is not read.
                if (entries.Count >= 10000)
                {
                    _logger.LogWarning("Arşiv entry limiti ({Max}) aşıldı: {Path}", 10000, isoPath);
                    return;
                }
                var ext = Path.GetExtension(key).ToLowerInvariant();
                // The raw lowercase extension is matched against ExtHashSet directly, without
                // passing through SelectionKey.
                if (ctx.ExtHashSet?.Contains(ext) != true) continue;
                if (size > 2147483648L)
                {
                    _logger.LogInformation("Arşiv girdisi boyut sınırını aşıyor, atlandı: {Path}||{Key} ({SizeMB} MB)", isoPath, key, size / 1024 / 1024);
                    continue; // 2 GB sınırı — arşiv bombalaması önlemi.
                }
                // A missing or minimal date falls back to the image file's last-write time.
                var ticks = date > DateTime.MinValue ? date.Ticks : isoFi.LastWriteTimeUtc.Ticks;
                entries.Add((key, ticks, size));
            }
        }

        private void ScanPendingArchives(IndexingContext ctx, CancellationToken token)
        {
            // The count is taken once, and the loop indexes the list rather than enumerating it.
            var total = ctx.PendingArchives.Count;
            if (total == 0) return;

            ReportScanPhase(ctx, Loc.F("Lucene_ArchivesStartFormat", total), force: true);

            for (int i = 0; i < total; i++)
            {
                token.ThrowIfCancellationRequested();
                var (archivePath, archiveFi) = ctx.PendingArchives[i];
                // When TryReuseKnownArchive returns false, the archive is opened and listed
                // through ScanArchive.
                if (!TryReuseKnownArchive(ctx, archivePath, archiveFi))
                    ScanArchive(archivePath, archiveFi, ctx, token);
                // Arşiv taraması uzun sürebildiği için ilerleme her arşivden sonra bildirilir.
                var done = i + 1;
                // Example: 3 of 8 archives done shows 37%. Only the last report is forced; earlier
                // ones are subject to the 500 ms throttle.
                ReportScanPhase(ctx, Loc.F("Lucene_ArchivesProgressFormat", done, total, (int)(done * 100L / total)), force: done == total, currentPath: archivePath);
            }
            // The list is emptied after processing, so a later call does not scan the same
            // archives again.
            ctx.PendingArchives.Clear();
        }
    }
}
