/*
 * Caches Lucene directory readers per physical index path, resolves sharded indexes to their part
 * directories, keeps readers warm, and ranks hits by how the query words match. AcquireSearcher
 * hands out a SearcherLease from _indexCache. It reuses a current reader, reopens a changed one
 * through TryReopen, or opens a new one; the cache entry and each lease each hold a reader
 * reference. AcquirePartsInOrder fans AcquireSearcher out over parts, and WarmOneIndex uses it to
 * rebuild folder catalogs on the prewarm and keep-hot background loops. Invalidation and network
 * refresh replace or remove entries under _cacheLock and release the old references only after the
 * lock is left.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Sharding;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Odak.Indexing;

public partial class LuceneIndexService : IIndexService, IDisposable
{
    /// <summary>
    /// For a sharded index, returns every searchable part's directory (Item2 of each entry), sorted
    /// by part key; otherwise returns a one-element list holding the path itself.
    /// </summary>
    static IReadOnlyList<string> ResolvePhysicalIndexPaths(string indexPath)
    {
        return ShardLayout.IsShardedIndex(indexPath)
            ? ShardLayout.FindSearchableParts(indexPath).OrderBy(kv => kv.Key).Select(kv => kv.Value.Item2).ToList()
            : new[] { indexPath };
    }

    string ResolvePhysicalIndexPathFor(string indexPath, string filePath)
    {
        // Fast path: with no cached lookup and no shard layout on disk, the index is a single
        // directory and the path is its own physical location.
        if (!_shardLookups.ContainsKey(indexPath) && !ShardLayout.IsShardedIndex(indexPath))
        {
            return indexPath;
        }

        var now = DateTime.UtcNow;
        var stamp = ReadChangeStamp(indexPath);
        // The cached lookup is rebuilt when it is missing, when the change stamp differs
        // ordinally, or once ShardFallbackCheckInterval has passed since validation, so a layout
        // change is picked up even if the stamp stays the same.
        if (!_shardLookups.TryGetValue(indexPath, out var state) ||
            !string.Equals(state.Stamp, stamp, StringComparison.Ordinal) ||
            now - state.ValidatedUtc >= ShardFallbackCheckInterval)
        {
            var manifest = ShardManifestStore.Load(indexPath);
            state = new ShardLookupState
            {
                Stamp = stamp,
                ValidatedUtc = now,
                Ordered = ShardPlanner.OrderForLookup(manifest.Shards),
                PartPaths = ShardLayout.FindSearchableParts(indexPath).ToDictionary(kv => kv.Key, kv => kv.Value.Item2)
            };
            _shardLookups[indexPath] = state;
        }

        var shard = ShardPlanner.FindShard(state.Ordered, filePath);
        // A shard can exist in the manifest before its part directory is searchable, and that case
        // is reported as a missing index rather than falling back to another part.
        if (!state.PartPaths.TryGetValue(shard.Id, out var partPath))
        {
            throw new IndexNotFoundException(ShardLayout.PartName(shard.Id) + " henüz indekslenmedi.");
        }

        return partPath;
    }

    /// <summary>
    /// Returns leases that the caller owns and must dispose; a part that fails to open is logged at
    /// debug level and skipped, so the list can be shorter than the part list but keeps part order.
    /// </summary>
    List<SearcherLease> AcquirePartsInOrder(string indexPath, int parallelism = 8)
    {
        var parts = GetPartsForSearch(indexPath);
        var slots = new SearcherLease?[parts.Count];

        // Okuyucular sınırlı paralellikle açılır; sonuç sırası parça sırasıdır.
        System.Threading.Tasks.Parallel.For(0, parts.Count, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism }, i =>
        {
            // Each task writes only its own slot, so the array needs no lock and the order
            // survives the parallel loop.
            try { slots[i] = AcquireSearcher(parts[i]); }
            catch (Exception ex) { _logger.LogDebug(ex, "Parça açılamadı: {Path}", parts[i]); }
        });

        return slots.Where(s => s != null).Select(s => s!).ToList();
    }

    public void PrewarmIndexes(IEnumerable<string> indexPaths, TimeSpan? delay = null)
    {
        // Blank paths are dropped and duplicates differing only in case are merged, so each index
        // is warmed once per call.
        var distinct = indexPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0)
        {
            return;
        }

        // Fire-and-forget: the caller returns at once, and WarmOneIndex catches its own
        // exceptions, so nothing is observed from this task.
        _ = Task.Run(async () =>
        {
            // A null, zero or negative delay starts warming immediately.
            if (delay is { } d && d > TimeSpan.Zero)
            {
                await Task.Delay(d).ConfigureAwait(false);
            }

            foreach (var path in distinct)
            {
                // touch is false here, so prewarming only opens readers and builds the folder
                // catalog without running a query.
                WarmOneIndex(path, touch: false);
            }
        });
    }

    /// <summary>
    /// Bir indeksi ısıtır: okuyucuları açar ve klasör kataloğunu günceller.
    /// Arama okuyucularıyla aynı önbelleği paylaşır.
    /// </summary>
    private void WarmOneIndex(string indexPath, bool touch)
    {
        // Arama akıcılığı önceliklidir: aramalar bitmeden ısıtma çalışmaz.
        if (!WaitForSearchIdle(CancellationToken.None))
        {
            // Returns without warming when WaitForSearchIdle reports false.
            return;
        }

        var warmSearchers = new List<SearcherLease>();
        try
        {
            // Parallelism is held to 2 here, against 8 for searches, to limit background load.
            warmSearchers.AddRange(AcquirePartsInOrder(indexPath, parallelism: 2));
            if (warmSearchers.Count == 0)
            {
                return;
            }

            var readers = warmSearchers.Select(l => l.Reader).ToList();

            if (touch)
            {
                // Her okuyucuya tüm dokümanları eşleyen bir sorguyla dokunulur.
                foreach (var reader in readers)
                {
                    // Checked before each reader, so an arriving search stops the touch pass
                    // part-way through; the finally block still releases every lease.
                    if (Volatile.Read(ref _activeSearches) > 0)
                    {
                        return; // Arama girdi — ısıtmayı bırak, diske değme.
                    }

                    try
                    {
                        // Fetching a single hit from a match-all query reads through the reader
                        // and pulls its data into cache; failures are ignored because touching is
                        // only an optimization.
                        new IndexSearcher(reader).Search(new MatchAllDocsQuery(), 1);
                    }
                    catch { }
                }
            }

            // The key is derived from the current readers, so it changes whenever any part reader
            // is replaced.
            var warmKey = FolderCatalogKey(readers);
            if (!WaitForSearchIdle(CancellationToken.None))
            {
                return;
            }

            FolderCatalog? staleToDrain = null;
            // One lock object per index path serializes catalog rebuilds for that index without
            // blocking other indexes.
            var folderLock = _folderCatalogLocks.GetOrAdd(indexPath, _ => new object());
            lock (folderLock)
            {
                // Katalog aynı okuyuculara dayanıyorsa yeniden kurulmaz.
                if (_folderCatalogs.TryGetValue(indexPath, out var cur) && string.Equals(cur.Key, warmKey, StringComparison.Ordinal))
                {
                    return;
                }

                var newCatalog = BuildFolderCatalog(indexPath, readers, warmKey);
                // cur is null when no catalog existed yet, in which case there is nothing to
                // release.
                staleToDrain = cur;
                _folderCatalogs[indexPath] = newCatalog;
            }

            // Eski kataloğun okuyucu referansı bırakılır.
            try
            {
                staleToDrain?.Reader.DecRef();
            }
            catch { }

            _logger.LogDebug("Arama ısıtıldı: {Path}", indexPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Arama ısıtılamadı: {Path}", indexPath);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the leases taken for warming
            // never outlive this call.
            foreach (var lease in warmSearchers)
            {
                lease.Dispose();
            }
        }
    }

    /// <summary>
    /// Verilen indekslerin okuyucuları periyodik olarak açık ve sıcak tutulur.
    /// Verilen delegate her turda güncel yolları döndürür. Aynı anda en fazla
    /// bir döngü çalışır; döngü zaten çalışıyorsa çağrı bir şey yapmaz.
    /// </summary>
    public void StartKeepHot(Func<IReadOnlyList<string>> pathsProvider)
    {
        // _keepHotCts is never cleared here, so after the first call every later call returns at
        // this check.
        if (_keepHotCts is not null)
        {
            return; // Zaten çalışıyor.
        }

        var cts = new CancellationTokenSource();
        _keepHotCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            var last = DateTime.UtcNow;
            try
            {
                // An initial 5-second pause before the first round; cancellation during it ends
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Turlar arasında beklenenden çok uzun bir boşluk (uyku/ağ kesintisi)
                    // varsa ağ okuyucuları zorla yenilenir.
                    var now = DateTime.UtcNow;
                    // last is updated at the end of every round, so the gap measures time since
                    // the previous round finished; for example, with a one-minute interval, a
                    // pause of more than three minutes counts as a gap.
                    var gap = now - last > KeepHotInterval * 3;
                    last = now;
                    if (gap)
                    {
                        // Ağ/dosya sunucusunun yeniden erişilebilir olması için kısa bekleme.
                        try { await Task.Delay(TimeSpan.FromSeconds(8), token).ConfigureAwait(false); } catch { break; }
                        // Refresh failures are swallowed so a broken share cannot stop the warming
                        // below.
                        try { await RefreshNetworkReadersAsync(force: true).ConfigureAwait(false); } catch { }
                    }
                    else
                    {
                        // Uzun süre kullanılmayan ağ okuyucuları yenilenir.
                        try { await RefreshNetworkReadersAsync(force: false).ConfigureAwait(false); } catch { }
                    }

                    // The provider is called every round, so the set of kept-hot indexes can
                    // change between rounds.
                    foreach (var path in pathsProvider().Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        if (token.IsCancellationRequested)
                        {
                            // Cancellation during a round exits at once without waiting for the
                            // next interval.
                            return;
                        }

                        WarmOneIndex(path, touch: true);
                    }

                    // Süre turun gerçek bitişinden sayılır.
                    last = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Sıcak tutma turu başarısız.");
                }

                try
                {
                    // A cancelled delay ends the loop.
                    await Task.Delay(KeepHotInterval, token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        });
    }

    private SearcherLease AcquireSearcher(string indexPath)
    {
        CachedIndex? stale = null;
        var idleReopen = false;

        // Hızlı yol: önbellekteki okuyucu taze ise paylaşılır.
        lock (_cacheLock)
        {
            if (_indexCache.TryGetValue(indexPath, out var hit))
            {
                var now = DateTime.UtcNow;
                // An idle network entry is never reused, even if it is still current, so a
                // long-unused network handle is replaced.
                idleReopen = hit.IsNetwork && now - hit.LastUsedUtc > NetworkReaderIdleReopen;
                // TryIncRef fails when the reader has already been closed, which sends even an
                // unexpired entry down the reopen path.
                if (!idleReopen && IsFresh(hit) && hit.Reader.TryIncRef())
                {
                    hit.LastUsedUtc = now;
                    return new SearcherLease(hit);
                }

                // Any miss takes the entry out of the cache, and stale now carries the reference
                // the cache held.
                _indexCache.Remove(indexPath);
                stale = hit;
            }
        }

        CachedIndex? fresh = null;
        // The idle network case skips OpenIfChanged, leaving fresh null so a completely new reader
        // is opened below.
        if (stale != null && idleReopen)
        {
            // Uzun süre kullanılmayan ağ okuyucusu bırakılır ve yeniden açılır.
            ReleaseRef(stale);
        }
        else if (stale != null)
        {
            // TryReopen returns null both when the index is unchanged and when reopening fails;
            // only unchanged tells the two apart.
            fresh = TryReopen(stale, out var unchanged);
            if (unchanged)
            {
                // İndeks değişmemiş: mevcut okuyucu kullanılmaya devam eder.
                stale.LastCheckedUtc = DateTime.UtcNow;
                // The stale entry goes back into the cache with the reference it already held, so
                // no extra IncRef is needed for the cache.
                fresh = stale;
            }
            else
            {
                // A successful reopen or a failed reopen both drop the old reader's cache
                // reference; on failure fresh is null and a full open follows.
                ReleaseRef(stale);
            }
        }

        if (fresh is null)
        {
            var dir = OpenIndexDirectory(indexPath);
            DirectoryReader reader;
            try
            {
                reader = DirectoryReader.Open(dir);
            }
            catch
            {
                // The directory is disposed when the reader cannot be opened and the exception is
                // rethrown, so a failed open leaves no directory behind.
                try { dir.Dispose(); } catch { }
                throw;
            }

            fresh = new CachedIndex(reader, new SharedDirectory(dir)) { IsNetwork = ShardPath.IsNetworkPath(indexPath) };
        }

        // Uzun süren açılışta aynı anahtar için başka bir çağrı okuyucu eklemiş
        // olabilir — cache'i ezmeden önce onun okuyucusuna düş.
        lock (_cacheLock)
        {
            // Another caller may have cached a reader while this one was opening; if that reader
            // still accepts a reference it wins, and this call's reader is released.
            if (_indexCache.TryGetValue(indexPath, out var raced) && raced.Reader.TryIncRef())
            {
                ReleaseRef(fresh);
                return new SearcherLease(raced);
            }

            fresh.LastUsedUtc = DateTime.UtcNow;
            // The reference the reader was opened or reopened with becomes the cache's reference;
            // the IncRef below adds the lease's own.
            _indexCache[indexPath] = fresh;
            fresh.Reader.IncRef(); // Caller's reference

            _logger.LogDebug("AcquireSearcher: Reader hazır. Path: {Path}", indexPath);
            return new SearcherLease(fresh);
        }
    }

    /// <summary>
    /// Bayat okuyucuyu indeks değiştiyse yeniden açar. İndeks değişmediyse
    /// <paramref name="unchanged"/> true olur; hata halinde null döner.
    /// </summary>
    static CachedIndex? TryReopen(CachedIndex stale, out bool unchanged)
    {
        unchanged = false;
        // Guards against the reader being closed concurrently; returning null with unchanged false
        // makes the caller open from scratch.
        if (!stale.Reader.TryIncRef())
        {
            return null;
        }

        try
        {
            // OpenIfChanged returns null when no newer commit exists, which is reported as
            // unchanged.
            var fresh = DirectoryReader.OpenIfChanged(stale.Reader);
            if (fresh == null)
            {
                unchanged = true;
                return null;
            }

            // The reopened reader shares the old directory wrapper, so the wrapper's count is
            // raised for the new entry.
            stale.Shared.AddRef();
            return new CachedIndex(fresh, stale.Shared) { IsNetwork = stale.IsNetwork };
        }
        catch
        {
            return null;
        }
        finally
        {
            // Balances the TryIncRef above on every outcome, whether unchanged, reopened or
            // failed.
            stale.Reader.DecRef();
        }
    }

    static bool IsFresh(CachedIndex entry)
    {
        // Within the check interval an entry counts as fresh without touching the index; network
        // entries use their own interval.
        if (DateTime.UtcNow - entry.LastCheckedUtc < (entry.IsNetwork ? NetworkReaderFreshnessCheckInterval : ReaderFreshnessCheckInterval))
        {
            return true;
        }

        try
        {
            // The check time is recorded only when IsCurrent succeeds; an exception makes the
            // entry stale so the caller reopens it.
            var isCurrent = entry.Reader.IsCurrent();
            entry.LastCheckedUtc = DateTime.UtcNow;
            return isCurrent;
        }
        catch
        {
            return false;
        }
    }

    public void InvalidateSearcherCache(string indexPath)
    {
        CachedIndex? evicted = null;
        var obsoleteParts = new List<CachedIndex>();
        // Parçalı indekste okuyucular parça yolları altındadır; onlar da temizlenir.
        var partPrefix = ToDirPrefix(indexPath);
        lock (_cacheLock)
        {
            if (_indexCache.TryGetValue(indexPath, out evicted))
            {
                _indexCache.Remove(indexPath);
            }

            // The matching keys are copied before removal so the dictionary is not changed while
            // it is being enumerated.
            foreach (var key in _indexCache.Keys.Where(k => k.StartsWith(partPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                obsoleteParts.Add(_indexCache[key]);
                _indexCache.Remove(key);
            }
        }

        // References are released outside _cacheLock so closing readers does not block other cache
        // users.
        if (evicted != null)
        {
            ReleaseRef(evicted);
        }

        foreach (var part in obsoleteParts)
        {
            ReleaseRef(part);
        }

        _logger.LogInformation("Searcher cache temizlendi: {Path}", indexPath);
    }

    /// <summary>
    /// Ağ dizinlerinin önbellekteki okuyucularını arka planda yeniden açar; cache'de
    /// yalnız hâlâ aynı girdiyi tutan anahtarlar takas edilir, açılamayanlar çıkarılır.
    /// <para>
    /// force=true: tüm ağ okuyucuları yenilenir; aksi halde yalnız uzun süre
    /// kullanılmayanlar.
    /// </para>
    /// Dönüş: açılamayan okuyucu sayısı (0 = tümü sağlıklı).
    /// </summary>
    public async Task<int> RefreshNetworkReadersAsync(bool force)
    {
        // Eşzamanlı ikinci çağrı iş yapmadan 0 döner.
        if (Interlocked.Exchange(ref _networkRefreshRunning, 1) == 1)
        {
            // The flag is swapped atomically; a concurrent caller sees 1 and returns 0, which
            // callers cannot tell apart from "all healthy".
            return 0;
        }

        try
        {
            var now = DateTime.UtcNow;
            List<KeyValuePair<string, CachedIndex>> targets;
            lock (_cacheLock)
            {
                // Takes a snapshot under the lock; with force, every network entry is selected,
                // otherwise only those idle longer than NetworkReaderIdleReopen.
                targets = _indexCache
                    .Where(kv => kv.Value.IsNetwork && (force || now - kv.Value.LastUsedUtc > NetworkReaderIdleReopen))
                    .Select(kv => new KeyValuePair<string, CachedIndex>(kv.Key, kv.Value))
                    .ToList();
            }

            if (targets.Count == 0)
            {
                return 0;
            }

            var failed = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Okuyucular sınırlı paralellikle yenilenir.
            await Task.Run(() => Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 8 }, t =>
            {
                CachedIndex? fresh = null;
                try
                {
                    var dir = OpenIndexDirectory(t.Key);
                    try
                    {
                        // A brand-new reader is opened instead of OpenIfChanged, so a handle
                        // broken by a network outage is not reused.
                        fresh = new CachedIndex(DirectoryReader.Open(dir), new SharedDirectory(dir)) { IsNetwork = true };
                    }
                    catch
                    {
                        try { dir.Dispose(); } catch { }
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failed);
                    _logger.LogDebug(ex, "RefreshNetworkReaders: Açılamadı: {Path}", t.Key);
                }

                var swapped = false;
                lock (_cacheLock)
                {
                    // The entry is swapped only if the cache still holds the same object as the
                    // snapshot; if another call replaced or removed it meanwhile, that newer state
                    // is kept.
                    if (_indexCache.TryGetValue(t.Key, out var current) && ReferenceEquals(current, t.Value))
                    {
                        if (fresh != null)
                        {
                            _indexCache[t.Key] = fresh;
                        }
                        else
                        {
                            // A reader that could not be reopened is dropped from the cache, so
                            // the next AcquireSearcher tries a full open.
                            _indexCache.Remove(t.Key);
                        }

                        swapped = true;
                    }
                }

                if (swapped)
                {
                    // Drops the old entry's cache reference; leases still holding their own
                    // references keep that reader open until they are disposed.
                    ReleaseRef(t.Value);
                }
                else if (fresh != null)
                {
                    // The cache moved on, so the reader opened here is not kept.
                    ReleaseRef(fresh);
                }
            })).ConfigureAwait(false);

            _logger.LogInformation(
                "Ağ indeks okuyucuları arka planda yenilendi: {Count} okuyucu, {Failed} açılamadı, {Ms} ms (zorunlu: {Force})",
                targets.Count, failed, watch.ElapsedMilliseconds, force);
            return failed;
        }
        finally
        {
            // Cleared in finally so an exception cannot leave later refreshes blocked.
            Volatile.Write(ref _networkRefreshRunning, 0);
        }
    }

    public void InvalidateAllSearcherCaches()
    {
        List<string> paths;
        lock (_cacheLock)
        {
            // The keys are copied under the lock; each InvalidateSearcherCache call also removes
            // keys under its prefix, so later keys may already be gone, which TryGetValue there
            // tolerates.
            paths = _indexCache.Keys.ToList();
        }

        foreach (var path in paths)
        {
            InvalidateSearcherCache(path);
        }
    }

    /// <summary>İsabetleri dereceye göre sıralar; aynı derecede özgün sıra korunur.</summary>
    static List<(ScoreDoc hit, int tier)> OrderHitsByTier(IndexSearcher searcher, Analyzer analyzer, ScoreDoc[] hits, string[] tierWords, bool includeContent = true, IReadOnlyDictionary<int, int>? known = null)
    {
        if (hits.Length == 0)
        {
            return new List<(ScoreDoc, int)>();
        }

        if (tierWords.Length == 0)
        {
            // With no tier words every hit gets tier 0 and the original order is kept.
            return hits.Select(h => (h, 0)).ToList();
        }

        int[] tiers;
        if (known == null)
        {
            tiers = ComputeIndexTiers(searcher, analyzer, hits, tierWords, includeContent);
        }
        else
        {
            // Bilinen dereceler kullanılır; yalnız eksikler hesaplanır.
            tiers = new int[hits.Length];
            // Known tiers are keyed by document id; the unknown hits are collected so
            // ComputeIndexTiers runs once for all of them.
            var missing = new List<int>();
            for (var i = 0; i < hits.Length; i++)
            {
                if (known.TryGetValue(hits[i].Doc, out var k))
                {
                    tiers[i] = k;
                }
                else
                {
                    missing.Add(i);
                }
            }

            if (missing.Count > 0)
            {
                var computed = ComputeIndexTiers(searcher, analyzer, missing.Select(i => hits[i]).ToArray(), tierWords, includeContent);
                for (var i = 0; i < missing.Count; i++)
                {
                    // computed[i] lines up with missing[i] because both follow the same order.
                    tiers[missing[i]] = computed[i];
                }
            }
        }

        // LINQ OrderBy is stable, so hits within one tier keep their incoming score order.
        return hits.Select((h, i) => (hit: h, tier: tiers[i])).OrderBy(x => x.tier).ToList();
    }

    // Dereceler (küçük daha iyi):
    //  1 = tüm kelimeler bitişik faz olarak ya da her kelime tam terim olarak (tek kelime)
    //  2 = en zayıf kelime yalnız önek olarak eşleşiyor
    //  4 = en az bir kelime eşleşmiyor
    //  Çok kelimede faz dışı eşleşmeler bir derece aşağı alınır (en fazla 4).
    //  5 = geçerli sorgu kelimesi yok
    static int[] ComputeIndexTiers(IndexSearcher searcher, Analyzer analyzer, ScoreDoc[] hits, string[] tierWords, bool includeContent = true)
    {
        var tiers = new int[hits.Length];
        // Empty words are dropped; if none remain, every hit gets tier 5.
        var words = tierWords.Where(w => w.Length > 0).ToArray();
        if (words.Length == 0)
        {
            Array.Fill(tiers, 5);
            return tiers;
        }

        var fields = includeContent ? new[] { "content_index", "filename" } : new[] { "filename" };
        // Restricts every query below to the given hits, so each search touches only the documents
        // being ranked.
        var docSet = new DocSetFilter(hits.Select(h => h.Doc));
        var wordExactDocs = new HashSet<int>[words.Length];   // content_index veya filename'de bire bir terim
        var wordPrefixDocs = new HashSet<int>[words.Length];  // yalnız öneki
        var allTokens = new List<string>();

        for (var k = 0; k < words.Length; k++)
        {
            wordExactDocs[k] = new HashSet<int>();
            wordPrefixDocs[k] = new HashSet<int>();

            // Each word is tokenized with the content_index analysis; a word yielding no tokens
            // keeps empty sets and so rates 4 for every hit.
            var toks = AnalyzeTokens(analyzer, "content_index", words[k]);
            allTokens.AddRange(toks);
            if (toks.Count == 0)
            {
                continue;
            }

            // A single-token word is checked both as an exact term and as a prefix, and exact wins
            // when both match.
            if (toks.Count == 1)
            {
                wordExactDocs[k].UnionWith(MatchingDocs(searcher, BuildMultiFieldTermQuery(fields, toks[0]), docSet, hits.Length));
                wordPrefixDocs[k].UnionWith(MatchingDocs(searcher, BuildMultiFieldPrefixQuery(fields, toks[0]), docSet, hits.Length));
            }
            else
            {
                // Çok terimli kelime: terimleri bitişik faz olarak aranır.
                wordExactDocs[k].UnionWith(MatchingDocs(searcher, BuildMultiFieldPhraseQuery(fields, toks), docSet, hits.Length));
            }
        }

        var spanDocs = new HashSet<int>();
        // Joins all words' tokens into one phrase; a hit where the whole query appears
        // contiguously goes straight to tier 1.
        if (words.Length > 1 && allTokens.Count > 1)
        {
            // Tüm sorgu kelimeleri tek bitişik faz olarak.
            spanDocs.UnionWith(MatchingDocs(searcher, BuildMultiFieldPhraseQuery(fields, allTokens), docSet, hits.Length));
        }

        for (var i = 0; i < hits.Length; i++)
        {
            var doc = hits[i].Doc;

            if (words.Length > 1 && spanDocs.Contains(doc))
            {
                tiers[i] = 1;
                continue;
            }

            var t = 1;
            for (var k = 0; k < words.Length; k++)
            {
                // The worst word decides the hit's tier: 1 exact, 2 prefix only, 4 not found. A
                // multi-token word has no prefix check, so it rates only 1 or 4.
                var wt = wordExactDocs[k].Contains(doc) ? 1 : wordPrefixDocs[k].Contains(doc) ? 2 : 4;
                if (wt > t)
                {
                    t = wt;
                }
            }

            // Multi-word hits outside the full phrase drop one tier: two exact but separated words
            // give 2, exact plus prefix gives 3, and any missing word stays 4.
            tiers[i] = words.Length > 1 ? Math.Min(t + 1, 4) : t;
        }

        return tiers;
    }

}
