/*
 * Adds missing OCR/ASR output to documents already in an index part, decides when changed OCR/ASR
 * settings force full reprocessing, and guards index-reduction work. ExtendFeaturesAsync scans the
 * part's segments for the planned paths and reads each document's stored metadata, content and
 * coverage. It then runs ExtendOneAsync in parallel under a semaphore and replaces each document
 * through the writer by its "path_exact" term. It returns every path that must go through full
 * processing instead. The settings helpers compare JSON snapshots of cloned settings with
 * out-of-scope fields blanked, and coverage is kept as numeric doc values. The reduction section
 * reads a JSON journal in the index root and lists the conditions that block a reduction.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Odak.Common;
using Odak.Localization;
using Odak.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Odak.Indexing
{
    /// <summary>
    /// Lucene.NET tabanlı IIndexService uygulaması.
    /// </summary>
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        // OCR only on files within this size range.
        private const long OcrMinFileBytes = 50 * 1024;
        /// <summary>
        /// Upper bound for OCR candidates, 500 MiB. Together with OcrMinFileBytes it is checked
        /// inclusively in NeedsFeatureReprocess.
        /// </summary>
        private const long OcrMaxFileBytes = 500L * 1024 * 1024;
        // Stored content cap; longer bodies continue in "content_rest".
        private const int SnippetStoredMaxBytes = 65536;

        private readonly Microsoft.Extensions.Logging.ILogger<LuceneIndexService> _logger;

        /// <summary>
        /// Joined to the index root by JournalPath. HasPendingReduction reports a pending reduction
        /// purely from whether this file exists.
        /// </summary>
        public const string ReductionJournalFileName = "odak.reduce.json";

        /// <summary>
        /// NeedsFeatureReprocess reads the current ASR state from this field rather than from a
        /// parameter, so the field must be set before that check runs.
        /// </summary>
        private AsrSettings _currentAsrSettings = new AsrSettings();

        // --- Artımlı indeksleme: aynı yol kümesi + dosya değişmemiş ama OCR/ASR ayarı arttı ---
        // Eksik kısmı eklenir, eskisi diskte kalır.
        private async Task<List<string>> ExtendFeaturesAsync(
            string partPath, IndexingContext ctx, Dictionary<string, ExtendPlan> plans,
            OcrSettings ocrSettings, UpdateResult updateResult, CancellationToken token)
        {
            // Shared by the worker tasks, so every add after the scan takes a lock on this list.
            var fallback = new List<string>();
            var items = new List<ExtendItem>(plans.Count);
            // Case-insensitive set of paths not yet found. A path is removed on its first live
            // match, so any later duplicate document for the same path is ignored.
            var remaining = new HashSet<string>(plans.Keys, StringComparer.OrdinalIgnoreCase);

            // The reader is used only for the scan and is closed before any task writes through
            // ctx.Writer.
            using (var dir = OpenIndexDirectory(partPath))
            using (var reader = DirectoryReader.Open(dir))
            {
                foreach (var leaf in reader.Leaves)
                {
                    var ar = leaf.AtomicReader;
                    var live = ar.LiveDocs;
                    // The loop also ends early once every planned path has been found.
                    for (int doc = 0; doc < ar.MaxDoc && remaining.Count > 0; doc++)
                    {
                        token.ThrowIfCancellationRequested();
                        // A null LiveDocs means the segment has no deletions. Otherwise deleted
                        // documents are skipped.
                        if (live != null && !live.Get(doc)) continue;
                        var d = ar.Document(doc);
                        string path = d.Get("path");
                        // Remove returns false for paths that were not planned or were already
                        // matched.
                        if (path == null || !remaining.Remove(path)) continue;

                        // Tries the stored field first and falls back to the doc value. If either
                        // ticks or size is still missing, the file is fully reprocessed.
                        long? ticks = ReadStoredInt64(d, "modified_date") ?? ReadNumericDocValue(ar, "modified_date", doc);
                        long? size = ReadStoredInt64(d, "size") ?? ReadNumericDocValue(ar, "size", doc);
                        // Without a stored "content" field the item is extended from an empty
                        // body.
                        bool hasContent = d.GetBinaryValue("content") != null;
                        string content = hasContent ? ReadStoredContent(d) : string.Empty;
                        // Gövde tam değilse veya eski sarmasız (kırpılmış) formatsa taban satırları
                        // eksiksiz yeniden oluşturulamaz → bu dosyayı baştan işlet.
                        bool bodyTruncated = hasContent && IsStoredContentCut(d, content);
                        if (!ticks.HasValue || !size.HasValue || bodyTruncated) { fallback.Add(path); continue; }

                        items.Add(new ExtendItem
                        {
                            Path = path,
                            Ext = d.Get("extension") ?? System.IO.Path.GetExtension(path),
                            ActualExt = ReadBinaryDocValue(ar, "actual_extension", doc),
                            Ticks = ticks.Value,
                            Size = size.Value,
                            Content = content,
                            Coverage = ReadCoverage(ar, doc),
                            Plan = plans[path],
                        });
                    }
                    // tüm dokümanlar bulundu, kalan segmentlere bakmaya gerek kalmadı
                    if (remaining.Count == 0) break;
                }
            }

            // indekste bulunamayan yollar tam işleme yolunda sayılır
            fallback.AddRange(remaining);

            // The revision is taken from the parent context when there is one, and is captured
            // once for all items.
            int rev = (ctx.Parent ?? ctx).SettingsRevision;
            int extended = 0;
            // Bounds how many ExtendOneAsync calls run at once. Each slot is taken in the loop and
            // released in the task's finally block.
            var sem = new SemaphoreSlim(GetMaxDegreeOfParallelism(ocrSettings));
            List<Task> tasks;
            try
            {
                tasks = new List<Task>(items.Count);

                try
                {
                    foreach (var item in items)
                    {
                        token.ThrowIfCancellationRequested();
                        // RAM throttling happens before a slot is taken, so a waiting loop does
                        // not hold a slot.
                        await ThrottleIfRamCriticalAsync(token).ConfigureAwait(false);
                        // Waiting here, before Task.Run, makes the loop itself pause while all
                        // slots are busy.
                        await sem.WaitAsync(token).ConfigureAwait(false);
                        // The task is started with CancellationToken.None so that, once a slot is
                        // taken, the task always runs and its finally always releases the slot.
                        // Cancellation is observed inside through token instead.
                        TrackTask(tasks, Task.Run(async () =>
                        {
                            try
                            {
                                var (neu, needFallback) = await ExtendOneAsync(item, ctx, ocrSettings, rev, token).ConfigureAwait(false);
                                // Items needing full processing are neither written nor passed to
                                // CompleteItem. The finally block still releases their slot.
                                if (needFallback) { lock (fallback) fallback.Add(item.Path); return; }
                                // A null result with no fallback writes nothing, but the item is
                                // still marked complete below.
                                if (neu != null)
                                {
                                    // UpdateDocument deletes every document matching the
                                    // exact-path term and adds the new one.
                                    ctx.Writer?.UpdateDocument(new Term("path_exact", item.Path), neu);
                                    Interlocked.Increment(ref extended);
                                    // Updated is a list shared across tasks, hence the lock on
                                    // updateResult.
                                    if (updateResult != null) { lock (updateResult) updateResult.Updated.Add(item.Path); }
                                }
                                CompleteItem(ctx, item.Path, item.Size);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // Any failure other than cancellation is logged, and the file is
                                // moved to full processing instead of stopping the batch.
                                _logger.LogWarning(ex, "Artımlı ekleme başarısız, dosya baştan işlenecek: {Path}", item.Path);
                                lock (fallback) fallback.Add(item.Path);
                            }
                            finally { sem.Release(); }
                        }, CancellationToken.None));
                    }
                }
                finally
                {
                    // Drain outstanding tasks so they don't write through a disposed writer.
                    try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { /* drain only */ }
                }

                // Cancellation that was swallowed during the drain surfaces here, so no partial
                // fallback list is returned after a cancel.
                token.ThrowIfCancellationRequested();
                _logger.LogInformation("Artımlı OCR/ASR: {Part} | {Done} kayda eksik kısım eklendi, {Fallback} kayıt baştan işlenecek",
                    Odak.Indexing.Sharding.ShardLayout.PartName(ctx.ShardId), extended, fallback.Count);
                return fallback;
            }
            finally
            {
                sem?.Dispose();
            }
        }

        /// <summary>Sarmasız bir OCR bölümündeki sayfa sayısı (ayraç sayısı + 1).</summary>
        private static int CountPages(string ocrPart)
        {
            // Counts form-feed separators plus one. For example, "a\fb\fc" gives 3, and an empty
            // string gives 1.
            int pages = 1;
            foreach (var c in ocrPart)
                if (c == '\f') pages++;
            return pages;
        }

        /// <summary>Kapsam dışı alanlar (uzantılar, arşiv, dil, sınır) hariç OCR parametreleri değişti mi?</summary>
        private static bool OcrParamsChanged(OcrSettings prev, OcrSettings cur)
        {
            // Turning a feature on or off is not treated as a parameter change. Prior null or
            // either side disabled gives false.
            if (prev == null || !prev.IsEnabled || !cur.IsEnabled) return false;

            // Clones the settings, resets the fields the comparison ignores to fixed values, and
            // serializes to JSON. Two settings that differ only in those fields, such as Language,
            // then compare equal.
            static string Normalize(OcrSettings s)
            {
                var copy = s.Clone();
                copy.Extensions = new List<string>();
                copy.ArchiveContentEnabled = true;
                copy.ArchiveExtensions = new List<string>();
                copy.Language = "auto";
                copy.MaxPageLimit = 0;
                return JsonConvert.SerializeObject(copy);
            }

            return Normalize(prev) != Normalize(cur);
        }

        /// <summary>Kapsam dışı alanlar (uzantılar, GPU, model yolu, süre sınırı) hariç ASR parametreleri değişti mi?</summary>
        private static bool AsrParamsChanged(AsrSettings prev, AsrSettings cur)
        {
            // Same rule as for OCR: a missing or disabled side is never a parameter change.
            if (prev == null || !prev.IsEnabled || !cur.IsEnabled) return false;

            // Blanks extensions, GPU use, model path and the duration limit before comparing JSON.
            static string Normalize(AsrSettings s)
            {
                var copy = s.Clone();
                copy.Extensions = new List<string>();
                copy.UseGpu = false;
                copy.ModelPath = "";
                copy.MaxDurationMinutes = 0;
                return JsonConvert.SerializeObject(copy);
            }

            return Normalize(prev) != Normalize(cur);
        }

        /// <summary>0 veya negatif sınır: sınırsız.</summary>
        private static int EffectiveLimit(int limit) => limit > 0 ? limit : int.MaxValue;

        /// <summary>
        /// True only when both sides are enabled with equal parameters and the limit grows. With a
        /// limit of 0 meaning unlimited, prev 10 → cur 0 compares int.MaxValue &gt; 10 and gives
        /// true, while prev 0 → cur 20 gives false.
        /// </summary>
        private static bool OcrLimitRaised(OcrSettings prev, OcrSettings cur)
            => prev != null && prev.IsEnabled && cur.IsEnabled && !OcrParamsChanged(prev, cur)
               && EffectiveLimit(cur.MaxPageLimit) > EffectiveLimit(prev.MaxPageLimit);

        /// <summary>
        /// Same test for the ASR duration limit in minutes.
        /// </summary>
        private static bool AsrLimitRaised(AsrSettings prev, AsrSettings cur)
            => prev != null && prev.IsEnabled && cur.IsEnabled && !AsrParamsChanged(prev, cur)
               && EffectiveLimit(cur.MaxDurationMinutes) > EffectiveLimit(prev.MaxDurationMinutes);

        /// <summary>Seçili uzantılar; boşsa veya desteklenenlerin tümünü kapsıyorsa "*".</summary>
        private static string NormalizeFeatureExtensions(List<string> selected, IEnumerable<string> supported)
        {
            // No selection means every supported extension.
            if (selected == null || selected.Count == 0) return "*";
            // Entries are trimmed and lower-cased, and ".jfif" is dropped. The ordinal SortedSet
            // gives a stable order, so equal selections produce equal keys.
            var set = new SortedSet<string>(
                selected.Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim().ToLowerInvariant())
                    .Where(e => e != ".jfif"),
                StringComparer.Ordinal);
            // Selected {".JPG", " .png"} against supported {".png", ".jpg", ".jfif"} gives the set
            // {".jpg", ".png"}, which covers all and returns "*". Selecting only ".png" returns
            // ".png". An empty supported list also yields "*".
            if (set.Count == 0 || supported.Where(e => !e.Equals(".jfif", StringComparison.OrdinalIgnoreCase))
                    .All(e => set.Contains(e.ToLowerInvariant())))
                return "*";
            return string.Join(",", set);
        }

        private static string OcrContentKey(OcrSettings s)
        {
            // Null is treated as default settings.
            var settings = s ?? new OcrSettings();
            // When OCR is disabled, only IndexContent affects the key.
            if (!settings.IsEnabled) return "off|" + settings.IndexContent.ToString();
            var copy = settings.Clone();
            copy.ArchiveContentEnabled = true;
            copy.ArchiveExtensions = new List<string>();
            copy.Extensions = new List<string>();
            // Unlike OcrParamsChanged, this key keeps Language and MaxPageLimit. The raw extension
            // list is replaced by its normalized form.
            return JsonConvert.SerializeObject(copy) + "|" + NormalizeFeatureExtensions(settings.Extensions, FileTypeHelper.OcrSupportedExtensions);
        }

        private static string AsrContentKey(AsrSettings s)
        {
            var settings = s ?? new AsrSettings();
            // A disabled ASR has one fixed key, whatever its other fields hold.
            if (!settings.IsEnabled) return "off";
            var copy = settings.Clone();
            copy.UseGpu = false;
            copy.ModelPath = "";
            copy.Extensions = new List<string>();
            // The duration limit stays in the key, while GPU use and model path do not.
            return JsonConvert.SerializeObject(copy) + "|" + NormalizeFeatureExtensions(settings.Extensions, FileTypeHelper.AsrSupportedExtensions);
        }

        /// <summary>
        /// OCR/ASR, kullanıcı dosya türünü açtıysa veya parametreler değiştiyse
        /// artık tam işleme yolunda güncellenmeli.
        /// </summary>
        private bool NeedsFeatureReprocess(string path, long size, OcrSettings ocr, OcrSettings prevOcr, AsrSettings prevAsr)
        {
            // With no previous settings of either kind there is nothing to compare against.
            if (prevOcr == null && prevAsr == null) return false;
            // Arşiv içi sanal parça yolu: tam güncelleme burada yapılmaz.
            if (path.Contains("||")) return false;
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // OCR forces reprocessing when the extension is a current, allowed candidate within 50
            // KiB–500 MiB. The feature must also have been off before, not covered this extension,
            // or had different parameters.
            bool ocrNew = prevOcr != null && IsOcrCandidateExtension(ext) && ocr.IsEnabled
                && App.CurrentLimits.OcrAllowedInIndex && FeatureExtAllowed(ocr.Extensions, ext)
                && size >= OcrMinFileBytes && size <= OcrMaxFileBytes
                && (!prevOcr.IsEnabled || !FeatureExtAllowed(prevOcr.Extensions, ext) || OcrParamsChanged(prevOcr, ocr));
            // ASR uses the current settings field, has a 2 GiB cap and no minimum size, and
            // otherwise mirrors the OCR rule.
            bool asrNew = prevAsr != null && IsAsrCandidateExtension(ext) && _currentAsrSettings.IsEnabled
                && App.CurrentLimits.AsrAllowedInIndex && FeatureExtAllowed(_currentAsrSettings.Extensions, ext)
                && size <= 2L * 1024 * 1024 * 1024
                && (!prevAsr.IsEnabled || !FeatureExtAllowed(prevAsr.Extensions, ext) || AsrParamsChanged(prevAsr, _currentAsrSettings));
            // A change to IndexContent alone triggers reprocessing for any extension, whether OCR
            // is enabled or not.
            bool includeContentChanged = prevOcr != null && prevOcr.IndexContent != ocr.IndexContent;
            // EYP: OCR ayarı yeni açıldıysa veya değiştiyse tam işleme yolundan geçir.
            bool eypOcrTypeNew = prevOcr != null && ext == ".eyp" && ocr.IsEnabled
                && App.CurrentLimits.OcrAllowedInIndex && (!prevOcr.IsEnabled || OcrParamsChanged(prevOcr, ocr));
            // Kurtarılan uzantı: yeni/değişen OCR ayarında bir kez tam işleme yoluna bırak.
            bool recoveredFeatureNew = Odak.Indexing.Extraction.FileProcessor.IsRecoveredExtension(ext)
                && RecoveredFeatureNew(ocr, prevOcr, prevAsr);
            return ocrNew || asrNew || includeContentChanged || eypOcrTypeNew || recoveredFeatureNew;
        }

        /// <summary>Başlangıçtan itibaren limit kadar; limit 0 ise dosya sonuna kadar (bilinmiyorsa int.MaxValue).</summary>
        private static int AsrCoveredSeconds(int startSeconds, int limitSeconds, int totalSeconds)
        {
            // A limit of 0 or less covers the whole file, or int.MaxValue when the total is
            // unknown.
            if (limitSeconds <= 0) return totalSeconds <= 0 ? int.MaxValue : totalSeconds;
            // Computed in long so start plus limit cannot overflow. Start 600, limit 300 and total
            // 700 give 700. With total 0 the result is 900.
            long end = (long)startSeconds + limitSeconds;
            if (totalSeconds > 0) end = Math.Min(end, totalSeconds);
            return (int)Math.Min(end, int.MaxValue);
        }

        private static void AddOcrCoverage(Document doc, int pagesDone, int pagesTotal)
        {
            // Stored as numeric doc values, which ReadCoverage reads back per document.
            doc.Add(new NumericDocValuesField("ocr_pages_done", pagesDone));
            doc.Add(new NumericDocValuesField("ocr_pages_total", pagesTotal));
        }

        private static void AddAsrCoverage(Document doc, int secondsDone, int secondsTotal)
        {
            doc.Add(new NumericDocValuesField("asr_secs_done", secondsDone));
            doc.Add(new NumericDocValuesField("asr_secs_total", secondsTotal));
        }

        private static FeatureCoverage ReadCoverage(AtomicReader ar, int docId)
        {
            // Presence of a "done" value sets the has-flag. Totals that are missing read as 0.
            long? ocrDone = ReadNumericDocValue(ar, "ocr_pages_done", docId);
            long? asrDone = ReadNumericDocValue(ar, "asr_secs_done", docId);
            return new FeatureCoverage(
                ocrDone.HasValue, (int)ocrDone.GetValueOrDefault(),
                (int)ReadNumericDocValue(ar, "ocr_pages_total", docId).GetValueOrDefault(),
                asrDone.HasValue, (int)asrDone.GetValueOrDefault(),
                (int)ReadNumericDocValue(ar, "asr_secs_total", docId).GetValueOrDefault());
        }

        private static void CopyCoverage(AtomicReader ar, int docId, Document target, bool ocr = true, bool asr = true)
        {
            // The ocr and asr flags choose which half of the stored coverage is copied onto the
            // target.
            ReadCoverage(ar, docId).ApplyTo(target, ocr, asr);
        }

        private static string JoinOcrPages(List<OcrLine> items)
        {
            // Null or empty input gives an empty string.
            if (items == null || items.Count == 0) return string.Empty;
            int highestPage = items.Max(x => x.PageNumber);
            // When no line has a positive page number, lines are joined by newlines without page
            // separators.
            if (highestPage <= 0) return string.Join(Environment.NewLine, items.Select(x => x.Text));

            // GroupBy keeps the input order of lines within each page.
            var byPage = items.GroupBy(x => x.PageNumber).ToDictionary(g => g.Key, g => g.Select(x => x.Text));
            var sb = new StringBuilder();
            // Every page from 1 to the highest gets a slot, and missing pages stay empty between
            // separators. Pages {1, 3} with texts "a" and "c" give "a\f\fc", which CountPages
            // counts as 3. Lines with page ≤ 0 are dropped in this branch.
            for (int page = 1; page <= highestPage; page++)
            {
                if (page > 1) sb.Append('\f');
                if (byPage.TryGetValue(page, out var lines))
                    sb.Append(string.Join(Environment.NewLine, lines));
            }
            return sb.ToString();
        }

        #region İndeks dışlama

        private static string[]? BuildExcludedPrefixes(IEnumerable<string>? paths)
        {
            // Returns null both for null input and when no usable prefix remains.
            if (paths == null) return null;
            var arr = paths.Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p =>
                {
                    // If canonicalization throws, the raw path is used as the prefix.
                    try { return ToDirPrefix(Odak.Indexing.Sharding.ShardPath.ToCanonical(p)); }
                    catch { return ToDirPrefix(p); }
                })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return arr.Length == 0 ? null : arr;
        }

        private static bool IsExcludedPath(string path, IndexingContext ctx)
        {
            var prefixes = ctx.ExcludedPrefixes;
            // With no prefixes, or an empty path, nothing is excluded.
            if (prefixes == null || prefixes.Length == 0 || string.IsNullOrEmpty(path)) return false;
            // The path is converted the same way the prefixes were, so a directory prefix match is
            // tested case-insensitively.
            string dir = ToDirPrefix(path);
            for (int i = 0; i < prefixes.Length; i++)
                if (dir.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        #endregion

        #region Azaltma yazma ucu koruması (erişim geçidi entegrasyonu)

        private static string JournalPath(string indexPath) => System.IO.Path.Combine(indexPath, ReductionJournalFileName);
        public bool HasPendingReduction(string indexPath)
        {
            // Any I/O error is reported as "no pending reduction".
            try { return System.IO.File.Exists(JournalPath(indexPath)); }
            catch { return false; }
        }

        private static Odak.Models.IndexReductionJournal? ReadJournal(string indexPath)
        {
            var path = JournalPath(indexPath);
            // A missing journal gives null. Replace makes deserialized collections overwrite
            // defaults instead of being appended to them.
            if (!System.IO.File.Exists(path)) return null;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Odak.Models.IndexReductionJournal>(
                System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8),
                new Newtonsoft.Json.JsonSerializerSettings { ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace });
        }

        private static void WriteJournal(string indexPath, Odak.Models.IndexReductionJournal journal)
        {
            // Written as indented JSON through AtomicFile.WriteAllText at the same path
            // ReadJournal reads.
            Odak.Common.AtomicFile.WriteAllText(JournalPath(indexPath),
                Newtonsoft.Json.JsonConvert.SerializeObject(journal, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Returns null when a reduction may proceed, otherwise a localized reason. The checks run
        /// in order and the first match wins.
        /// </summary>
        public string? GetReductionBlocker(string indexPath)
        {
            try
            {
                if (!System.IO.Directory.Exists(indexPath))
                    return Loc.F("Lucene_IndexUnreachableFormat", indexPath);
                if (!Odak.Indexing.Sharding.ShardLayout.IsShardedIndex(indexPath))
                    return Loc.T("IndexSettings_LegacyNotSupported");
                if (Odak.Indexing.Sharding.ShardManifestStore.IsFromNewerVersion(indexPath))
                    return Loc.T("Shard_NewerVersion");
                if (Odak.Indexing.Sharding.ShardLeaseManager.IsLeaseActive(indexPath, "plan"))
                    return Loc.T("Lucene_RebuildingElsewhere");
                // Leases of kind "watch" do not block. Machine names are listed once each.
                var owners = Odak.Indexing.Sharding.ShardLeaseManager.GetActiveLeases(indexPath, null)
                    .Where(l => l.Kind != "watch").ToList();
                if (owners.Count > 0)
                    return Loc.F("Lucene_ProcessingElsewhereFormat",
                        string.Join(", ", owners.Select(o => o.Machine).Distinct(StringComparer.OrdinalIgnoreCase)));
                // Pending and partial parts are only checked when no journal exists.
                if (!HasPendingReduction(indexPath))
                {
                    var checkManifest = Odak.Indexing.Sharding.ShardManifestStore.Load(indexPath);
                    int pending = Odak.Indexing.Sharding.ShardLayout.FindPendingParts(indexPath, checkManifest).Count;
                    // Math.Max keeps the reported count at least 1 when only partial parts were
                    // found.
                    if (pending > 0
                        || Odak.Indexing.Sharding.ShardLayout.FindPartialParts(indexPath).Count > 0)
                        return Loc.F("Lucene_PendingWorkBeforeSettingsFormat", Math.Max(1, pending));
                }
                return null;
            }
            catch (Exception ex)
            {
                // Errors are logged and returned as a blocking message rather than thrown.
                _logger.LogWarning(ex, "İndeks ayarları: durum okunamadı: {Path}", indexPath);
                return Loc.F("Lucene_IndexReadFailedFormat", ex.Message);
            }
        }

        /// <summary>
        /// BuildOverview runs on the thread pool. The token can cancel both the start of that work
        /// and, through BuildOverview, the work itself.
        /// </summary>
        public Task<IndexOverview> GetIndexOverviewAsync(string indexPath, CancellationToken token)
            => Task.Run(() => BuildOverview(indexPath, token), token);

        #endregion
    }
}
