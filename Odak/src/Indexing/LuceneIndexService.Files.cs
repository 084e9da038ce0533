/*
 * Turns scanned files and archive entries into Lucene documents and writes them through the writer
 * held in IndexingContext. Each item goes through CreateDocumentAsync and is then normally written
 * by UpdateDocument on its path_exact term, which replaces an earlier record with that path,
 * before CompleteItem counts it. The semaphore-driven path also commits at most once per interval
 * through MaybeCommit. ExtendOneAsync grows a record's OCR pages or ASR time in place and signals
 * when a full reprocess is needed. The remaining helpers compare the scan with the index, queue
 * archives and unindexed files, delete records in batches and list indexed paths.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Extraction;
using Odak.Models;

namespace Odak.Indexing;

public partial class LuceneIndexService
{
    // ============================================================================
    // DOSYA İŞLEME
    // ============================================================================

    /// <summary>Dosyaları sırayla başlatır; eşzamanlılığı verilen semaphore sınırlar.</summary>
    private async Task ProcessFilesMetadataIndexingAsync(List<KeyValuePair<string, (long ModifiedDate, long Size)>> files,
        SemaphoreSlim sem, IndexingContext ctx, OcrSettings ocrSettings, List<Task> tasks, CancellationToken token)
    {
        // Files start in list order. Each one waits for RAM pressure to ease and then for a
        // semaphore slot, so at most the semaphore's count run at once. The method returns once
        // all tasks are started and tracked, not once they finish.
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            await ThrottleIfRamCriticalAsync(token).ConfigureAwait(false);
            await sem.WaitAsync(token).ConfigureAwait(false);
            var path = file.Key;
            var (ticks, size) = file.Value;
            // Started with CancellationToken.None so the slot is always released in finally.
            TrackTask(tasks, Task.Run(async () =>
            {
                try
                {
                    // The factory builds a UTC date from this file's ticks only if it is called.
                    // Cancellation is swallowed and other errors are logged for this path alone,
                    // so a failing file never faults its task.
                    await ProcessItemAsync(path, Path.GetExtension(path), () => new DateTime(ticks, DateTimeKind.Utc), size, ocrSettings, ctx, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _logger.LogWarning(ex, "Dosya indekslenemedi: {Path}", path); }
                finally { sem.Release(); }
            }, CancellationToken.None));
        }
    }

    /// <summary>Dosyanın dokümanını oluşturup yazar; belirli aralıklarla ara kayıt yapar.</summary>
    private async Task ProcessItemAsync(string path, string ext, Func<DateTime> lastModifiedFunc, long size,
        OcrSettings ocrSettings, IndexingContext ctx, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var writer = ctx.Writer;
        if (writer == null) return;
        // This is the 1-based position shown in progress; FileCount itself is not changed here.
        int current = Volatile.Read(ref ctx.FileCount) + 1;
        ReportProgressThrottled(ctx, ctx.MessagePrefix + Path.GetFileName(path), path, current);
        var doc = await CreateDocumentAsync(path, ext, lastModifiedFunc, size, ocrSettings, token, ctx.Progress, current, ctx.TotalCount, ctx).ConfigureAwait(false);
        // A null document writes nothing, but CompleteItem still counts the item as handled.
        if (doc != null)
        {
            // DeleteOldCasing runs with ctx.KeyRenames first because UpdateDocument only replaces
            // documents whose path_exact term equals path exactly.
            DeleteOldCasing(writer, path, ctx.KeyRenames);
            writer.UpdateDocument(new Term("path_exact", path), doc);
        }
        CompleteItem(ctx, path, size);
        MaybeCommit(ctx);
    }

    /// <summary>Uzun işlemlerde en çok beş dakikada bir ara kayıt; yarıda kalan iş kaybolmaz.</summary>
    private static void MaybeCommit(IndexingContext ctx)
    {
        // The check is done twice. The unlocked test skips the lock on most calls, and the repeat
        // inside the lock means that when several tasks cross the interval together only the first
        // commits; the next sees the tick it stored and returns.
        if (DateTime.UtcNow.Ticks - Interlocked.Read(ref ctx.LastCommitTicks) < IncrementalCommitIntervalTicks) return;
        lock (ctx.CommitLock)
        {
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref ctx.LastCommitTicks) < IncrementalCommitIntervalTicks) return;
            var writer = ctx.Writer;
            if (writer == null) return;
            // Each intermediate commit point carries ctx.CommitUserData when it is set.
            if (ctx.CommitUserData != null) writer.SetCommitData(ctx.CommitUserData);
            writer.Commit();
            // The tick is taken after Commit returns, so the next interval counts from the end of
            // this commit.
            Interlocked.Exchange(ref ctx.LastCommitTicks, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>Taranan dosyayı tarandığı zaman ve boyutla işler.</summary>
    private async Task ProcessCoreFileAsync(string path, IndexingContext ctx, CancellationToken token)
    {
        try
        {
            var (ticks, size) = ctx.SystemFiles.TryGetValue(path, out var f) ? f : (0L, 0L);
            // A path absent from SystemFiles gets ticks and size of zero, and a null WorkOcr falls
            // back to default OcrSettings. Unlike the semaphore path, cancellation is rethrown
            // here, which ends the sequential loop in IndexFileSystemAsync.
            await ProcessItemAsync(path, Path.GetExtension(path), () => new DateTime(ticks, DateTimeKind.Utc), size,
                ctx.WorkOcr ?? new OcrSettings(), ctx, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _logger.LogWarning(ex, "Dosya indekslenemedi: {Path}", path); }
    }

    /// <summary>
    /// Full runs always replace by path_exact, report no entry as an update and pass no completion
    /// callback.
    /// </summary>
    private Task ProcessArchiveTask(string archivePath, List<string> keys, IndexingContext ctx, CancellationToken token)
        => ProcessArchiveGroupAsync(archivePath, keys, _ => false, ctx.WorkOcr ?? new OcrSettings(), ctx, token, null, true);

    /// <summary>
    /// Bir arşivin girdilerini işler: her girdi arşiv||girdi yoluyla dosyalarla aynı yoldan
    /// (CreateDocumentAsync, çökme koruması) geçer; FileProcessor girdiyi arşivden açar.
    /// </summary>
    private async Task ProcessArchiveGroupAsync(string archivePath, List<string> keys, Func<string, bool> isUpdate,
        OcrSettings ocrSettings, IndexingContext ctx, CancellationToken token, Action<string, bool>? onDone, bool replace)
    {
        // Entries of one archive run one after another. The progress position passed on is
        // FileCount as read, without the plus one used for single files.
        var writer = ctx.Writer;
        if (writer == null) return;
        foreach (var key in keys)
        {
            token.ThrowIfCancellationRequested();
            var (ticks, size) = ctx.SystemFiles.TryGetValue(key, out var f) ? f : (0L, 0L);
            try
            {
                var doc = await CreateDocumentAsync(key, Path.GetExtension(key), () => new DateTime(ticks, DateTimeKind.Utc), size, ocrSettings, token,
                    ctx.Progress, Volatile.Read(ref ctx.FileCount), ctx.TotalCount, ctx).ConfigureAwait(false);
                if (doc != null)
                {
                    // With replace, an earlier record under the same key is replaced; AddDocument
                    // would leave it beside the new one. onDone fires only for documents actually
                    // written.
                    if (replace) writer.UpdateDocument(new Term("path_exact", key), doc);
                    else writer.AddDocument(doc);
                    onDone?.Invoke(key, isUpdate(key));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _logger.LogDebug(ex, "Arşiv girdisi indekslenemedi: {Archive} {Key}", archivePath, key); }
            // Entries that could not be read still count as done, so progress reaches its end.
            CompleteItem(ctx, key, size);
        }
    }

    /// <summary>Parça güncellemesinde bir dosyayı ekler ya da günceller.</summary>
    private async Task ApplyFileOpAsync(IndexingContext ctx, string path, bool isUpdate, OcrSettings ocrSettings,
        UpdateResult? updateResult, CancellationToken token, IReadOnlyDictionary<string, string>? caseRenames)
    {
        // These are the same steps as ProcessItemAsync, but old casings come from the caseRenames
        // argument, the outcome is recorded in updateResult and no intermediate commit is made.
        token.ThrowIfCancellationRequested();
        var writer = ctx.Writer;
        if (writer == null) return;
        var (ticks, size) = ctx.SystemFiles.TryGetValue(path, out var f) ? f : (0L, 0L);
        int current = Volatile.Read(ref ctx.FileCount) + 1;
        ReportProgressThrottled(ctx, ctx.MessagePrefix + Path.GetFileName(path), path, current);
        var doc = await CreateDocumentAsync(path, Path.GetExtension(path), () => new DateTime(ticks, DateTimeKind.Utc), size,
            ocrSettings, token, ctx.Progress, current, ctx.TotalCount, ctx).ConfigureAwait(false);
        if (doc != null)
        {
            DeleteOldCasing(writer, path, caseRenames);
            writer.UpdateDocument(new Term("path_exact", path), doc);
            // The lock on updateResult serialises additions to its lists when several operations
            // share one result; isUpdate picks Updated or Added.
            if (updateResult != null)
                lock (updateResult) (isUpdate ? updateResult.Updated : updateResult.Added).Add(path);
        }
        CompleteItem(ctx, path, size);
    }

    /// <summary>Parça güncellemesinde bir arşivin değişen girdilerini işler.</summary>
    private Task ApplyArchiveChangesAsync(IndexingContext ctx, string archivePath, List<string> keys, HashSet<string> updateSet,
        OcrSettings ocrSettings, UpdateResult? updateResult, CancellationToken token, IReadOnlyDictionary<string, string>? caseRenames)
    {
        // Old casings of every key are removed before any entry is processed, including keys whose
        // document later fails to build.
        if (caseRenames != null && ctx.Writer != null)
            foreach (var key in keys) DeleteOldCasing(ctx.Writer, key, caseRenames);
        // updateSet.Contains decides, for each written entry, whether it is reported as updated or
        // added.
        return ProcessArchiveGroupAsync(archivePath, keys, updateSet.Contains, ocrSettings, ctx, token,
            (k, isUpd) =>
            {
                if (updateResult == null) return;
                lock (updateResult) (isUpd ? updateResult.Updated : updateResult.Added).Add(k);
            },
            true);
    }

    // ============================================================================
    // SINIR YÜKSELİNCE ARTIMLI OCR/ASR
    // ============================================================================

    /// <summary>
    /// Kaydın eksik OCR sayfalarını ve/veya ASR süresini ekler. Dosya değiştiyse ya da eksik kısım
    /// çalıştırılamadıysa kayıt baştan işlenmek üzere geri verilir.
    /// </summary>
    private async Task<(Document? Doc, bool NeedFallback)> ExtendOneAsync(ExtendItem item, IndexingContext ctx, OcrSettings ocrSettings, int rev, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var fi = new FileInfo(item.Path);
        // The file must still have the exact ticks and size recorded with the item. A deleted or
        // changed file returns (null, true), so the caller processes it from scratch.
        if (!fi.Exists || fi.LastWriteTimeUtc.Ticks != item.Ticks || fi.Length != item.Size) return (null, true);

        var typeExt = string.IsNullOrEmpty(item.ActualExt) ? item.Ext : item.ActualExt;
        var cov = item.Coverage;
        // The body is split into the text/OCR part and the ASR part, so each grows in its own place.
        var body = item.Content;
        var asrPart = string.Empty;
        // For a body made of text, marker and speech, body becomes the text and asrPart the
        // speech; without the marker everything stays in body.
        var marker = body.IndexOf(AsrSectionMarker, StringComparison.Ordinal);
        if (marker >= 0)
        {
            asrPart = body.Substring(marker + AsrSectionMarker.Length);
            body = body.Substring(0, marker);
        }
        bool changed = false;

        if (item.Plan.Ocr)
        {
            bool failed = false;
            // A record without OCR coverage keeps its earlier OCR pages unwrapped after '\u000B'.
            int ocrAt = body.LastIndexOf('\u000B');
            // The first page to OCR comes from recorded coverage when there is one. Otherwise the
            // pages after the last vertical tab, counted by CountPages, are taken as done, and
            // with neither it starts at page 0.
            int start = cov.HasOcr ? cov.OcrDone : ocrAt >= 0 ? CountPages(body.Substring(ocrAt + 1)) : 0;
            int done = start, total = cov.OcrTotal;
            // The increment is paired with the decrement in finally. This keeps the active OCR
            // count balanced on every exit, including exceptions from RunOcrAsync, which this
            // method does not catch.
            Interlocked.Increment(ref ctx.ActiveOcrCount);
            try
            {
                SetActivity(ctx, false, item.Path, Odak.Localization.Loc.T("Lucene_Preparing"), true);
                var json = await _ocrService.RunOcrAsync(item.Path, ocrSettings, new SyncProgress<string>(m => SetActivity(ctx, false, item.Path, m, false)),
                    token, onFailure: () => failed = true, extOverride: typeExt, startPage: start,
                    onPageRange: (d, t) => { done = d; total = t; }).ConfigureAwait(false);
                // A reported failure returns before coverage changes; the finally block still
                // runs.
                if (failed) return (null, true);
                var lines = string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<List<OcrLine>>(json);
                var pages = lines == null ? string.Empty : JoinOcrPages(lines);
                if (!string.IsNullOrWhiteSpace(pages))
                    body = body.Contains('\u000B') ? body + "\f" + pages : body + "\u000B" + pages;
                // Coverage advances even when no text came back, so those pages count as done.
                // Math.Max keeps OcrDone from dropping below start when the callback reports
                // nothing or a lower page.
                cov = cov with { HasOcr = true, OcrDone = Math.Max(done, start), OcrTotal = total };
                changed = true;
            }
            finally
            {
                Interlocked.Decrement(ref ctx.ActiveOcrCount);
                ClearActivity(ctx, false, item.Path);
            }
        }

        if (item.Plan.Asr)
        {
            int start = cov.AsrDone;
            // limit is the time left under MaxDurationSeconds after the seconds already covered,
            // never below zero: a maximum of 600 with 240 done gives 360. A maximum of zero or
            // less passes 0.
            int limit = _currentAsrSettings.MaxDurationSeconds > 0 ? Math.Max(0, _currentAsrSettings.MaxDurationSeconds - start) : 0;
            try
            {
                SetActivity(ctx, true, item.Path, Odak.Localization.Loc.T("Lucene_Preparing"), true);
                var result = await _asrService.TranscribeRangeAsync(item.Path, _currentAsrSettings, start, limit, token,
                    new SyncProgress<string>(s => SetActivity(ctx, true, item.Path, s, true)), new SyncProgress<double>(_ => { }),
                    AsrPerFileTimeout).ConfigureAwait(false);
                // The total is rounded up to whole seconds, so 61.2 becomes 62.
                int totalSeconds = (int)Math.Ceiling(result.TotalSeconds);
                var text = result.Segments == null ? string.Empty : string.Join(Environment.NewLine, result.Segments
                    .Where(sg => !string.IsNullOrWhiteSpace(sg.Text))
                    .Select(sg => _currentAsrSettings.WordTimestamps ? "[" + sg.StartTimestamp + "] " + sg.Text.Trim() : sg.Text.Trim()));
                if (!string.IsNullOrWhiteSpace(text))
                    asrPart = string.IsNullOrEmpty(asrPart) ? text : asrPart + Environment.NewLine + text;
                cov = cov with { HasAsr = true, AsrDone = AsrCoveredSeconds(start, limit, totalSeconds), AsrTotal = totalSeconds };
                changed = true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ASR uzatılamadı: {Path}", item.Path);
                return (null, true);
            }
            finally { ClearActivity(ctx, true, item.Path); }
        }

        // Nothing ran, so there is nothing to write and no reason to fall back.
        if (!changed) return (null, false);
        // The marker is written only when both parts have text; if either part is empty, the other
        // is used alone.
        var content = asrPart.Length == 0 ? body : (body.Length == 0 ? asrPart : body + AsrSectionMarker + asrPart);
        // The rebuilt record is stamped with rev and keeps the detected extension as both an
        // indexed term and a doc value. It also gets the updated coverage and the file metadata.
        var doc = BuildLuceneDocument(item.Path, item.Ext, item.Ticks, item.Size, content);
        doc.Add(new NumericDocValuesField("settings_rev", rev));
        if (!string.IsNullOrEmpty(item.ActualExt))
        {
            doc.Add(new StringField("actual_extension", item.ActualExt, Field.Store.NO));
            doc.Add(new BinaryDocValuesField("actual_extension", new BytesRef(item.ActualExt)));
        }
        cov.ApplyTo(doc, true, true);
        AddFileMetadata(doc, item.Path);
        return (doc, false);
    }

    /// <summary>EYP paketindeki belgeler ve görüntüler için OCR metni; sayfalar form feed ile ayrılır.</summary>
    private async Task<string> RunEypOcrFromPathAsync(string path, OcrSettings ocrSettings, IndexingContext ctx, CancellationToken token)
    {
        // The result is empty unless OCR is enabled, content OCR is on and the current limits
        // allow OCR during indexing.
        if (!ocrSettings.IsEnabled || !ocrSettings.IndexContent || !App.CurrentLimits.OcrAllowedInIndex) return string.Empty;
        var parts = new List<string>();
        var tempDir = Path.Combine(Odak.Common.TempFileCleanup.ArchiveTempFolder, Guid.NewGuid().ToString("N"));
        Interlocked.Increment(ref ctx.ActiveOcrCount);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            int n = 0;
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(entry.FullName).ToLowerInvariant();
                if (entry.Length == 0 || !IsOcrCandidateExtension(ext) || !FeatureExtAllowed(ocrSettings.Extensions, ext)) continue;
                // The folder is created only once an entry qualifies. Temp files are named by a
                // running counter plus the extension, so entry paths and names never shape the
                // temp path.
                Directory.CreateDirectory(tempDir);
                var tempFile = Path.Combine(tempDir, (n++).ToString(System.Globalization.CultureInfo.InvariantCulture) + ext);
                try
                {
                    entry.ExtractToFile(tempFile, true);
                    SetActivity(ctx, false, path, entry.Name, false);
                    var json = await _ocrService.RunOcrAsync(tempFile, ocrSettings, null, token, extOverride: ext).ConfigureAwait(false);
                    var lines = string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<List<OcrLine>>(json);
                    var text = lines == null ? string.Empty : JoinOcrPages(lines);
                    if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex) { _logger.LogDebug(ex, "EYP içeriği OCR yapılamadı: {Path} {Entry}", path, entry.FullName); }
                finally { try { File.Delete(tempFile); } catch { } }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogDebug(ex, "EYP paketi açılamadı: {Path}", path); }
        finally
        {
            Interlocked.Decrement(ref ctx.ActiveOcrCount);
            ClearActivity(ctx, false, path);
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
        // Entry texts are joined by form feeds: texts a and b give a, a form feed, then b. No text
        // gives an empty string.
        return string.Join("\f", parts);
    }

    // ============================================================================
    // TEK İNDEKS YARDIMCILARI
    // ============================================================================

    /// <summary>Saklı içerikten yeniden çözümlenebilecek (içerik çıkarıcısı olan ya da kurtarılmış) uzantı mı?</summary>
    private static bool LooksRecoveredDocExt(string ext)
    {
        var e = (ext ?? string.Empty).ToLowerInvariant();
        return e.Length > 0 && (FileProcessor.IsRecoveredExtension(e) || FileProcessor.HasContentExtractor(e));
    }

    /// <summary>İndeksteki en düşük doküman ayar sürümü; sürümsüz doküman 1 sayılır.</summary>
    private static int ResolveIndexResumeRevision(string indexPath, IndexReader reader, Dictionary<string, string>? commitData)
    {
        // Every live document in every segment is scanned, and one without settings_rev counts as
        // revision 1. Revisions 3, 2 and one unset give 1; an index with no live documents also
        // gives 1.
        int min = int.MaxValue;
        foreach (var leaf in reader.Leaves)
        {
            var ar = leaf.AtomicReader;
            var live = ar.LiveDocs;
            for (int i = 0; i < ar.MaxDoc; i++)
            {
                if (live != null && !live.Get(i)) continue;
                var rev = (int)(ReadNumericDocValue(ar, "settings_rev", i) ?? 1);
                if (rev < min) min = rev;
            }
        }
        return min == int.MaxValue ? 1 : min;
    }

    /// <summary>Taranan dosyalar indeks durumundan farklı mı?</summary>
    private static bool ScanFileSystem(IndexingContext ctx, Dictionary<string, (long ModifiedTicks, long Size)> state)
    {
        // A different number of paths already means a change. Otherwise the result is true if any
        // scanned path is absent from state or has other ticks or size.
        if (ctx.SystemFiles.Count != state.Count) return true;
        foreach (var kv in ctx.SystemFiles)
            if (!state.TryGetValue(kv.Key, out var s) || s.ModifiedTicks != kv.Value.ModifiedTicks || s.Size != kv.Value.Size)
                return true;
        return false;
    }

    /// <summary>Saklı uzantılar istenenlerin hepsini kapsıyor mu?</summary>
    private static bool ExtensionsAreSuperset(StoredIndexMetadata? metadata, IEnumerable<string> extensions)
    {
        if (metadata == null) return false;
        // Comparison ignores case. A null metadata gives false, while an empty request list gives
        // true.
        var stored = new HashSet<string>(metadata.Extensions, StringComparer.OrdinalIgnoreCase);
        return extensions.All(stored.Contains);
    }

    /// <summary>İndekste saklı uzantı listesinde olmayan türde kayıt var mı?</summary>
    private static bool ExtensionCoverageGrew(StoredIndexMetadata? metadata, IndexReader reader)
    {
        if (metadata == null) return false;
        var stored = new HashSet<string>(metadata.Extensions, StringComparer.OrdinalIgnoreCase);
        // Every distinct term of the extension field is walked. Each is mapped through
        // FileProcessor.SelectionKey before the lookup, and empty terms are ignored.
        var terms = MultiFields.GetTerms(reader, "extension");
        if (terms == null) return false;
        var te = terms.GetEnumerator();
        while (te.MoveNext())
        {
            var ext = te.Term.Utf8ToString();
            if (ext.Length > 0 && !stored.Contains(FileProcessor.SelectionKey(ext))) return true;
        }
        return false;
    }

    private static HashSet<string> CollectIndexedPaths(IndexReader reader)
        => new(EnumerateIndexedPaths(reader, null), StringComparer.OrdinalIgnoreCase);

    /// <summary>Taranan arşiv dosyalarını sıraya alır ve çekirdek kümesine ekler.</summary>
    private static ConcurrentQueue<string> BuildArchiveCoreQueue(IndexingContext ctx)
    {
        var queue = new ConcurrentQueue<string>();
        if (ctx.ArchiveExts == null) return queue;
        // Only top-level keys, without the || entry separator, are considered. They are sorted
        // ignoring case so the queue order does not follow the dictionary's order, and the
        // extension is lowercased before the lookup.
        foreach (var key in ctx.SystemFiles.Keys.Where(k => !k.Contains("||")).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            if (!ctx.ArchiveExts.Contains(Path.GetExtension(key).ToLowerInvariant())) continue;
            // ArchiveCoreSet is filled as a side effect; CollectInterruptedDocuments uses it to
            // skip these archives.
            ctx.ArchiveCoreSet.Add(key);
            queue.Enqueue(key);
        }
        return queue;
    }

    /// <summary>Sıradaki arşivlerin girdilerini tarar.</summary>
    private Task ScanArchiveQueueAsync(ConcurrentQueue<string> queue, IndexingContext ctx, ConcurrentQueue<IndexDocument> documents, CancellationToken token)
    {
        return Task.Run(() =>
        {
            while (queue.TryDequeue(out var archivePath))
            {
                token.ThrowIfCancellationRequested();
                ScanArchive(archivePath, new FileInfo(archivePath), ctx, token);
                // After a scan, every cached entry key of the form archive||name leaves
                // ExistingPaths. CollectInterruptedDocuments skips only keys in ExistingPaths or
                // ArchiveCoreSet, so such an entry that is also in SystemFiles gets queued there.
                if (ctx.ArchiveCache.TryGetValue(archivePath, out var entries))
                    foreach (var (name, _, _) in entries) ctx.ExistingPaths.Remove(archivePath + "||" + name);
            }
        }, token);
    }

    /// <summary>Değişen dosya, analiz sürümü yükseltmesinin kapsadığı türdense yeniden eklenir.</summary>
    private static bool ShouldUpgradeIndexedOnUpdate(string ext, IEnumerable<string> lockedExts, IEnumerable<string> collectionExts,
        long size, int analyzerVersion, OcrSettings ocrSettings, AsrSettings asrSettings)
    {
        // Empty extensions, zero or negative sizes and files at or above SkipFileSizeBytes are
        // never upgraded. Otherwise a locked extension always qualifies, but a collection
        // extension qualifies only from analyzer version 4; comparisons ignore case.
        if (string.IsNullOrEmpty(ext) || size <= 0 || size >= SkipFileSizeBytes) return false;
        return lockedExts.Contains(ext, StringComparer.OrdinalIgnoreCase)
            || (analyzerVersion >= 4 && collectionExts.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Taranıp indekste bulunmayan (yarıda kalmış) dosyaları eklenecekler listesine alır.</summary>
    private static void CollectInterruptedDocuments(IndexingContext ctx, IEnumerable<string> spreadsheetExts, IEnumerable<string> collectionExts, CancellationToken token)
    {
        // queued starts with everything already in ToAdd, so no key is added twice. A scanned key
        // is added only when it is neither indexed nor a core archive, and each addition raises
        // CandidateTotal by one.
        var queued = new HashSet<string>(ctx.ToAdd, StringComparer.OrdinalIgnoreCase);
        foreach (var key in ctx.SystemFiles.Keys)
        {
            token.ThrowIfCancellationRequested();
            if (ctx.ExistingPaths.Contains(key) || ctx.ArchiveCoreSet.Contains(key) || !queued.Add(key)) continue;
            ctx.ToAdd.Add(key);
            ctx.CandidateTotal++;
        }
    }

    /// <summary>Silinecek kayıtları 1000'lik partilerle siler ve kaydeder.</summary>
    private async Task RemoveFromIndexInBatchesAsync(string indexPath, IndexingContext ctx, CancellationToken token)
    {
        // A separate writer opens on the index directory and deletes by path_exact term in chunks
        // of 1000, reporting progress after each chunk; 2500 paths give chunks of 1000, 1000 and
        // 500. One commit follows the last chunk, and cancellation is checked only between chunks.
        await Task.Run(() =>
        {
            using var dir = OpenIndexDirectory(indexPath);
            using var writer = new IndexWriter(dir, BuildIndexWriterConfig(ctx.Analyzer!));
            foreach (var chunk in ctx.ToDelete.Chunk(1000))
            {
                token.ThrowIfCancellationRequested();
                writer.DeleteDocuments(chunk.Select(p => new Term("path_exact", p)).ToArray());
                AddDoneCount(ctx, chunk.Length);
            }
            if (ctx.CommitUserData != null) writer.SetCommitData(ctx.CommitUserData);
            writer.Commit();
        }, token).ConfigureAwait(false);
    }

    /// <summary>Eklenecek dosyaları ve arşiv girdilerini indeksler; iptal edilirse false.</summary>
    private async Task<bool> IndexFileSystemAsync(IndexReader reader, IndexingContext ctx, CancellationToken token)
    {
        // The writer is created only when ctx has none, on the directory of the given reader,
        // which must therefore be a DirectoryReader. TotalCount covers plain files and archive
        // entries alike.
        ctx.Writer ??= new IndexWriter(((DirectoryReader)reader).Directory, BuildIndexWriterConfig(ctx.Analyzer!));
        ctx.TotalCount = ctx.ToAdd.Count;
        try
        {
            // Plain files run first, one at a time. After each one the path is recorded for this
            // run's statistics and the processed counter rises.
            foreach (var path in ctx.ToAdd.Where(p => !p.Contains("||")))
            {
                token.ThrowIfCancellationRequested();
                await ProcessCoreFileAsync(path, ctx, token).ConfigureAwait(false);
                ctx.StatProcessedThisRun.Add(path);
                Interlocked.Increment(ref ctx.Processed.Value);
            }
            // Archive entries follow, grouped by Sharding.ShardPlanner.KeyOf ignoring case. Each
            // group key is passed as the archive path and added to ExistingPaths once its entries
            // are done.
            foreach (var group in ctx.ToAdd.Where(p => p.Contains("||")).GroupBy(Sharding.ShardPlanner.KeyOf, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                await ProcessArchiveTask(group.Key, group.ToList(), ctx, token).ConfigureAwait(false);
                ctx.ExistingPaths.Add(group.Key);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as false rather than thrown; nothing is committed here and
            // the writer stays in ctx.
            return false;
        }
    }

    /// <summary>İndeksteki canlı dokümanların yollarını verir; her yol için <paramref name="onPath"/> çağrılır.</summary>
    private static IEnumerable<string> EnumerateIndexedPaths(IndexReader reader, Action<string>? onPath)
    {
        // Paths are produced lazily: onPath runs only as the caller enumerates, so the reader must
        // stay open until enumeration ends. The BytesRef is reused because each value is copied
        // into a string at once.
        var bytes = new BytesRef();
        foreach (var leaf in reader.Leaves)
        {
            var ar = leaf.AtomicReader;
            var live = ar.LiveDocs;
            var values = ar.GetBinaryDocValues("path_exact");
            var withField = ar.GetDocsWithField("path_exact");
            for (int i = 0; i < ar.MaxDoc; i++)
            {
                if (live != null && !live.Get(i)) continue;
                string? path;
                // path_exact doc values are preferred, and documents without them fall back to the
                // stored state. Documents with neither, or with an empty path, are skipped.
                if (values != null && withField != null && withField.Get(i))
                {
                    values.Get(i, bytes);
                    path = bytes.Utf8ToString();
                }
                else if (!TryReadStoredState(ar, i, out path, out _, out _, out _))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(path)) continue;
                onPath?.Invoke(path);
                yield return path;
            }
        }
    }
}
