/*
 * Runs index creation and update requests, coordinates shutdown with running jobs, answers
 * progress queries, and keeps the change stamp, the lock file and per-file work weights.
 * CreateIndex either resumes a sharded build or indexes the sources from scratch.
 * IncrementalUpdate picks either the job's settings or the index's stored ones and passes them to
 * UpdateIndexAsync. Progress getters take one snapshot of the volatile _activeCtx and read
 * counters that worker threads raise with Interlocked. BeginOperation and EndOperation keep a
 * count under _operationLock that ShutdownAndWait waits on. TouchChangeStamp drops cached part
 * lists and makes cached readers recheck on their next use.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Microsoft.Extensions.Logging;
using Odak.Asr;
using Odak.Configuration;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;
using Odak.Ocr;
using LuceneDirectory = Lucene.Net.Store.Directory;

namespace Odak.Indexing;

public partial class LuceneIndexService
{
    // Bu boyuttaki ve daha büyük dosyalardan metin çıkarılmaz, arşiv olarak açılmaz.
    private const long SkipFileSizeBytes = 500L * 1024 * 1024;
    // "content_rest" alanında saklanan en çok karakter.
    private const int MaxContentRestChars = 4 * 1024 * 1024;
    // Bir aramanın döndürebileceği en çok sonuç.
    private const int SearchHardMaxResults = 10000;
    // İlk parti hemen, kalanlar parti parti verilir.
    private const int FirstResultBatch = 200;
    private const int NextResultBatch = 500;
    private const int MaxFuzzyExpansions = 50;
    private const int MaxPhraseSuggestionDocs = 200;
    // Klasör kataloğunun alanları.
    private const string FolderPathField = "folder_path";
    private const string FolderTicksField = "folder_ticks";
    private const string FolderSizeField = "folder_size";
    private const string FolderCountField = "folder_count";
    // Gövde ile ses/video dökümü arasındaki ayraç.
    private const string AsrSectionMarker = "\u001E";
    // Değişiklik damgası ve tek indeks kilit dosyası.
    private const string ChangeStampFileName = "odak.stamp";
    /// <summary>
    /// CreateLockFile writes the caller's token into this file, and TryDeleteOwnLockFile removes
    /// the file only while it still holds that same token.
    /// </summary>
    private const string LockFileName = "odak.lock";

    private readonly UserSettingsService _userSettingsService;
    private readonly OcrService _ocrService;
    private readonly AsrService _asrService;

    // İlerleme sorgularının okuduğu, süren işin kök bağlamı.
    private volatile IndexingContext? _activeCtx;

    /// <summary>
    /// Keys are index or part paths compared without case. Access goes through _cacheLock.
    /// TouchChangeStamp clears LastCheckedUtc on the entry for an index and on every entry under
    /// it.
    /// </summary>
    private readonly Dictionary<string, CachedIndex> _indexCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cacheLock = new();
    /// <summary>
    /// Cancelled first in ShutdownAndWait.
    /// </summary>
    private CancellationTokenSource? _keepHotCts;
    /// <summary>
    /// Holds, for each sharded index, the resolved part paths and the change stamp they were
    /// resolved under. GetPartsForSearch reuses them, and TouchChangeStamp removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ShardSearchState> _shardSearchStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ShardLookupState> _shardLookups = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, FolderCatalog> _folderCatalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, object> _folderCatalogLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _folderCatalogRebuilds = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<StoredContentEntry> _storedContentCache = new();
    private int _activeSearches;
    private long _lastSearchEndTicks;
    private int _networkRefreshRunning;

    // Süren indeksleme/güncelleme işlemlerinin sayısı; kapanışta beklenir.
    private int _runningOperations;
    /// <summary>
    /// Guards _runningOperations and is the monitor that ShutdownAndWait sleeps on and EndOperation
    /// pulses. The static _ownedCancellations set is shared by every instance.
    /// </summary>
    private readonly object _operationLock = new();
    // Kapanışta iptal edilecek, işlerin sahip olduğu iptal kaynakları.
    private static readonly ConcurrentDictionary<CancellationTokenSource, byte> _ownedCancellations = new();

    /// <summary>
    /// Only stores the dependencies. No index is opened here.
    /// </summary>
    public LuceneIndexService(ILogger<LuceneIndexService> logger, UserSettingsService userSettingsService, OcrService ocrService, AsrService asrService)
    {
        _logger = logger;
        _userSettingsService = userSettingsService;
        _ocrService = ocrService;
        _asrService = asrService;
    }

    // ============================================================================
    // GİRİŞ NOKTALARI
    // ============================================================================

    /// <summary>Yeni indeks oluşturur (parçalı). Yarım kalmış bir oluşturma <paramref name="resume"/> ile kaldığı yerden sürer.
    /// İptal edilirse döner; yarım klasörü iş servisi temizler.</summary>
    public async Task<int> CreateIndex(string indexPath, IReadOnlyList<string> sourcePaths, OcrSettings ocrSettings, AsrSettings asrSettings,
        IEnumerable<string> extensions, CancellationToken token, IProgress<ProgressReportModel> progress,
        bool resume = false, IReadOnlyList<string>? excludedPaths = null)
    {
        // Both the resume path and the fresh path sit inside this try, so a requested cancellation
        // from either one becomes a return value of 0.
        try
        {
            // Resume applies only when the folder already has the sharded layout. With resume set
            // on any other folder, the call falls through to a full build. The resume call passes
            // no excludedPaths.
            if (resume && ShardLayout.IsShardedIndex(indexPath))
            {
                // The existing index is checked against this version and licence before any
                // resumed work. No definition is passed.
                ThrowIfEditionBlocks(indexPath, null);
                return await ShardedIndexAsync(sourcePaths, indexPath, extensions, progress, token, ocrSettings, asrSettings, false).ConfigureAwait(false);
            }
            return await IndexDirectoryAsync(sourcePaths, indexPath, extensions, progress, token, ocrSettings, asrSettings, excludedPaths).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The catch filter handles only cancellation that came from this token. An
            // OperationCanceledException raised for any other reason propagates to the caller.
            _logger.LogInformation("Oluşturma iptal edildi: {Path}", indexPath);
            return 0;
        }
    }

    /// <summary>İndeksi günceller: kullanıcının işi kendi kaynakları, uzantıları, OCR/ASR ayarları ve değişiklik kapsamıyla,
    /// otomatik iş indeksin saklı ayarlarıyla çalışır. İptal edilirse o ana kadarki değişiklikler korunur ve sonuç iptal olarak döner.</summary>
    public async Task<UpdateResult> IncrementalUpdate(Models.IndexingJob job, CancellationToken token, IProgress<ProgressReportModel>? progress)
    {
        var indexPath = job.IndexPath;
        // The edition check runs before the metadata read and uses the job's target definition.
        ThrowIfEditionBlocks(indexPath, job.TargetIndex);
        // Unreadable or missing metadata stops the update with a localized IOException, not a null
        // result.
        var meta = GetIndexMetadata(indexPath)
            ?? throw new IOException(Loc.F("Lucene_IndexUnreachableFormat", indexPath));
        // Automatic jobs take sources, extensions and OCR/ASR settings from the stored metadata,
        // with default settings where the stored ones are null. User jobs use their own values.
        var stored = job.IsAutomatic;
        try
        {
            // A null progress is replaced by a no-op synchronous reporter, so UpdateIndexAsync
            // always has one. Automatic jobs run at low priority.
            return await UpdateIndexAsync(stored ? meta.SourcePaths : job.SourcePaths, indexPath, stored ? meta.Extensions : job.Extensions,
                progress ?? new SyncProgress<ProgressReportModel>(_ => { }), token,
                stored ? meta.OcrSettings ?? new OcrSettings() : job.OcrSettings, stored ? meta.AsrSettings ?? new AsrSettings() : job.AsrSettings,
                lowPriority: job.IsAutomatic, changeScope: job.ChangeScope).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation("Güncelleme iptal edildi, kaydedilen değişiklikler korundu: {Path}", indexPath);
            // Changes saved before cancellation stay in the index. The caller sees only Cancelled
            // set.
            return new UpdateResult { Cancelled = true };
        }
    }

    /// <summary>Var olan indeks daha yeni bir sürümle yazıldıysa ya da bu sürümde/lisansta olmayan bir özellik gerektiriyorsa
    /// işi o iletiyle durdurur.</summary>
    private void ThrowIfEditionBlocks(string indexPath, IndexDefinition? definition)
    {
        // The newer-version check comes first, so an index written by a newer version reports that
        // problem rather than a missing feature.
        if (EditionGuard.IsCreatedByNewerVersion(this, indexPath)) throw new IndexNewerVersionException();
        if (EditionGuard.GetMissingFeature(this, definition, indexPath) is { } feature) throw new IndexFeatureUnavailableException(feature);
    }

    /// <summary>Süren indeksleme bitene kadar en çok <paramref name="timeout"/> bekler; durduysa true.</summary>
    public bool ShutdownAndWait(TimeSpan timeout)
    {
        // Exceptions from Cancel are swallowed so that shutdown always goes on to the next step.
        try { _keepHotCts?.Cancel(); } catch { }
        // Cancels every registered job source, including those registered by other instances,
        // because the set is static.
        foreach (var cts in _ownedCancellations.Keys)
        {
            try { cts.Cancel(); } catch { }
        }
        // The deadline is fixed once, so repeated wake-ups share a single time budget.
        var deadline = DateTime.UtcNow + timeout;
        lock (_operationLock)
        {
            // The loop re-checks after each wake-up, because PulseAll fires on every EndOperation
            // and Wait also returns on timeout. Example: with a 5 s timeout, two jobs running and
            // one ending at 2 s, the wait resumes with about 3 s left.
            while (_runningOperations > 0)
            {
                var left = deadline - DateTime.UtcNow;
                // Returns false when time runs out with operations still counted.
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(_operationLock, left);
            }
        }
        return true;
    }

    /// <summary>Bir işin iptal kaynağını, iş bittikten sonra kapanışta iptal edilecekler listesinden çıkarır.</summary>
    public static void ClearCancellationOwnership(CancellationTokenSource cts)
    {
        // A null source or one that is not in the set is ignored.
        if (cts != null) _ownedCancellations.TryRemove(cts, out _);
    }

    private void BeginOperation()
    {
        // Every BeginOperation needs a matching EndOperation, or ShutdownAndWait waits until its
        // deadline.
        lock (_operationLock) _runningOperations++;
    }

    private void EndOperation()
    {
        lock (_operationLock)
        {
            // The floor at zero keeps an unmatched EndOperation from making the count negative.
            // PulseAll wakes all waiters so they can re-check.
            if (_runningOperations > 0) _runningOperations--;
            Monitor.PulseAll(_operationLock);
        }
    }

    // ============================================================================
    // İLERLEME SORGULARI
    // ============================================================================

    public int GetCurrentFileCount()
    {
        // The local copy keeps the null check and the read on the same context even if _activeCtx
        // is replaced in between.
        var ctx = _activeCtx;
        return ctx == null ? 0 : Volatile.Read(ref ctx.FileCount);
    }

    public int GetTotalFileCount() => _activeCtx?.TotalCount ?? 0;

    /// <summary>Parçalı oluşturmada bekleyen parçalar işleniyorsa true.</summary>
    public bool IsShardBuildPhase()
    {
        var ctx = _activeCtx;
        // True only when published parts are being counted and the shard total is known.
        return ctx != null && ctx.CountPublishedParts && ctx.ShardsTotal > 0;
    }

    public int GetCurrentShardId()
    {
        var ctx = _activeCtx;
        if (ctx == null) return 0;
        // A positive CurrentPartId wins. Otherwise the current shard's id is used, then 0.
        var id = ctx.CurrentPartId;
        return id > 0 ? id : ctx.CurrentShard?.ShardId ?? 0;
    }

    public bool IsWaitingForOtherMachines() => _activeCtx?.WaitingForOthers ?? false;

    /// <summary>Tüm işin ağırlıklı tamamlanma oranı; bilinmiyorsa -1.</summary>
    public double GetOverallWorkFraction()
    {
        var ctx = _activeCtx;
        // -1 means no job is running or the weighted total is not computed yet.
        return ctx == null || Interlocked.Read(ref ctx.WorkTotal) <= 0 ? -1d : WorkFractionOrZero(ctx);
    }

    /// <summary>İşlenen parçanın ağırlıklı tamamlanma oranı; bilinmiyorsa -1.</summary>
    public double GetPartWorkFraction()
    {
        var part = _activeCtx?.CurrentShard;
        return part == null || Interlocked.Read(ref part.WorkTotal) <= 0 ? -1d : WorkFractionOrZero(part);
    }

    /// <summary>Bu bilgisayarın oluşturduğu parça: numara, işlenen/toplam dosya, geçen süre ve kalan süre tahmini.</summary>
    public (int shardId, int done, int total, TimeSpan elapsed, TimeSpan? tahmin) GetPartProgress()
    {
        var ctx = _activeCtx;
        var part = ctx?.CurrentShard;
        // With no part context, returns the part id if one is known, along with zeros and no
        // estimate.
        if (ctx == null || part == null) return (ctx?.CurrentPartId ?? 0, 0, 0, TimeSpan.Zero, null);
        // CurrentPartStartUtc is preferred, and the part's own StartTime is the fallback.
        var start = ctx.CurrentPartStartUtc != default ? ctx.CurrentPartStartUtc : part.StartTime;
        var elapsed = DateTime.UtcNow - start;
        var fraction = WorkFractionOrZero(part);
        // Remaining time is elapsed × (1 − f) / f, computed only once more than 1% is done.
        // Example: 60 s elapsed at f = 0.25 gives 180 s.
        TimeSpan? eta = fraction > 0.01 ? TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction) : null;
        return (part.ShardId, Volatile.Read(ref part.FileCount), part.TotalCount, elapsed, eta);
    }

    /// <summary>Parçanın alınmasından bu yana geçen süre.</summary>
    public TimeSpan GetPartElapsed()
    {
        var ctx = _activeCtx;
        if (ctx == null) return TimeSpan.Zero;
        // The lease acquisition time is preferred over the start time. The result is zero when
        // neither is set or no part id is known.
        var start = ctx.CurrentPartAcquiredUtc != default ? ctx.CurrentPartAcquiredUtc : ctx.CurrentPartStartUtc;
        return start == default || ctx.CurrentPartId == 0 ? TimeSpan.Zero : DateTime.UtcNow - start;
    }

    /// <summary>Güncellemede işlenen parça: görülen/toplam işlem, geçen süre ve kalan süre tahmini.</summary>
    public (int seen, int total, TimeSpan elapsed, TimeSpan? tahmin) GetCurrentShardProgress()
    {
        var part = _activeCtx?.CurrentShard;
        if (part == null) return (0, 0, TimeSpan.Zero, null);
        // The elapsed time and estimate are computed as in GetPartProgress, but always from the
        // part's StartTime.
        var elapsed = DateTime.UtcNow - part.StartTime;
        var fraction = WorkFractionOrZero(part);
        TimeSpan? eta = fraction > 0.01 ? TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction) : null;
        return (Volatile.Read(ref part.FileCount), part.TotalCount, elapsed, eta);
    }

    /// <summary>Tüm bilgisayarlardaki parça ilerlemesi; arka planda en çok 10 sn'de bir yenilenir.</summary>
    public ShardClusterProgress? GetClusterProgress()
    {
        var ctx = _activeCtx;
        if (ctx == null || !ctx.CountPublishedParts || ctx.IndexPath == null) return null;
        // Refreshes at most once per 10 s. CompareExchange allows only one background refresh at a
        // time, and the timestamp is set before the task starts so other callers in that window
        // skip it.
        if ((DateTime.UtcNow - ctx.ClusterCacheUtc).TotalSeconds >= 10
            && Interlocked.CompareExchange(ref ctx.ClusterRefreshBusy, 1, 0) == 0)
        {
            ctx.ClusterCacheUtc = DateTime.UtcNow;
            var path = ctx.IndexPath;
            _ = Task.Run(() =>
            {
                // Failures are only logged at debug level. The finally block clears the busy flag
                // so a later interval can retry.
                try { ctx.ClusterCache = ComputeClusterProgress(path, ctx); }
                catch (Exception ex) { _logger.LogDebug(ex, "Küme ilerlemesi okunamadı: {Path}", path); }
                finally { Volatile.Write(ref ctx.ClusterRefreshBusy, 0); }
            });
        }
        // Returns the cached value at once. It may be stale, and it is null until the first
        // refresh finishes.
        return ctx.ClusterCache;
    }

    private static ShardClusterProgress? ComputeClusterProgress(string indexPath, IndexingContext ctx)
    {
        // Returns null when the manifest cannot be loaded.
        if (!ShardManifestStore.TryLoad(indexPath, out var manifest, out _) || manifest == null) return null;
        var pending = ShardLayout.FindPendingParts(indexPath, manifest);
        // Only build leases count, and leases older than DisplayStaleAfter are filtered out.
        var leases = ShardLeaseManager.GetActiveLeases(indexPath, null, ShardLeaseManager.DisplayStaleAfter)
            .Where(l => l.Kind == "build").ToList();
        int total = manifest.Shards.Count;
        int completed = total - pending.Count;
        // Active is capped at the pending count, so leases left on finished parts do not inflate
        // it.
        int active = Math.Min(leases.Count, pending.Count);
        // Only timings recorded under the current settings revision feed the average.
        var stats = ShardStatsStore.ReadAll(indexPath).Where(s => s.Revision == manifest.SettingsRevision).ToList();
        TimeSpan? average = stats.Count > 0 ? TimeSpan.FromSeconds(stats.Average(s => s.DurationSeconds)) : null;
        // Active parts count with their reported work fraction; others as not started.
        double activeDone = Math.Min(active, leases.Sum(l => l.WorkFraction > 0 ? Math.Min(1d, l.WorkFraction) : 0d));
        // Example: 10 parts, 4 pending, two leases at 0.5 and 0.3 give active = 2, activeDone =
        // 0.8 and fraction = (6 + 0.8) / 10 = 0.68.
        double fraction = total > 0 ? Math.Clamp((completed + activeDone) / total, 0d, 1d) : 0d;
        // Machines are counted by NodeId, or by machine name when NodeId is empty, without case.
        int machines = leases.Select(l => l.NodeId.Length > 0 ? l.NodeId : l.Machine).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Continuing the example: a 600 s average × (4 − 0.8) gives 1920 s of work. Dividing by 2
        // machines (at least 1) gives a 960 s finish estimate.
        TimeSpan? remaining = average.HasValue ? TimeSpan.FromSeconds(average.Value.TotalSeconds * Math.Max(0d, pending.Count - activeDone)) : null;
        TimeSpan? finish = remaining.HasValue ? TimeSpan.FromSeconds(remaining.Value.TotalSeconds / Math.Max(1, machines)) : null;
        // PendingParts leaves out active parts. The result is preliminary when no timing for this
        // revision exists yet.
        return new ShardClusterProgress
        {
            TotalParts = total,
            CompletedParts = completed,
            ActiveParts = active,
            PendingParts = Math.Max(0, pending.Count - active),
            ActiveMachines = machines,
            OverallFraction = fraction,
            AveragePartDuration = average,
            RemainingWork = remaining,
            EstimatedFinish = finish,
            IsPreliminary = stats.Count == 0,
            IndexStartedUtc = ctx.IndexStartedUtc == default ? null : ctx.IndexStartedUtc,
            ComputedUtc = DateTime.UtcNow,
        };
    }

    // ============================================================================
    // DİZİN, DAMGA, KİLİT
    // ============================================================================

    private static LuceneDirectory OpenIndexDirectory(string path) => FSDirectory.Open(new DirectoryInfo(path));

    /// <summary>Önbelleğin okuyucu ve dizin referansını bırakır.</summary>
    private static void ReleaseRef(CachedIndex entry)
    {
        // A failing DecRef is ignored, so the shared directory reference is still released.
        try { entry.Reader.DecRef(); } catch { }
        entry.Shared.Release();
    }

    /// <summary>Yolu karşılaştırılabilir klasör önekine çevirir (sonunda tek ayraç).</summary>
    private static string ToDirPrefix(string path)
        => Path.TrimEndingDirectorySeparator(path ?? string.Empty) + Path.DirectorySeparatorChar;

    /// <summary>İndeksin değişiklik damgasını yeniler; okuyucular ve parça eşlemeleri buna bakar.</summary>
    private void TouchChangeStamp(string indexPath)
    {
        // A failed write is only logged. The cache invalidation below still runs.
        try
        {
            // The GUID makes two stamps written in the same tick differ, because readers compare
            // stamps as exact strings.
            File.WriteAllText(Path.Combine(indexPath, ChangeStampFileName),
                DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + Guid.NewGuid().ToString("N"));
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Değişiklik damgası yazılamadı: {Path}", indexPath); }
        // The next search re-resolves the part list.
        _shardSearchStates.TryRemove(indexPath, out _);
        // This process's readers of the index are checked on their next use instead of after
        // the freshness interval, so a search right after a change sees it.
        var prefix = ToDirPrefix(indexPath);
        // Example: "D:\idx" becomes "D:\idx\", which matches part keys under it but not "D:\idx2".
        lock (_cacheLock)
        {
            foreach (var (key, entry) in _indexCache)
                if (key.Equals(indexPath, StringComparison.OrdinalIgnoreCase) || key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    entry.LastCheckedUtc = DateTime.MinValue;
        }
    }

    private static string ReadChangeStamp(string indexPath)
    {
        try
        {
            var file = Path.Combine(indexPath, ChangeStampFileName);
            // A missing or unreadable stamp reads as an empty string, so a stamp written later
            // counts as a change.
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>Aranacak fiziksel yollar: parçalı indekste aranabilir parçalar, tek indekste kendisi.</summary>
    private IReadOnlyList<string> GetPartsForSearch(string indexPath)
    {
        // A non-sharded index is searched as the single path.
        if (!ShardLayout.IsShardedIndex(indexPath)) return new[] { indexPath };
        var stamp = ReadChangeStamp(indexPath);
        var now = DateTime.UtcNow;
        // The cached list is reused only while the stamp is unchanged and the last validation is
        // within ShardFallbackCheckInterval. Otherwise the parts are resolved again and cached.
        if (_shardSearchStates.TryGetValue(indexPath, out var state)
            && string.Equals(state.Stamp, stamp, StringComparison.Ordinal)
            && now - state.ValidatedUtc < ShardFallbackCheckInterval)
            return state.Parts;
        var parts = ResolvePhysicalIndexPaths(indexPath);
        _shardSearchStates[indexPath] = new ShardSearchState { Stamp = stamp, ValidatedUtc = now, Parts = parts };
        return parts;
    }

    /// <summary>Tek indeksi güncelleme süresince kilitler; kilit başka işlemdeyse meşgul hatası verir.</summary>
    private static FileStream CreateLockFile(string indexPath, string lockToken)
    {
        try
        {
            // FileShare.Read lets TryDeleteOwnLockFile read the token, but a second writer fails
            // to open the file. That IOException is turned into IndexBusyException.
            var fs = new FileStream(Path.Combine(indexPath, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            // Truncating first removes any longer token left by an earlier holder.
            fs.SetLength(0);
            var bytes = System.Text.Encoding.UTF8.GetBytes(lockToken);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush();
            // The stream stays open, and the lock lasts until the caller disposes it.
            return fs;
        }
        catch (IOException)
        {
            throw new IndexBusyException(Loc.T("Lucene_UpdatingElsewhere"));
        }
    }

    /// <summary>Kilit dosyası hâlâ bizim simgemizi taşıyorsa siler.</summary>
    private static void TryDeleteOwnLockFile(string indexPath, string lockToken)
    {
        try
        {
            var file = Path.Combine(indexPath, LockFileName);
            // The file is deleted only when its content equals our token, so a lock rewritten by
            // another holder survives.
            if (File.Exists(file) && string.Equals(File.ReadAllText(file), lockToken, StringComparison.Ordinal))
                File.Delete(file);
        }
        catch { }
    }

    /// <summary>Tek (eski biçim) indeks var mı?</summary>
    private static bool LegacyIndexExists(string indexPath)
    {
        try
        {
            // A missing folder returns false without opening a directory, and any failure also
            // means false.
            if (!System.IO.Directory.Exists(indexPath)) return false;
            using var dir = OpenIndexDirectory(indexPath);
            return DirectoryReader.IndexExists(dir);
        }
        catch { return false; }
    }

    /// <summary>Parçanın (kapsam süzgecine uyan) kayıt durumunu okur.</summary>
    private Task<Dictionary<string, (long ModifiedTicks, long Size)>> ReadPartStateAsync(string indexPath, string partPath, int partId,
        Func<string, bool>? scopeFilter, CancellationToken token)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked once, before the whole part state is read.
            token.ThrowIfCancellationRequested();
            var state = GetIndexState(partPath, null);
            // With no filter, the full state is returned as read.
            if (scopeFilter == null) return state;
            var filtered = new Dictionary<string, (long ModifiedTicks, long Size)>(StringComparer.OrdinalIgnoreCase);
            // Only keys that pass the filter are copied, into a case-insensitive dictionary.
            foreach (var kv in state)
                if (scopeFilter(kv.Key)) filtered[kv.Key] = kv.Value;
            _logger.LogDebug("Kapsamlı okuma: {Part} {Count}/{Total} kayıt. {Path}", ShardLayout.PartName(partId), filtered.Count, state.Count, indexPath);
            return filtered;
        }, token);
    }

    // ============================================================================
    // ÖZELLİK (OCR/ASR) KURALLARI
    // ============================================================================

    private static bool IsOcrCandidateExtension(string ext)
        => !string.IsNullOrEmpty(ext) && OcrCandidateList.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty or null extension is never a candidate.
    /// </summary>
    private static bool IsAsrCandidateExtension(string ext)
        => !string.IsNullOrEmpty(ext) && AsrCandidateExtensions.Contains(ext);

    /// <summary>Seçim boşsa tüm desteklenen türler, değilse yalnız seçilenler.</summary>
    private static bool FeatureExtAllowed(List<string>? selected, string ext)
    {
        // Example: a selection of [".jpeg"] and a ".jfif" file map to ".jpg", which matches
        // through the ".jpeg" branch. Selection entries are trimmed, and null entries never match.
        if (selected == null || selected.Count == 0) return true;
        // .jfif is a JPEG and follows the JPEG selection, as NormalizeFeatureExtensions drops it.
        if (string.Equals(ext, ".jfif", StringComparison.OrdinalIgnoreCase)) ext = ".jpg";
        return selected.Any(e => string.Equals(e?.Trim(), ext, StringComparison.OrdinalIgnoreCase)
            || (ext == ".jpg" && string.Equals(e?.Trim(), ".jpeg", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Dosya türünün özellik grubu: "ocr", "asr" ya da boş.</summary>
    private static string FeatureGroup(string ext)
        => IsOcrCandidateExtension(ext) ? "ocr" : IsAsrCandidateExtension(ext) ? "asr" : string.Empty;

    /// <summary>Bu çalıştırmada OCR ya da ASR çalışacak mı?</summary>
    private bool WillRunFeature(string ext, OcrSettings ocrSettings)
        => !string.IsNullOrEmpty(ext)
           && ((ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex)
               || (_currentAsrSettings.IsEnabled && App.CurrentLimits.AsrAllowedInIndex));

    /// <summary>OCR ya da ASR bu turda açıldı veya parametreleri değişti mi (kurtarılmış uzantılar için)?</summary>
    private bool RecoveredFeatureNew(OcrSettings ocr, OcrSettings? prevOcr, AsrSettings? prevAsr)
    {
        // A feature counts as new only when previous settings exist, the feature is now enabled
        // and licensed, and it was either off before or its parameters changed. ASR is compared
        // against _currentAsrSettings, not a parameter.
        bool ocrNew = prevOcr != null && ocr.IsEnabled && App.CurrentLimits.OcrAllowedInIndex
            && (!prevOcr.IsEnabled || OcrParamsChanged(prevOcr, ocr));
        bool asrNew = prevAsr != null && _currentAsrSettings.IsEnabled && App.CurrentLimits.AsrAllowedInIndex
            && (!prevAsr.IsEnabled || AsrParamsChanged(prevAsr, _currentAsrSettings));
        return ocrNew || asrNew;
    }

    /// <summary>Arşiv içeriği açıksa taranacak arşiv uzantıları; kapalıysa null.</summary>
    private static HashSet<string>? BuildArchiveExtSet(OcrSettings? ocr)
    {
        // Null settings are treated as defaults.
        var settings = ocr ?? new OcrSettings();
        // Null means archive contents are not scanned.
        if (!settings.ArchiveContentEnabled) return null;
        // An empty or null custom list falls back to FileProcessor's default archive extensions.
        var source = settings.ArchiveExtensions != null && settings.ArchiveExtensions.Count > 0
            ? settings.ArchiveExtensions
            : Odak.Indexing.Extraction.FileProcessor.ArchiveContentExtensions;
        // Blank entries are dropped, and the rest are trimmed, lowercased and deduplicated.
        return new HashSet<string>(source.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim().ToLowerInvariant()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Hangi arşivlerin açıldığını belirleyen ayarların anahtarı.</summary>
    private string ArchiveKey(OcrSettings? ocr)
    {
        var set = BuildArchiveExtSet(ocr);
        // Ordinal sorting makes the same set give the same key in any order. Example: {".zip",
        // ".7z"} gives ".7z,.zip". "off" means disabled.
        return set == null ? "off" : string.Join(",", set.OrderBy(e => e, StringComparer.Ordinal));
    }

    /// <summary>Deneme sürümünde dosya sayısını sınıra indirir; fazlası sıralı listenin sonundan atılır.</summary>
    private static void ApplyTrialLimit(IndexingContext ctx, IProgress<ProgressReportModel>? progress)
    {
        // Only trial mode limits the count.
        if (!App.CurrentLimits.IsTrialMode) return;
        var max = App.CurrentLimits.MaxIndexFiles;
        if (ctx.SystemFiles.Count <= max) return;
        // Files are sorted without case and the first max are kept. Example: max 1000 and 1200
        // files drops the last 200 and reports that count.
        var drop = ctx.SystemFiles.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Skip(max).ToList();
        foreach (var key in drop) ctx.SystemFiles.TryRemove(key, out _);
        progress?.Report(new ProgressReportModel { Message = Loc.F("Lucene_TrialSkippedFormat", drop.Count, max), IsIndeterminate = true });
    }

    // ============================================================================
    // İŞ AĞIRLIĞI VE İLERLEME
    // ============================================================================

    /// <summary>Dosyanın ilerleme ağırlığı: 1, OCR çalışacaksa sayfa tahmini, ASR çalışacaksa süre tahmini eklenir.</summary>
    private long WorkWeight(string path, long size, OcrSettings? ocrSettings)
    {
        long weight = 1;
        // Archive entries, whose keys contain "||", always weigh 1.
        if (path.Contains("||")) return weight;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var ocr = ocrSettings ?? new OcrSettings();
        // OCR adds 10 × min(MaxPageLimit, 20), or 100 when there is no limit, for files within the
        // OCR size bounds. Example: MaxPageLimit 50 gives 1 + 200 = 201.
        if (ocr.IsEnabled && IsOcrCandidateExtension(ext) && FeatureExtAllowed(ocr.Extensions, ext)
            && size >= OcrMinFileBytes && size <= OcrMaxFileBytes)
            weight += 10L * (ocr.MaxPageLimit > 0 ? Math.Min(ocr.MaxPageLimit, 20) : 10);
        // ASR weight applies only to files up to 2 GiB.
        if (_currentAsrSettings.IsEnabled && IsAsrCandidateExtension(ext) && FeatureExtAllowed(_currentAsrSettings.Extensions, ext)
            && size <= 2L * 1024 * 1024 * 1024)
            weight += AsrWorkUnits(ext, size);
        return weight;
    }

    /// <summary>Ses/video dökümünün iş birimi: boyuttan süre tahmini (ses ~1 MB/dk, video ~10 MB/dk).</summary>
    private static long AsrWorkUnits(string ext, long size)
    {
        long mbPerMinute = Odak.Common.FileTypeHelper.IsVideoExtension(ext) ? 10 : 1;
        // Integer division by whole minutes, with a floor of 10. Example: a 45 MB video gives 4 →
        // 40 units, a 3 MB audio file gives 30, and anything under one minute gives 10.
        return Math.Max(10, 10 * (size / (mbPerMinute * 1024 * 1024)));
    }

    private long OpsWork(ShardOps ops, Dictionary<string, (long ModifiedTicks, long Size)> files, OcrSettings ocrSettings)
    {
        // Deletes, moves, re-analyses and extends count 1 each. Adds and updates use WorkWeight,
        // with size 0 when the file is not in files.
        long work = ops.Deletes.Count + ops.MovesIn.Count + ops.Reanalyze.Count + ops.Extends.Count;
        foreach (var path in ops.Adds.Concat(ops.Updates))
            work += WorkWeight(path, files.TryGetValue(path, out var f) ? f.Size : 0, ocrSettings);
        return work;
    }

    /// <summary>Tamamlanan işi bağlama ve üst bağlama ekler.</summary>
    private static void AddWork(IndexingContext ctx, long n)
    {
        // Zero or negative amounts are ignored.
        if (n <= 0) return;
        Interlocked.Add(ref ctx.WorkDone, n);
        // The parent is credited too, so whole-job progress moves with the part.
        if (ctx.Parent is { } parent) Interlocked.Add(ref parent.WorkDone, n);
    }

    private static double WorkFractionOrZero(IndexingContext ctx)
    {
        var total = Interlocked.Read(ref ctx.WorkTotal);
        // The weighted ratio is used when a total exists. Otherwise the file-count ratio is used,
        // then 0.
        if (total > 0) return Math.Clamp((double)Interlocked.Read(ref ctx.WorkDone) / total, 0d, 1d);
        return ctx.TotalCount > 0 ? Math.Clamp((double)Volatile.Read(ref ctx.FileCount) / ctx.TotalCount, 0d, 1d) : 0d;
    }

    /// <summary>Dosyanın kalan ağırlığını (ASR ile kısmen eklenmiş olanı düşerek) ekler.</summary>
    private void CompleteWork(IndexingContext ctx, string path, long size)
    {
        // ASR work already credited for this file is removed and subtracted, with a floor of zero.
        // Example: weight 70 with 40 already credited adds 30.
        ctx.PartialWork.TryRemove(path, out var partial);
        AddWork(ctx, Math.Max(0, WorkWeight(path, size, ctx.WorkOcr) - partial));
    }

    /// <summary>Dosyayı işlenmiş sayar ve ağırlığını ekler.</summary>
    private void CompleteItem(IndexingContext ctx, string path, long size)
    {
        Interlocked.Increment(ref ctx.FileCount);
        // The parent's file count rises with the part's.
        if (ctx.Parent is { } parent) Interlocked.Increment(ref parent.FileCount);
        CompleteWork(ctx, path, size);
    }

    /// <summary>
    /// The current file count is passed along with the context's message prefix.
    /// </summary>
    private static void ReportProgress(IndexingContext ctx, string message)
        => ReportProgressThrottled(ctx, ctx.MessagePrefix + message, null, Volatile.Read(ref ctx.FileCount));

    /// <summary>OCR açıkken daha az, kapalıyken çekirdek sayısı kadar eşzamanlı dosya.</summary>
    private int GetMaxDegreeOfParallelism(OcrSettings? ocrSettings)
    {
        int cores = Environment.ProcessorCount;
        // Example: 8 cores give 4 with OCR on and 8 with it off. 2 cores give 1 or 2, and 32 cores
        // give 4 or 16.
        return ocrSettings?.IsEnabled == true
            ? Math.Clamp(cores / 2, 1, 4)
            : Math.Clamp(cores, 2, 16);
    }

    /// <summary>Bellek yükü kritikse yük düşene kadar (en çok 30 sn) bekler.</summary>
    private static async Task ThrottleIfRamCriticalAsync(CancellationToken token)
    {
        static bool Critical()
        {
            var info = GC.GetGCMemoryInfo();
            // A zero threshold, meaning no GC data yet, is treated as not critical.
            return info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes;
        }

        // The check comes before the lock, so callers under normal load never contend.
        if (!Critical()) return;
        // One caller at a time collects and waits. Callers queued behind it collect and re-check
        // when their turn comes.
        await _throttleLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            GC.Collect();
            // At most 60 × 500 ms = 30 s, after which work continues even if load stays high.
            for (int i = 0; i < 60 && Critical(); i++)
                await Task.Delay(500, token).ConfigureAwait(false);
        }
        finally { _throttleLock.Release(); }
    }

    /// <summary>Görevi listeye ekler; iki döngü aynı listeyi paylaştığı için kilitlenir.</summary>
    private static void TrackTask(List<Task> tasks, Task task)
    {
        // Locking on the list itself serializes the Add calls from both loops.
        lock (tasks) tasks.Add(task);
    }

    private static bool IsUnderFailedPrefix(string key, string[] failedPrefixes)
    {
        foreach (var prefix in failedPrefixes)
        {
            // Example: the key "D:\data\a.txt" is under the failed prefix "D:\data\".
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            // A prefix made from a missing file root ends in a separator the key itself lacks.
            if (prefix.Length == key.Length + 1 && prefix.StartsWith(key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Bilinen indeks durumundaki arşiv girdilerini arşiv yoluna göre gruplar.</summary>
    private static Dictionary<string, List<(string name, long ticks, long size)>> GroupArchiveEntries(
        Dictionary<string, (long ModifiedTicks, long Size)> known)
    {
        var groups = new Dictionary<string, List<(string name, long ticks, long size)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in known)
        {
            // The first "||" splits the key. Example: "C:\a.zip||docs/x.txt" goes to group
            // "C:\a.zip" as "docs/x.txt". Keys without "||" are skipped.
            var sep = kv.Key.IndexOf("||", StringComparison.Ordinal);
            if (sep < 0) continue;
            var archive = kv.Key.Substring(0, sep);
            if (!groups.TryGetValue(archive, out var list)) groups[archive] = list = new List<(string, long, long)>();
            list.Add((kv.Key.Substring(sep + 2), kv.Value.ModifiedTicks, kv.Value.Size));
        }
        return groups;
    }

    /// <summary>Arşiv dosyası indekstekiyle aynıysa girdileri açmadan bilinen durumdan alır.</summary>
    private static bool TryReuseKnownArchive(IndexingContext ctx, string archivePath, FileInfo archiveFi)
    {
        // Reuse needs both known maps to be present.
        if (ctx.KnownArchiveEntries == null || ctx.KnownIndexState == null) return false;
        if (!ctx.KnownArchiveEntries.TryGetValue(archivePath, out var entries)) return false;
        // The archive's current write time and length must both equal the stored values. Otherwise
        // the archive is opened again.
        if (!ctx.KnownIndexState.TryGetValue(archivePath, out var known)
            || known.ModifiedTicks != archiveFi.LastWriteTimeUtc.Ticks || known.Size != archiveFi.Length) return false;
        ctx.ArchiveCache[archivePath] = entries;
        // Each entry is put back under its "archive||name" key, so it counts as present without
        // the archive being read.
        foreach (var (name, ticks, size) in entries)
            ctx.SystemFiles[archivePath + "||" + name] = (ticks, size);
        return true;
    }
}
