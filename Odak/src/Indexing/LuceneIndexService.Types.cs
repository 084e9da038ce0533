/*
 * Holds the private state and helper types behind LuceneIndexService's indexing, searching and
 * index reduction. IndexingContext carries counters, path sets and pending deletions shared by one
 * indexing run, and ShardedIndexJob, UpdateLocals and IndexingJob bundle the locals of the sharded
 * and single-index update paths. For searching, cached readers sit on a reference-counted
 * SharedDirectory. A SearcherLease adds a directory reference while a search runs and gives it
 * back exactly once on Dispose. DocSetFilter and LiveDocsFilteredReader turn a chosen set of
 * documents into per-segment bits, so a search or a copy only sees those documents.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Odak.Indexing.Sharding;
using Odak.Models;
using LuceneDirectory = Lucene.Net.Store.Directory;

namespace Odak.Indexing;

public partial class LuceneIndexService
{
    // ============================================================================
    // İNDEKSLEME BAĞLAMI (kalan alanlar)
    // ============================================================================

    private sealed partial class IndexingContext
    {
        public readonly object Lock = new();
        public int ProcessedFiles;
        public int CandidateTotal;
        /// <summary>
        /// Boxing the count gives every holder one shared counter whose Value field can be passed
        /// by ref, for example to Interlocked, which the plain ProcessedFiles field cannot offer
        /// across closures.
        /// </summary>
        public readonly StrongBox<int> Processed = new(0);
        /// <summary>
        /// A concurrent bag so parallel workers can add without locking; it does not remove
        /// duplicates.
        /// </summary>
        public readonly ConcurrentBag<string> StatProcessedThisRun = new();
        /// <summary>
        /// Ordinal comparison is case-sensitive, so keys that differ only in letter case stay
        /// separate entries here, unlike the case-insensitive path sets below.
        /// </summary>
        public readonly Dictionary<string, string> KeyRenames = new(StringComparer.Ordinal);

        // Tek indeks güncellemesinin eklenecek/silinecek listeleri.
        public List<string> ToAdd = new();
        public List<string> ToDelete = new();
        /// <summary>
        /// Case-insensitive, so two paths that differ only in letter case count as one existing
        /// path.
        /// </summary>
        public HashSet<string> ExistingPaths = new(StringComparer.OrdinalIgnoreCase);
        public bool ExistingIndexComplete;
        public bool HasPendingDeletions;

        // Arşiv çekirdekleri ve ertelenmiş silmeler.
        public readonly HashSet<string> ArchiveCoreSet = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> ArchiveEntryKeys = new(StringComparer.OrdinalIgnoreCase);
        public Channel<string>? ArchiveRepairRequests;
        public readonly List<DeferredDeletion> DeferredDeletions = new();
        /// <summary>
        /// Concurrent and case-insensitive, so parallel workers can record failures, and a second
        /// failure for the same path under other casing hits the same key.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> FailedPaths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tablo dosyasının indeks kaydını sonraki silme turuna bırakır.</summary>
        public void AddDeferredSpreadsheetDeletion(string path, long? expectedFileSize)
        {
            // List<T> is not thread-safe, so adds lock on the list itself. The path fills both Key
            // and IndexPath, and the expected size goes into the Volume slot boxed as object. The
            // entry name is the last path segment, so C:\docs\plan.xlsx gives plan.xlsx.
            lock (DeferredDeletions)
                DeferredDeletions.Add(new DeferredDeletion(path, path, expectedFileSize, Path.GetFileName(path)));
        }
    }

    /// <summary>Ertelenmiş bir indeks silmesi: anahtar, indekste saklandığı yol, birim ve gösterilecek ad.</summary>
    private sealed record DeferredDeletion(string Key, string? IndexPath = null, object? Volume = null, string? EntryName = null);

    /// <summary>Arşiv taramasından çıkan, indekse yazılacak bir doküman.</summary>
    private sealed class IndexDocument
    {
        public string Path = string.Empty;
        public Document? Document;
    }

    // ============================================================================
    // PARÇALI İNDEKS İŞİ (ShardedIndexJob) VE TEK İNDEKS GÜNCELLEME İŞİ (IndexingJob)
    // ============================================================================

    /// <summary>ShardedIndexAsync'in yerelleri; plan, parça oluşturma ve güncelleme gövdesi RunShardedUpdateAsync'tedir.</summary>
    private sealed partial class ShardedIndexJob
    {
        /// <summary>
        /// The null! initializers only silence nullability checks; service, ctx and ocrSettings
        /// must be assigned before the job is run.
        /// </summary>
        public LuceneIndexService service = null!;
        public IndexingContext ctx = null!;
        public string indexPath = string.Empty;
        public List<string> roots = new();
        public List<string> extList = new();
        public bool rebuild;
        public bool isAutomatic;
        public bool settingsChanged;
        public bool extensionsChanged;
        public OcrSettings ocrSettings = null!;
        public AsrSettings? asrSettings;
        public OcrSettings? previousOcr;
        public AsrSettings? previousAsr;
        public ShardManifest? existingManifest;
        public ShardLease? planLease;
        public ShardLease? updateLease;
        public UpdateResult? updateResult;
        public IReadOnlyList<string>? changeScope;
        public IReadOnlyList<string>? excludedPaths;
        public IProgress<ProgressReportModel>? progress;
        public CancellationToken token;
    }

    /// <summary>Tek indeks güncellemesinin ortak yerelleri.</summary>
    private sealed class UpdateLocals
    {
        /// <summary>
        /// As in ShardedIndexJob, the null! fields must be set before use, because WorkWeightOf
        /// dereferences Service and ctx.
        /// </summary>
        public LuceneIndexService Service = null!;
        public IndexingContext ctx = null!;
        public string indexPath = string.Empty;
        public IReadOnlyList<string> sourcePaths = Array.Empty<string>();
        public List<string> extensionsToInclude = new();
        public OcrSettings ocrSettings = null!;
        public OcrSettings? previousOcr;
        public AsrSettings? previousAsr;
        public UpdateResult updateResult = null!;
        public IProgress<ProgressReportModel> progress = null!;
        public CancellationToken token;

        /// <summary>Dosyanın ilerleme ağırlığı; taranan boyuttan hesaplanır.</summary>
        public long WorkWeightOf(string path)
            => Service.WorkWeight(path, ctx.SystemFiles.TryGetValue(path, out var f) ? f.Size : 0, ocrSettings);
    }

    private sealed partial class IndexingJob
    {
        public UpdateLocals locals = null!;
        public bool reanalyzeLegacy;
        public StoredIndexMetadata? existingMetadata;
        public List<string> availableRoots = new();
        public int finalAnalyzer;
        public int keepAnalyzer;
    }

    // ============================================================================
    // OKUYUCU ÖNBELLEĞİ
    // ============================================================================

    /// <summary>Referans sayımlı dizin; son bırakan kapatır.</summary>
    private sealed class SharedDirectory
    {
        /// <summary>
        /// The count starts at 1 for the creator's own reference, and each AddRef needs a matching
        /// Release. For example, create (1), a lease adds (2), the cache releases (1), the lease
        /// releases (0), and the directory is disposed.
        /// </summary>
        private int _refs = 1;
        public LuceneDirectory Directory { get; }

        public SharedDirectory(LuceneDirectory directory) => Directory = directory;

        public void AddRef() => Interlocked.Increment(ref _refs);

        public void Release()
        {
            // Decrement returns the new value atomically, so exactly one caller sees zero and
            // disposes, even when releases race.
            if (Interlocked.Decrement(ref _refs) == 0)
            {
                // Exceptions from Dispose are swallowed so Release never throws into a caller's
                // cleanup path.
                try { Directory.Dispose(); } catch { }
            }
        }
    }

    /// <summary>Önbellekteki okuyucu; önbellek bir referans tutar.</summary>
    private sealed class CachedIndex
    {
        public DirectoryReader Reader { get; }
        public SharedDirectory Shared { get; }
        public IndexSearcher Searcher { get; }
        public bool IsNetwork { get; init; }
        /// <summary>
        /// Both timestamps start at creation time, so a new entry counts as just used and just
        /// checked.
        /// </summary>
        public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastCheckedUtc { get; set; } = DateTime.UtcNow;

        public CachedIndex(DirectoryReader reader, SharedDirectory shared)
        {
            Reader = reader;
            Shared = shared;
            // The searcher is built once per reader and shared by every lease on this entry.
            Searcher = new IndexSearcher(reader);
        }
    }

    /// <summary>Aramanın okuyucu kirası; Dispose okuyucu ve dizin referansını bırakır.</summary>
    private sealed class SearcherLease : IDisposable
    {
        private readonly CachedIndex _entry;
        /// <summary>
        /// An int rather than a bool so it can be swapped with Interlocked.Exchange.
        /// </summary>
        private int _disposed;

        public DirectoryReader Reader => _entry.Reader;
        public IndexSearcher Searcher => _entry.Searcher;

        /// <summary>Okuyucu referansı çağıran tarafından zaten artırılmıştır.</summary>
        public SearcherLease(CachedIndex entry)
        {
            _entry = entry;
            // The extra directory reference keeps the directory open while this lease is alive,
            // even if the cache drops its own reference first.
            entry.Shared.AddRef();
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent across threads. A second call reads 1 and returns,
            // so the references are never released twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            ReleaseRef(_entry);
        }
    }

    /// <summary>Parçalı indeksin yol → parça eşlemesi; değişiklik damgasıyla tazelenir.</summary>
    private sealed class ShardLookupState
    {
        public string Stamp = string.Empty;
        public DateTime ValidatedUtc;
        public List<ShardRange> Ordered = new();
        public Dictionary<int, string> PartPaths = new();
    }

    /// <summary>Aranabilir parça listesi; değişiklik damgasıyla tazelenir.</summary>
    private sealed class ShardSearchState
    {
        public string Stamp = string.Empty;
        public DateTime ValidatedUtc;
        public IReadOnlyList<string> Parts = Array.Empty<string>();
    }

    /// <summary>
    /// Found and Content are separate, so an entry can say the document was found while its stored
    /// content is still null.
    /// </summary>
    private sealed record StoredContentEntry(string Key, DirectoryReader Reader, bool Found, string? Content);

    /// <summary>İndeksin klasör adları kataloğu (bellekte).</summary>
    private sealed class FolderCatalog
    {
        public string Key { get; }
        public DirectoryReader Reader { get; }
        public IndexSearcher Searcher { get; }

        public FolderCatalog(string key, DirectoryReader reader)
        {
            Key = key;
            Reader = reader;
            Searcher = new IndexSearcher(reader);
        }
    }

    /// <summary>
    /// Plain public fields so callers can accumulate counts, sizes and a maximum in place without
    /// reallocating.
    /// </summary>
    private sealed class FolderAggregate
    {
        public int Count;
        public long Size;
        public long MaxTicks;
    }

    /// <summary>Üst düzey doküman kimliklerini parça (segment) bazında süzgece çevirir.</summary>
    private sealed class DocSetFilter : Filter
    {
        private readonly int[] _docs;

        public DocSetFilter(IEnumerable<int> topLevelDocIds)
        {
            // Negative ids are dropped, duplicates removed and the rest sorted ascending, so [7,
            // -1, 3, 7] becomes [3, 7]. The sort is required because GetDocIdSet stops at the
            // first id past a segment.
            _docs = topLevelDocIds.Where(d => d >= 0).Distinct().OrderBy(d => d).ToArray();
        }

        public override DocIdSet GetDocIdSet(AtomicReaderContext context, IBits acceptDocs)
        {
            var reader = context.AtomicReader;
            // The bit set is sized to the segment, so it is indexed by segment-local ids, not
            // top-level ones.
            var bits = new FixedBitSet(reader.MaxDoc);
            // A segment covers top-level ids from DocBase up to but not including DocBase +
            // MaxDoc. With DocBase 100 and MaxDoc 50, that is 100 to 149, and top-level id 120
            // becomes local bit 20.
            int start = context.DocBase, end = context.DocBase + reader.MaxDoc;
            foreach (var doc in _docs)
            {
                if (doc < start) continue;
                // Because the ids are sorted, the first id at or past the segment end means no
                // later id can fall in this segment.
                if (doc >= end) break;
                // A null acceptDocs accepts every document. Otherwise, documents it rejects, such
                // as deleted ones, are left unset even if they were requested.
                if (acceptDocs == null || acceptDocs.Get(doc - start)) bits.Set(doc - start);
            }
            return bits;
        }
    }

    /// <summary>Okuyucu kapanmış ya da dosyalarına erişim kopmuş; arama okuyucular yenilenip tekrarlanır.</summary>
    private sealed class StaleReaderException : Exception
    {
        /// <summary>
        /// Keeps the inner message and chains the inner exception, so callers can still see the
        /// original failure.
        /// </summary>
        public StaleReaderException(Exception inner) : base(inner.Message, inner) { }
    }

    // ============================================================================
    // PARÇA GÜNCELLEME TÜRLERİ
    // ============================================================================

    /// <summary>Bir parçada uygulanacak işlemler.</summary>
    private sealed class ShardOps
    {
        /// <summary>
        /// Adds is a case-insensitive set, so adding the same path twice under different casing
        /// records one add. The lists below keep duplicates.
        /// </summary>
        public readonly HashSet<string> Adds = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Updates = new();
        public readonly List<string> Deletes = new();
        public readonly List<(string newPath, long size, long lastModified, string oldPath, string oldPartPath)> MovesIn = new();
        public readonly List<string> MovedOutDeletes = new();
        public readonly Dictionary<string, ExtendPlan> Extends = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Reanalyze = new();
        public readonly Dictionary<string, string> CaseRenames = new(StringComparer.Ordinal);

        /// <summary>
        /// MovedOutDeletes and CaseRenames are not counted. With 2 adds, 1 delete and 3 moved-out
        /// deletes, Count is 3.
        /// </summary>
        public int Count => Adds.Count + Updates.Count + Deletes.Count + MovesIn.Count + Extends.Count + Reanalyze.Count;
    }

    /// <summary>Sınır yükselince uzatılacak özellikler.</summary>
    private readonly record struct ExtendPlan(bool Ocr, bool Asr);

    /// <summary>Dokümanın OCR (sayfa) ve ASR (saniye) kapsamı.</summary>
    private readonly record struct FeatureCoverage(bool HasOcr, int OcrDone, int OcrTotal, bool HasAsr, int AsrDone, int AsrTotal)
    {
        /// <summary>Kapsamı dokümana yazar; kapsamı hiç kaydedilmemiş özellik yazılmaz.</summary>
        public void ApplyTo(Document doc, bool ocr, bool asr)
        {
            // A feature is written only when it is both requested and recorded. With ocr true but
            // HasOcr false, no OCR coverage is added.
            if (ocr && HasOcr) AddOcrCoverage(doc, OcrDone, OcrTotal);
            if (asr && HasAsr) AddAsrCoverage(doc, AsrDone, AsrTotal);
        }
    }

    private sealed record CoverageEntry(FeatureCoverage Coverage, string ActualExt);

    /// <summary>Yeni parçaya taşınacak kuyruk; Dispose kiraları bırakır, yayımlanmamış çalışma klasörünü siler.</summary>
    private sealed class PlannedPartMove : IDisposable
    {
        public ShardRange Source = null!;
        public ShardRange Target = null!;
        public bool Network;
        public string WorkDir = string.Empty;
        public ShardLease? SourceLease;
        public ShardLease? TargetLease;
        public readonly List<string> MovedKeys = new();
        public bool Published;

        public void Dispose()
        {
            // The leases are disposed and then nulled, so a repeated Dispose skips them through
            // the null-conditional calls.
            SourceLease?.Dispose();
            TargetLease?.Dispose();
            SourceLease = null;
            TargetLease = null;
            // Once Published is set, the work folder is kept. Until then, Dispose removes it with
            // everything inside.
            if (!Published)
            {
                // The Exists check and the swallowed exception keep Dispose from throwing, for
                // example when the folder is locked or already gone.
                try { if (System.IO.Directory.Exists(WorkDir)) System.IO.Directory.Delete(WorkDir, true); } catch { }
            }
        }
    }

    /// <summary>Yalnız seçili dokümanları canlı gösteren okuyucu; AddIndexes ile kopyalamak için.</summary>
    private sealed class LiveDocsFilteredReader : FilterAtomicReader
    {
        /// <summary>
        /// Set bits mark the documents to keep; the bit set is indexed by this reader's document
        /// ids.
        /// </summary>
        private readonly FixedBitSet _live;
        private readonly int _numDocs;

        /// <summary>
        /// numDocs is reported as given and not counted from the bit set, so callers must pass the
        /// number of set bits themselves.
        /// </summary>
        public LiveDocsFilteredReader(AtomicReader input, FixedBitSet live, int numDocs) : base(input)
        {
            _live = live;
            _numDocs = numDocs;
        }

        /// <summary>
        /// Overriding LiveDocs makes every unselected document look deleted, so a consumer
        /// honouring live docs skips them.
        /// </summary>
        public override IBits LiveDocs => _live;
        public override int NumDocs => _numDocs;
    }

    // ============================================================================
    // AZALTMA TÜRLERİ
    // ============================================================================

    private enum RecordAction
    {
        Keep,
        Delete,
        StripContent,
        StripOcr,
        StripEypOcr,
        StripAsr,
    }

    private sealed record RecordInfo(string Outer, bool IsEntry, string RawExt, string TypeKey, string ContainerExt);

    private sealed class ReductionRules
    {
        /// <summary>
        /// Each setting comes as an Old and New pair, so a reduction can compare the previous plan,
        /// roots, exclusions, extensions and archive sets against the new ones.
        /// </summary>
        public IndexReductionPlan Old = null!;
        public IndexReductionPlan New = null!;
        public string[] OldRoots = Array.Empty<string>();
        public string[] NewRoots = Array.Empty<string>();
        public string[]? OldExcluded;
        public string[]? NewExcluded;
        public HashSet<string> OldExt = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> NewExt = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string>? OldArchive;
        public HashSet<string>? NewArchive;
    }

    /// <summary>İlerlemeyi çağıran thread'de hemen işleyen IProgress.</summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public SyncProgress(Action<T> handler) => _handler = handler;
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to a captured synchronization context, the handler
        /// runs inline, so it blocks the reporter and its exceptions reach the caller of Report.
        /// </summary>
        public void Report(T value) => _handler(value);
    }
}
