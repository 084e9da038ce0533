/*
 * Configures Lucene index writers, reads index metadata back from either a shard manifest or the
 * newest commit's user data, and writes that user data on commit. BuildCommitData and
 * GetIndexMetadata must agree on keys and separators: "|" for source paths, ";" for extensions,
 * JSON for OCR/ASR settings, and round-trip "o" strings for dates. For sharded indexes,
 * StartDistributedUpdate saves revision base values into the manifest, and AbortDistributedUpdate
 * later uses them to restore the previous settings and stamp every part with a fresh revision.
 * Dispose empties the shared index cache under _cacheLock. CreateDocumentAsync sends each file
 * through CrashGuard before the real analysis runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Models;
using Odak.Common;
using Odak.Indexing.Sharding;


namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>
        /// Disk-backed index writer config builder.
        /// RAM buffer kullanılabilir belleğe göre 128–1024 MB arasında ölçeklenir.
        /// Merge eşzamanlılığı çekirdek sayısına göre sınırlanır.
        /// </summary>
        private static IndexWriterConfig BuildIndexWriterConfig(Analyzer analyzer)
        {
            // Total available memory is converted to MiB, and the buffer is one thirty-second of
            // it, clamped to 128–1024 MB. For example, 16384 MB gives 512 MB, 2048 MB gives 64 and
            // is raised to 128, and 65536 MB gives 2048 and is capped at 1024. If no total is
            // reported, 256 MB is used.
            long totalRamMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1L << 20);
            double ramBufferMb = totalRamMb > 0 ? Math.Clamp(totalRamMb / 32.0, 128, 1024) : 256;

            int logicalCores = Environment.ProcessorCount;

            // Non-compound segments keep each index file separate. CREATE_OR_APPEND opens an
            // existing index or creates a new one. Thread states are clamped to 8–48, so 4 cores
            // still get 8 and 64 cores get 48.
            var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)
            {
                RAMBufferSizeMB = ramBufferMb,
                UseCompoundFile = false,
                OpenMode = OpenMode.CREATE_OR_APPEND,
                MaxThreadStates = Math.Clamp(logicalCores, 8, 48)
            };

            // Merge thread sayısı çekirdek sayısının sekizde biri (1–4 arası).
            if (config.MergeScheduler is ConcurrentMergeScheduler cms)
            {
                // Integer division gives 0 below 8 cores, which the clamp raises to 1. With 16
                // cores this gives 2 merge threads and a merge count of 7. The extra five slots
                // let merges queue before the scheduler starts stalling indexing threads.
                int mergeThreads = Math.Clamp(logicalCores / 8, 1, 4);
                cms.SetMaxMergesAndThreads(
                    maxMergeCount: mergeThreads + 5,
                    maxThreadCount: mergeThreads
                );
            }

            // These tunings apply only when the default policy is a TieredMergePolicy; any other
            // policy is left untouched.
            if (config.MergePolicy is TieredMergePolicy tmp)
            {
                tmp.MaxMergeAtOnce = 10;
                tmp.SegmentsPerTier = 10;
            }

            return config;
        }

        /// <summary>
        /// Returns null when no index exists, when no commit is found, or when any exception
        /// occurs. Returns an empty metadata object when the newest commit carries no user data.
        /// </summary>
        public StoredIndexMetadata? GetIndexMetadata(string indexPath)
        {
            try
            {
                if (ShardLayout.IsShardedIndex(indexPath))
                {
                    // Sharded indexes keep their settings in the manifest rather than in commit
                    // user data, so the commit-reading path below is skipped.
                    var m = ShardManifestStore.Load(indexPath);
                    DateTime? lastUpdateUtc = null;
                    // LastUpdateDate is the latest last-write time among the published part
                    // directories, or null if none are published. Directory.GetLastWriteTime
                    // already returns local time, so it matches CreationDate, which is converted
                    // from UTC.
                    var published = ShardLayout.FindPublishedParts(indexPath);
                    foreach (var (_, partDir) in published.Values)
                    {
                        var writeUtc = Directory.GetLastWriteTime(partDir);
                        if (lastUpdateUtc == null || writeUtc > lastUpdateUtc) lastUpdateUtc = writeUtc;
                    }
                    return new StoredIndexMetadata
                    {
                        SourcePaths = new List<string>(m.SourcePaths),
                        SourcePath = m.SourcePaths.FirstOrDefault(),
                        OcrSettings = m.OcrSettings,
                        AsrSettings = m.AsrSettings,
                        Extensions = new List<string>(m.Extensions),
                        ExcludedPaths = new List<string>(m.ExcludedPaths),
                        CreationDate = m.CreatedAtUtc.ToLocalTime(),
                        LastUpdateDate = lastUpdateUtc,
                        AnalyzerVersion = m.AnalyzerVersion,
                    };
                }

                using var directory = OpenIndexDirectory(indexPath);
                
                if (!DirectoryReader.IndexExists(directory))
                    return null;

                var commits = DirectoryReader.ListCommits(directory);
                // ListCommits returns commits ordered by generation, so the last entry is the
                // newest commit and its user data reflects the most recent CommitWithMetadata
                // call.
                var commit = commits.LastOrDefault();
                
                if (commit == null)
                    return null;
                
                var userData = commit.UserData;
                if (userData == null || !userData.Any())
                    return new StoredIndexMetadata(); // Varsayılan boş metadata
                
                var metadata = new StoredIndexMetadata();
                
                // SourcePath('ler)
                if (userData.TryGetValue("SourcePath", out var srcStr) && !string.IsNullOrWhiteSpace(srcStr))
                {
                    // Splits the "|"-joined list written by BuildCommitData, trimming entries and
                    // dropping blanks. For example, "C:\a| C:\b|" becomes ["C:\a", "C:\b"], and
                    // SourcePath takes the first entry.
                    metadata.SourcePaths = srcStr.Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0)
                        .ToList();
                    metadata.SourcePath = metadata.SourcePaths.FirstOrDefault();
                }
                
                // OcrSettings parse
                if (userData.TryGetValue("OcrSettings", out var ocrJson) && !string.IsNullOrEmpty(ocrJson))
                {
                    try
                    {
                        // A malformed JSON value is only logged, so the other keys are still read
                        // and OcrSettings keeps its default.
                        var ocr = Newtonsoft.Json.JsonConvert.DeserializeObject<OcrSettings>(ocrJson);
                        if (ocr != null) metadata.OcrSettings = ocr;
                    }
                    catch (Exception ex) { _logger.LogError(ex, "OcrSettings JSON parse hatası."); }
                }

                // AsrSettings parse
                if (userData.TryGetValue("AsrSettings", out var asrJson) && !string.IsNullOrEmpty(asrJson))
                {
                    try
                    {
                        var asr = Newtonsoft.Json.JsonConvert.DeserializeObject<AsrSettings>(asrJson);
                        if (asr != null) metadata.AsrSettings = asr;
                    }
                    catch (Exception ex) { _logger.LogError(ex, "AsrSettings JSON parse hatası."); }
                }
                
                // IndexVersion / AnalyzerVersion
                if (userData.TryGetValue("AnalyzerVersion", out var verStr) && int.TryParse(verStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ver))
                {
                    // Set only when the stored value parses as an invariant integer; a missing or
                    // unparsable value leaves the default in place.
                    metadata.AnalyzerVersion = ver;
                }

                // Extensions
                if (userData.TryGetValue("Extensions", out var extStr) && !string.IsNullOrEmpty(extStr))
                {
                    // The ";" separator must match the join in BuildCommitData; empty segments are
                    // discarded.
                    metadata.Extensions = extStr.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                
                // CreationDate & LastUpdateDate — saklanan UTC zamanları yerel saatte gösterilir.
                if (userData.TryGetValue("CreationDate", out var creStr) && DateTime.TryParse(creStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var creDate))
                {
                    // RoundtripKind keeps the trailing Z of "o"-formatted strings as
                    // DateTimeKind.Utc, so values written by BuildCommitData are shown in local
                    // time. Values stored without an offset are used unchanged.
                    metadata.CreationDate = creDate.Kind == DateTimeKind.Utc ? creDate.ToLocalTime() : creDate;
                }
                if (userData.TryGetValue("LastUpdateDate", out var upStr) && DateTime.TryParse(upStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var upDate))
                {
                    metadata.LastUpdateDate = upDate.Kind == DateTimeKind.Utc ? upDate.ToLocalTime() : upDate;
                }

                // Keys absent from the user data leave the defaults of a new StoredIndexMetadata.
                return metadata;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetIndexMetadata: {IndexPath}", indexPath);
                return null;
            }
        }

        /// <summary>Commit'e yazılacak kullanıcı verisini (kaynaklar, ayarlar, tarihler) oluşturur.</summary>
        private static Dictionary<string, string> BuildCommitData(
            IReadOnlyList<string> sourcePaths,
            IEnumerable<string> extensions,
            StoredIndexMetadata? metadata,
            OcrSettings ocrSettings,
            AsrSettings? asrSettings = null,
            int analyzerVersion = 0)
        {
            // CreationDate carries over from existing metadata (converted back to UTC), or is set
            // to now for a new index. LastUpdateDate is always now. OcrSettings is always written,
            // while the ASR and analyzer keys are added only when they have values.
            var commitData = new Dictionary<string, string>
            {
                { "SourcePath", string.Join("|", sourcePaths) },
                { "OcrSettings", Newtonsoft.Json.JsonConvert.SerializeObject(ocrSettings) },
                { "Extensions", string.Join(";", extensions) },
                { "CreationDate", (metadata?.CreationDate?.ToUniversalTime() ?? DateTime.UtcNow).ToString("o") },
                { "LastUpdateDate", DateTime.UtcNow.ToString("o") }
            };

            // Verilmezse mevcut AsrSettings metadatasını koru
            var effectiveAsr = asrSettings ?? metadata?.AsrSettings;
            // An explicit asrSettings argument wins; otherwise the previous metadata's value is
            // kept. When both are null, the key is omitted and the reader keeps its default.
            if (effectiveAsr != null)
                commitData["AsrSettings"] = Newtonsoft.Json.JsonConvert.SerializeObject(effectiveAsr);

            // The default value of 0 omits the key entirely, so GetIndexMetadata leaves
            // AnalyzerVersion at its default for such commits.
            if (analyzerVersion > 0)
                commitData["AnalyzerVersion"] = analyzerVersion.ToString(CultureInfo.InvariantCulture);

            return commitData;
        }

        private void CommitWithMetadata(IndexWriter writer, IReadOnlyList<string> sourcePaths, IEnumerable<string> extensions, StoredIndexMetadata? metadata, OcrSettings ocrSettings, int analyzerVersion = 0)
        {
            // A null writer makes this a silent no-op, and nothing is committed.
            if (writer == null) return;

            // Commit data must be set before Commit so that it is attached to this commit point.
            // The ASR value comes from the _currentAsrSettings field, not from a parameter.
            writer.SetCommitData(BuildCommitData(
                sourcePaths,
                extensions,
                metadata,
                ocrSettings,
                _currentAsrSettings,
                analyzerVersion));
            writer.Commit();
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            // Cancellation exceptions are swallowed so that releasing the cached indexes still
            // happens.
            _logger.LogInformation("LuceneIndexService dispose ediliyor...");
            
            // Keep-hot task'ını iptal et
            try { _keepHotCts?.Cancel(); } catch { }
            
            // Index cache'i temizle
            List<CachedIndex> toRelease;
            // The cache is copied and cleared inside the lock, and each entry is released
            // afterwards so that ReleaseRef never runs while _cacheLock is held.
            lock (_cacheLock)
            {
                toRelease = _indexCache.Values.ToList();
                _indexCache.Clear();
            }
            foreach (var entry in toRelease)
                ReleaseRef(entry);
        }

        #endregion

        // ============================================================================
        // DAĞITIK İNDEKS YÖNETİMİ
        // ============================================================================

        /// <summary>Dağıtık indeksin ayar revizyonunu başlatır: manifesti günceller, etkilenmeyen
        /// yayınlanmış parçaları yeni revizyona işaretler ve değişiklik damgasını basar.
        ///
        /// <paramref name="sourceDelta"/>: kapsam değişiminde eklenen/çıkarılan kök yollar; yalnızca
        /// o köklerle örtüşen parçalar ve <paramref name="keepPending"/> içindeki parçalar
        /// işlenmek üzere bekletilir.
        /// </summary>
        private void StartDistributedUpdate(
            string indexPath,
            ShardManifest manifest,
            OcrSettings? previousOcr,
            AsrSettings? previousAsr,
            bool extensionsChanged,
            IReadOnlyList<string>? sourceDelta = null,
            IReadOnlyCollection<int>? keepPending = null,
            bool reanalyze = false,
            bool sourcesChanged = false)
        {
            // The pre-change analyzer version, flags and cloned settings are stored as the base
            // that AbortDistributedUpdate restores. Cloning keeps later edits to the live settings
            // from changing this backup.
            manifest.RevisionBaseAnalyzerVersion = manifest.AnalyzerVersion;
            manifest.RevisionSourcesChanged = sourcesChanged;
            manifest.RevisionBaseOcrSettings = (previousOcr ?? manifest.OcrSettings).Clone(); // iptal için yedek
            manifest.RevisionBaseAsrSettings = (previousAsr ?? manifest.AsrSettings).Clone();
            manifest.RevisionExtensionsChanged = extensionsChanged;
            // The incremented revision is the value stamped on unaffected published parts below,
            // and also the value the abort path compares against.
            manifest.SettingsRevision++;
            // Yalnızca bir kaynak kökünün altında kalan (kökün kendisi olmayan) istisnaları tut.
            manifest.ExcludedPaths = manifest.ExcludedPaths.Where(e =>
                manifest.SourcePaths.Any(r => IsSameOrUnder(e, r) && !e.Equals(Path.TrimEndingDirectorySeparator(r), StringComparison.OrdinalIgnoreCase))).ToList();
            manifest.FormatVersion = manifest.RequiredFormatVersion();
            manifest.RevisionStartedUtc = DateTime.UtcNow;
            manifest.RevisionReanalyze = reanalyze;
            // Reanalysis forces analyzer version 4. An abort puts back the base saved above, with
            // a minimum of 1.
            if (reanalyze) manifest.AnalyzerVersion = 4;
            // The manifest is saved before any part marker is written, so markers never refer to a
            // revision the manifest lacks.
            ShardManifestStore.Save(indexPath, manifest);

            var retargeted = 0;
            if (sourceDelta != null)
            {
                // Trailing separators are trimmed and empty results are dropped, so "D:\docs\"
                // becomes "D:\docs" and a bare "\" is ignored.
                var roots = sourceDelta.Select(p => p.TrimEnd('\\', '/')).Where(p => p.Length > 0).ToList();
                var affected = FindScopePartIds(ShardPlanner.OrderForLookup(manifest.Shards), roots);
                var publishedParts = ShardLayout.FindPublishedParts(indexPath);
                foreach (var shard in manifest.Shards)
                {
                    // Parts overlapping the changed roots, unpublished parts, and parts listed in
                    // keepPending are skipped; these receive no new revision marker.
                    if (affected.Contains(shard.Id)) continue;
                    if (!publishedParts.ContainsKey(shard.Id)) continue;
                    if (keepPending != null && keepPending.Contains(shard.Id)) continue;
                    try
                    {
                        ShardLayout.WritePartRevision(indexPath, shard.Id, manifest.SettingsRevision);
                        retargeted++;
                    }
                    catch (Exception ex)
                    {
                        // A failed marker write is only logged and not counted as retargeted,
                        // which leaves that part to be processed.
                        _logger.LogWarning(ex, "Parça revizyonu yazılamadı, parça işlenecek: {Part}", ShardLayout.PartName(shard.Id));
                    }
                }
            }

            TouchChangeStamp(indexPath);
            // The pending count is total parts minus retargeted ones. When sourceDelta is null,
            // nothing is retargeted, so every part is reported as pending.
            AppLog.Audit("Dağıtık güncelleme başlatıldı: {Path} (ayar revizyonu {Rev}, {Parts} parça, {Pending} parça işlenecek)", indexPath, manifest.SettingsRevision, manifest.Shards.Count, manifest.Shards.Count - retargeted);
        }

        private static bool TryReadRevision(string indexPath, out int revision, out int lastAborted)
        {
            revision = 0;
            lastAborted = 0;
            // The tuple assigns both out values and then yields true through Item3. If loading
            // fails, both stay 0 and the result is false.
            return ShardManifestStore.TryLoad(indexPath, out Odak.Models.ShardManifest? m, out _) && m != null
                ? (revision = m.SettingsRevision, lastAborted = m.LastAbortedRevision, true).Item3
                : false;
        }

        /// <summary>Sürmekte olan ayar güncellemesinin iptal edilip edilemeyeceğini belirler.</summary>
        private static UpdateAbortResult CheckAbortable(string indexPath, ShardManifest manifest)
        {
            // Checks run in order, and each can return early: a revision of 1 or lower or no
            // pending parts means NothingToAbort; any shard without a published part, a sources or
            // extensions change, or a change to OCR IndexContent means NotAbortable. Aborted is
            // returned only when none of these apply.
            if (manifest.SettingsRevision <= 1) return UpdateAbortResult.NothingToAbort;
            var pending = ShardLayout.FindPendingParts(indexPath, manifest);
            if (pending.Count == 0) return UpdateAbortResult.NothingToAbort;
            var published = ShardLayout.FindPublishedParts(indexPath);
            if (manifest.Shards.Any(s => !published.ContainsKey(s.Id)))
                return UpdateAbortResult.NotAbortable; // yayınlanmış karşılığı olmayan parça var — geri alınamaz
            bool ocrChanged = manifest.RevisionBaseOcrSettings != null
                              && manifest.RevisionBaseOcrSettings.IndexContent != manifest.OcrSettings.IndexContent;
            if (manifest.RevisionSourcesChanged != false
                || manifest.RevisionExtensionsChanged
                || ocrChanged)
                return UpdateAbortResult.NotAbortable;
            return UpdateAbortResult.Aborted;
        }

        /// <summary>Sürmekte olan ayar güncellemesini tüm bilgisayarlar için iptal eder;
        /// <paramref name="dryRun"/> ise yalnızca iptal edilebilirliği bildirir.</summary>
        public UpdateAbortResult AbortDistributedUpdate(string indexPath, bool dryRun)
        {
            try
            {
                if (!ShardLayout.IsShardedIndex(indexPath)) return UpdateAbortResult.NothingToAbort;
                // An active "plan" lease means Busy. A dry run returns the first verdict without
                // taking any lease.
                if (ShardLeaseManager.IsLeaseActive(indexPath, "plan")) return UpdateAbortResult.Busy;
                var verdict = CheckAbortable(indexPath, ShardManifestStore.Load(indexPath));
                if (dryRun || verdict != UpdateAbortResult.Aborted) return verdict;
                using var update = ShardLeaseManager.TryAcquire(indexPath, "update", "update", _logger);
                if (update == null) return UpdateAbortResult.Busy;
                // The manifest is reloaded and checked again once the update lease is held,
                // because it may have changed since the first check. The lease is released when
                // the method returns.
                var manifest = ShardManifestStore.Load(indexPath);
                verdict = CheckAbortable(indexPath, manifest);
                if (verdict != UpdateAbortResult.Aborted) return verdict;
                var aborted = manifest.SettingsRevision;
                // Önceki ayarları geri yükle.
                if (manifest.RevisionBaseOcrSettings != null) manifest.OcrSettings = manifest.RevisionBaseOcrSettings.Clone();
                if (manifest.RevisionBaseAsrSettings != null) manifest.AsrSettings = manifest.RevisionBaseAsrSettings.Clone();
                if (manifest.RevisionReanalyze)
                    manifest.AnalyzerVersion = Math.Max(1, manifest.RevisionBaseAnalyzerVersion);
                manifest.RevisionBaseOcrSettings = null;
                manifest.RevisionBaseAsrSettings = null;
                manifest.RevisionReanalyze = false;
                manifest.RevisionExtensionsChanged = false;
                manifest.RevisionSourcesChanged = false;
                manifest.RevisionBaseAnalyzerVersion = 0;
                manifest.LastAbortedRevision = aborted;
                // The revision moves forward instead of back. For example, aborting revision 7
                // records LastAbortedRevision 7 and sets SettingsRevision to 8, and then every
                // part is stamped with 8.
                manifest.SettingsRevision = aborted + 1;
                ShardManifestStore.Save(indexPath, manifest);
                foreach (var shard in manifest.Shards)
                {
                    // A failed marker write is logged and the loop continues with the other parts.
                    try { ShardLayout.WritePartRevision(indexPath, shard.Id, manifest.SettingsRevision); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "İptal: parça işareti yazılamadı, parça yeniden taranacak: {Part}", ShardLayout.PartName(shard.Id));
                    }
                }
                TouchChangeStamp(indexPath);
                AppLog.Audit("Dağıtık güncelleme tüm bilgisayarlarda iptal edildi: {Path} (iptal edilen revizyon {Rev})", indexPath, aborted);
                return UpdateAbortResult.Aborted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Güncelleme iptali uygulanamadı: {Path}", indexPath);
                // Any exception from loading, leasing or saving is reported as Failed rather than
                // thrown.
                return UpdateAbortResult.Failed;
            }
        }

        // ============================================================================
        // DOKÜMAN OLUŞTURMA
        // ============================================================================

        /// <summary>
        /// Dosya için Lucene dokümanı oluşturur; daha önce çökmeye yol açmış dosyalar yalnızca adıyla indekslenir.
        /// </summary>
        private async Task<Document?> CreateDocumentAsync(
            string path,
            string ext,
            Func<DateTime> lastModifiedFunc,
            long size,
            OcrSettings? ocrSettings,
            CancellationToken token,
            IProgress<ProgressReportModel>? progress,
            int currentCount,
            int totalCount,
            IndexingContext ctx)
        {
            // Cancellation is checked before the modification time is read or the crash key is
            // built.
            token.ThrowIfCancellationRequested();

            // The time delegate is called once. The crash key is built from the path, modification
            // ticks and size.
            long lastModified = lastModifiedFunc().Ticks;
            string crashKey = CrashGuard.MakeKey(path, lastModified, size);
            if (CrashGuard.IsQuarantined(crashKey))
            {
                _logger.LogWarning("Daha önce programın kapanmasına yol açan dosya yalnızca adıyla indeksleniyor: {Path}", path);
                // A quarantined file gets a stub with empty content and a lowercased extension,
                // where a null extension becomes "". Its settings_rev comes from the parent
                // context when there is one, otherwise from ctx.
                var stub = BuildLuceneDocument(path, (ext ?? "").ToLowerInvariant(), lastModified, size, string.Empty);
                stub.Add(new NumericDocValuesField("settings_rev", (ctx.Parent ?? ctx).SettingsRevision));
                return stub;
            }

            // Dosyayı analiz eden asıl çalışmayı çökme ölçerden geçiriyoruz.
            using var guard = await CrashGuard.EnterAsync(crashKey, token).ConfigureAwait(false);
            // The guard stays alive for the whole core analysis because of using, and is disposed
            // when this method completes or throws.
            return await CreateDocumentCoreAsync(path, ext, lastModifiedFunc, size, ocrSettings, token, progress, currentCount, totalCount, ctx).ConfigureAwait(false);
        }

    }
}
