/*
 * Turkish-aware text analysis, query parsing and type-ahead suggestion helpers for a Lucene index,
 * together with the mutable state an indexing run carries. Text is tokenized by StandardTokenizer,
 * optionally split into letter and digit parts, then Turkish-lowercased and ASCII-folded. The
 * query parser sends wildcard, prefix and fuzzy terms through the same normalization so that query
 * terms line up with indexed terms. The suggestion helpers work on analyzed terms: they either
 * walk the term dictionary for prefix matches or scan stored text for words that follow a given
 * phrase. Both rank candidates shortest first, then by frequency.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Tr;
using Lucene.Net.Analysis.Miscellaneous;
using Microsoft.Extensions.Logging;
using Odak.Common;
using Odak.Indexing.Sharding;
using Odak.Models;

namespace Odak.Indexing;

public partial class LuceneIndexService : IIndexService, IDisposable
{
    private sealed partial class IndexingContext
    {
        public IndexWriter? Writer;
        public Analyzer? Analyzer;
        public HashSet<string>? ExtHashSet;
        public HashSet<string>? ArchiveExts;
        public IProgress<ProgressReportModel>? Progress;

        public int FileCount;
        public int TotalCount;
        public int ActiveOcrCount;
        public long BytesProcessed;
        /// <summary>
        /// Concurrent with a case-insensitive path key, so parallel workers can add entries, and
        /// paths that differ only in letter case collapse into one entry holding last-write ticks
        /// and size.
        /// </summary>
        public readonly ConcurrentDictionary<string, (long ModifiedTicks, long Size)> SystemFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per archive path, the list of inner entries as name, ticks and size, keyed
        /// case-insensitively like SystemFiles.
        /// </summary>
        public readonly ConcurrentDictionary<string, List<(string name, long ticks, long size)>> ArchiveCache = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentBag<string> FailedScanPrefixes = new();
        public Dictionary<string, string>? CommitUserData;

        public int ScannedFiles;
        public int ScannedDirs;
        public int SkippedCloudFiles;
        public int ScanTotalHint;
        public string MessagePrefix = string.Empty;
        public string? IndexDirPrefix;
        public string[]? ExcludedPrefixes;
        public IndexingContext? Parent;

        public int ShardsTotal;
        public int ShardsDone;
        public int ShardsDoneAtStart;
        public DateTime ShardPhaseStartUtc;

        public DateTime StartTime = DateTime.UtcNow;
        public DateTime IndexStartedUtc;
        public DateTime LastProgressReport = DateTime.MinValue;
        public long LastCommitTicks = DateTime.UtcNow.Ticks;
        public readonly object CommitLock = new();

        public long WorkDone;
        public long WorkTotal;
        public OcrSettings? WorkOcr;

        /// <summary>
        /// Volatile, so a shard context assigned on one thread is seen by readers on other threads
        /// without taking a lock.
        /// </summary>
        public volatile IndexingContext? CurrentShard;
        public int SettingsRevision = 1;
        public readonly ConcurrentDictionary<string, long> PartialWork = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, (long ModifiedTicks, long Size)>? KnownIndexState;
        public Dictionary<string, List<(string name, long ticks, long size)>>? KnownArchiveEntries;
        public string? IndexPath;
        public bool CountPublishedParts;
        public DateTime LastPublishedRefreshUtc = DateTime.MinValue;
        public bool HasRange;
        public string RangeStart = string.Empty;
        public string? RangeEnd;

        public int ShardId;
        public int ShardsRefreshBusy;
        public volatile int CurrentPartId;
        public DateTime CurrentPartStartUtc;
        public DateTime CurrentPartAcquiredUtc;
        public string? OcrFile;
        public string? OcrDetail;
        public string? AsrFile;
        public string? AsrDetail;
        public volatile bool WaitingForOthers;
        public readonly List<(string FullPath, FileInfo Info)> PendingArchives = new();
        public readonly object ActivityLock = new();
        public ShardClusterProgress? ClusterCache;
        public DateTime ClusterCacheUtc = DateTime.MinValue;
        public int ClusterRefreshBusy;
    }
    /// <summary>
    /// Static with two permits, so at most two holders exist at once across every service instance
    /// in the process.
    /// </summary>
    private static readonly SemaphoreSlim _archiveLock = new SemaphoreSlim(2, 2);
    private static readonly TimeSpan AsrPerFileTimeout = TimeSpan.FromMinutes(90);
    /// <summary>
    /// Kept in ticks, the unit of LastCommitTicks; five minutes is 3,000,000,000 ticks.
    /// </summary>
    private static readonly long IncrementalCommitIntervalTicks = TimeSpan.FromMinutes(5).Ticks;
    /// <summary>
    /// Static, so counts are shared by all service instances; keys ignore case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _featureRetryCounts
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan ReaderFreshnessCheckInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan NetworkReaderFreshnessCheckInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan NetworkReaderIdleReopen = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A single permit, so holders are serialized process-wide.
    /// </summary>
    private static readonly SemaphoreSlim _throttleLock = new SemaphoreSlim(1, 1);
    private static readonly TimeSpan ShardFallbackCheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Copies the helper's extensions into a case-insensitive set, so ".MP3" and ".mp3" both match.
    /// </summary>
    private static readonly HashSet<string> AsrCandidateExtensions = new(Odak.Common.FileTypeHelper.AsrSupportedExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly string[] OcrCandidateList =
    {
        ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".jfif", ".png", ".webp"
    };
    /// <summary>
    /// Lists one directory level only. IgnoreInaccessible = false makes access errors throw instead
    /// of being skipped. AttributesToSkip = None overrides the default that hides hidden and system
    /// entries. The buffer is 64 KB.
    /// </summary>
    private static readonly EnumerationOptions ScanEnumerationOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None,
        BufferSize = 64 * 1024
    };

    /// <summary>
    /// Returns null when the document has no value for the field, as reported by GetDocsWithField.
    /// Reading the numeric values alone would give 0 for such a document, which could not be told
    /// apart from a stored zero. Also returns null when the field has no numeric values at all.
    /// </summary>
    internal static long? ReadNumericDocValue(AtomicReader r, string f, int id)
    {
        IBits? present = r.GetDocsWithField(f);
        if (present is null || !present.Get(id))
            return null;

        var dv = r.GetNumericDocValues(f);
        return dv?.Get(id);
    }

    public class TurkishAnalyzer : Analyzer
    {
        private readonly LuceneVersion _version;
        private readonly bool _splitDelimiters;

        public TurkishAnalyzer(LuceneVersion version, bool splitDelimiters = false)
        {
            _version = version;
            _splitDelimiters = splitDelimiters;
        }

        /// <summary>
        /// Splitting runs before lowercasing and folding, so each extra part is normalized just
        /// like the whole token. Turkish lowercasing runs before ASCII folding, so "ŞEKER" ends as
        /// "seker". Only the tokenizer is the source component that receives the reader.
        /// </summary>
        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            var tokenizer = new StandardTokenizer(_version, reader);
            TokenStream result = _splitDelimiters ? new DelimiterPartsFilter(tokenizer) : tokenizer;
            result = new TurkishLowerCaseFilter(result);
            result = new ASCIIFoldingFilter(result);

            return new TokenStreamComponents(tokenizer, result);
        }
    }

    /// <summary>
    /// Passes each token through unchanged, then adds extra tokens at the same position. These are
    /// its alphanumeric runs and their letter/digit segments, each at least two characters long,
    /// skipping duplicates of the token and of each other. For example, "abc123" yields abc123,
    /// then abc and 123.
    /// </summary>
    private sealed class DelimiterPartsFilter : TokenFilter
    {
        private const int MinPartLength = 2;
        private readonly ICharTermAttribute _term;
        private readonly IPositionIncrementAttribute _posInc;
        private readonly IOffsetAttribute _offset;
        private readonly Queue<(string text, int start, int end)> _pending = new();
        private AttributeSource.State _saved;

        public DelimiterPartsFilter(TokenStream input) : base(input)
        {
            _term = AddAttribute<ICharTermAttribute>();
            _posInc = AddAttribute<IPositionIncrementAttribute>();
            _offset = AddAttribute<IOffsetAttribute>();
        }

        /// <summary>
        /// Queued parts are drained before the next input token is read. Each part restores the
        /// original token's captured attributes, then overrides the term and offsets. A position
        /// increment of 0 stacks the part on the original's position, so phrase queries still see
        /// one word there.
        /// </summary>
        public override bool IncrementToken()
        {
            if (_pending.Count > 0)
            {
                var part = _pending.Dequeue();
                RestoreState(_saved);
                _term.SetEmpty().Append(part.text);
                _posInc.PositionIncrement = 0;
                _offset.SetOffset(part.start, part.end);
                return true;
            }

            if (!m_input.IncrementToken())
                return false;

            string token = _term.ToString();
            if (!NeedsSplit(token))
                return true;

            // Part offsets add the index within the term text to the token's start offset. This
            // lines up with the source text only because no earlier filter in the chain has
            // changed the term text.
            int baseOffset = _offset.StartOffset;
            // Seeded with the whole token, so a run equal to the token is not queued a second
            // time.
            var seen = new HashSet<string>(StringComparer.Ordinal) { token };
            int p = 0;
            while (p < token.Length)
            {
                while (p < token.Length && !char.IsLetterOrDigit(token[p])) p++;
                int runStart = p;
                while (p < token.Length && char.IsLetterOrDigit(token[p])) p++;
                if (p > runStart)
                    AddRun(token, runStart, p, baseOffset, seen);
            }

            // State is captured only when parts are pending, after the original token's attributes
            // are final, so every part inherits the original's type and other attributes.
            if (_pending.Count > 0)
                _saved = CaptureState();
            return true;
        }

        /// <summary>
        /// Clears leftover parts so that a reused stream never emits parts from earlier text.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            _pending.Clear();
            _saved = null!;
        }

        /// <summary>
        /// Queues the run, then cuts it wherever it switches between digit and non-digit. A segment
        /// covering the whole run is skipped by the start/end check. For "abc123", the run matches
        /// the token and is rejected by seen, while "abc" (0–3) and "123" (3–6) are queued.
        /// </summary>
        private void AddRun(string token, int start, int end, int baseOffset, HashSet<string> seen)
        {
            Enqueue(token, start, end, baseOffset, seen);
            int p = start;
            while (p < end)
            {
                int segStart = p;
                bool digit = char.IsDigit(token[p]);
                while (p < end && char.IsDigit(token[p]) == digit) p++;
                if (segStart != start || p != end)
                    Enqueue(token, segStart, p, baseOffset, seen);
            }
        }

        private void Enqueue(string token, int start, int end, int baseOffset, HashSet<string> seen)
        {
            // Parts shorter than MinPartLength are dropped, so "x1" adds nothing beyond itself.
            if (end - start >= MinPartLength)
            {
                string text = token.Substring(start, end - start);
                if (seen.Add(text))
                    _pending.Enqueue((text, baseOffset + start, baseOffset + end));
            }
        }

        /// <summary>
        /// True on any character that is not a letter or digit, or on any switch between letter and
        /// digit: "abc" gives false, "abc1" gives true.
        /// </summary>
        private static bool NeedsSplit(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if (!char.IsLetterOrDigit(c))
                    return true;
                if (i > 0 && char.IsDigit(c) != char.IsDigit(token[i - 1]))
                    return true;
            }
            return false;
        }
    }


    public class TurkishQueryParser : MultiFieldQueryParser
    {
        /// <summary>
        /// A filename match weighs 25 times a path match (5 / 0.2). Fields missing from the map
        /// keep the default boost.
        /// </summary>
        private static readonly IDictionary<string, float> FieldBoosts = new Dictionary<string, float>
        {
            ["filename"] = 5f,
            ["content_index"] = 2f,
            ["path"] = 0.2f
        };

        public TurkishQueryParser(LuceneVersion v, string[] fields, Analyzer analyzer)
            : base(v, fields, analyzer, FieldBoosts)
        {
            // Leading wildcards make "*rapor" legal, and AND makes every bare term required unless
            // the query says otherwise.
            AllowLeadingWildcard = true;
            DefaultOperator = Operator.AND;
        }

        protected override Query GetRangeQuery(string field, string part1, string part2, bool startInclusive, bool endInclusive)
        {
            // For these two fields, bounds that parse as integers give a numeric range. Empty or
            // "*" means open, passed as null. For example, size:[1000 TO *] becomes
            // NewInt64Range("size", 1000, null, true, true). If either bound fails to parse, the
            // base textual range is used instead.
            if (field == "size" || field == "modified_date")
            {
                bool min = string.IsNullOrEmpty(part1) || part1 == "*";
                bool max = string.IsNullOrEmpty(part2) || part2 == "*";
                long? minV = min ? null : ParseRangeBound(part1);
                long? maxV = max ? null : ParseRangeBound(part2);
                if ((min || minV != null) && (max || maxV != null))
                    return NumericRangeQuery.NewInt64Range(field, minV, maxV, startInclusive, endInclusive);
            }
            return base.GetRangeQuery(field, part1, part2, startInclusive, endInclusive);
        }

        private static long? ParseRangeBound(string s)
        {
            // Invariant culture with integer style only, so "10KB" or "1.5" yield null.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;
        }

        protected override Query GetWildcardQuery(string field, string termStr)
        {
            // Wildcard and prefix terms go through AnalyzeTerm so they get the same Turkish
            // lowercasing and folding as indexed terms.
            string processedTerm = AnalyzeTerm(field, termStr);
            return base.GetWildcardQuery(field, processedTerm);
        }

        protected override Query GetPrefixQuery(string field, string termStr)
        {
            string processedTerm = AnalyzeTerm(field, termStr);
            return base.GetPrefixQuery(field, processedTerm);
        }

        protected override Query GetFuzzyQuery(string field, string termStr, float minSimilarity)
        {
            // Any value of 1 or more becomes exactly 1.0. Smaller values pass unchanged.
            if (minSimilarity >= 1.0f)
            {
                minSimilarity = 1.0f;
            }

            string processedTerm = AnalyzeTerm(field, termStr);
            return base.GetFuzzyQuery(field, processedTerm, minSimilarity);
        }

        private string AnalyzeTerm(string field, string termStr)
        {
            // Empty and lone "*" are returned as is.
            if (string.IsNullOrEmpty(termStr) || termStr == "*") return termStr;
            
            try
            {
                // Terms with * or ? skip the analyzer, because the tokenizer would split on or
                // drop the wildcard characters; the manual mapping keeps them in place.
                if (termStr.Contains('*') || termStr.Contains('?'))
                {
                    return ManualTurkishNormalize(termStr);
                }

                // Only the first token is kept, so "Çiçek" becomes "cicek", and a term the
                // analyzer splits keeps just its first piece. If no token comes out or analysis
                // throws, the original term is returned.
                using (var reader = new StringReader(termStr))
                using (var stream = Analyzer!.GetTokenStream(field!, reader))
                {
                    var termAtt = stream.GetAttribute<ICharTermAttribute>();
                    stream.Reset();
                    if (stream.IncrementToken())
                    {
                        string result = termAtt.ToString();
                        stream.End();
                        return result;
                    }
                }
            }
            catch { }
            
            return termStr;
        }

        private static string ManualTurkishNormalize(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new System.Text.StringBuilder(input.Length);
            var trCulture = CultureInfo.GetCultureInfo("tr-TR");
            
            foreach (char c in input)
            {
                switch (c)
                {
                    case '*':
                    case '?':
                    case '"':
                    case '~':
                    case '^':
                        sb.Append(c);
                        continue;
                }

                char nc = c;
                if (nc == (char)304) nc = 'i';
                else if (nc == 'I') nc = 'ı';
                else nc = char.ToLower(nc, trCulture);

                switch (nc)
                {
                    case 'ı': sb.Append('i'); break;
                    case 'ğ': sb.Append('g'); break;
                    case 'ü': sb.Append('u'); break;
                    case 'ş': sb.Append('s'); break;
                    case 'ö': sb.Append('o'); break;
                    case 'ç': sb.Append('c'); break;
                    default: sb.Append(nc); break;
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Matches a standalone token such as "ext:pdf" or "EXT:.pdf", whitespace-bounded on both
    /// sides, and captures 1 to 10 letters or digits without the dot.
    /// </summary>
    private static readonly Regex ExtFilterRegex =
        new(@"(?<!\S)ext:\.?([A-Za-z0-9]{1,10})(?!\S)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The required members must all be set in the object initializer, or construction does not
    /// compile.
    /// </summary>
    private sealed class ExtendItem
    {
        public required string Path;
        public required string Ext;
        public required string ActualExt;
        public required long Ticks;
        public required long Size;
        public required string Content;
        public required FeatureCoverage Coverage;
        public required ExtendPlan Plan;
    }
    /// <summary>
    /// Splits a query into quoted phrases, single parentheses and runs of other non-space
    /// characters. For example, foo (bar "a b") yields foo, (, bar, "a b", ).
    /// </summary>
    private static readonly Regex QueryTokenRegex =
        new(@"""[^""]*""|[()]|[^\s()""]+", RegexOptions.Compiled);
    private static readonly TimeSpan KeepHotInterval = TimeSpan.FromSeconds(45);
    private static readonly CultureInfo _trCulture = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly HashSet<string> NonTextFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "extension", "path", "path_exact",
        "modified_date", "size"
    };

    private static readonly char[] RawWordStops =
    {
        '"', '\'', '(', ')', '[', ']', '{', '}', '<', '>', ',', ';',
        '“', '”', '‘', '’', '«', '»'
    };
    private static readonly char[] RawTrailingTrim = { '.', ',', ':', ';', '!', '?' };
    private static readonly TimeSpan RawSuggestBudget = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan PhraseSuggestBudget = TimeSpan.FromMilliseconds(900);

    private List<string> SuggestPhraseContinuations(
        IReadOnlyList<string> indexPaths,
        string head,
        List<string> headTokens,
        string prefix,
        int maxTotal,
        CancellationToken token)
    {
        // Any non-empty prefix is handled by the exact-continuation path, so everything below runs
        // with an empty prefix.
        if (prefix.Length > 0)
        {
            return SuggestExactContinuations(indexPaths, head, headTokens, prefix, maxTotal, token);
        }

        var freq = new Dictionary<string, int>(StringComparer.Ordinal);
        var prefixBytes = new BytesRef(prefix);
        string[] fields = { "content_index", "filename" };
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Distinct candidates are capped at three times the requested count before ranking. The
        // stopwatch limits total work to PhraseSuggestBudget.
        int pool = maxTotal * 3;
        var budget = System.Diagnostics.Stopwatch.StartNew();
        bool OverBudget() => budget.Elapsed > PhraseSuggestBudget;
        string lastWord = LastRawWord(head);
        using var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, splitDelimiters: false);
        // With an empty prefix this is MaxPhraseSuggestionDocs hits per index part.
        int perIndexHits = prefix.Length == 0 ? MaxPhraseSuggestionDocs : MaxPhraseSuggestionDocs * 4;

        // Each index path expands to its searchable parts. The loop stops on cancellation, a full
        // pool or an exhausted budget, checked before each part.
        foreach (var indexPath in indexPaths.SelectMany(GetPartsForSearch))
        {
            if (token.IsCancellationRequested || freq.Count >= pool)
                break;
            if (OverBudget()) break;

            try
            {
                using var lease = AcquireSearcher(indexPath);
                var bq = new BooleanQuery();
                // With an empty prefix, the query is just the head phrase in either field.
                if (prefix.Length == 0)
                {
                    foreach (var field in fields)
                    {
                        var pq = new PhraseQuery();
                        foreach (var hw in headTokens)
                            pq.Add(new Term(field, hw));
                        bq.Add(pq, Occur.SHOULD);
                    }
                }
                else
                {
                    var headShoulds = new BooleanQuery();
                    foreach (var field in fields)
                    {
                        var pq = new PhraseQuery();
                        foreach (var hw in headTokens)
                            pq.Add(new Term(field, hw));
                        headShoulds.Add(pq, Occur.SHOULD);
                    }
                    var prefixShoulds = new BooleanQuery();
                    foreach (var field in fields)
                        prefixShoulds.Add(new PrefixQuery(new Term(field, prefix)), Occur.SHOULD);
                    bq.Add(headShoulds, Occur.MUST);
                    bq.Add(prefixShoulds, Occur.MUST);
                }

                var hits = lease.Searcher.Search(bq, perIndexHits).ScoreDocs;
                foreach (var hit in hits)
                {
                    if (token.IsCancellationRequested || freq.Count >= pool || OverBudget()) break;
                    var doc = lease.Searcher.Doc(hit.Doc);
                    // Filename words are scanned first, then, only when stored content exists, the
                    // text windows that AnchorWindows returns for the head's last raw word.
                    CollectPhraseContinuations(analyzer, Path.GetFileName(doc.Get("path") ?? string.Empty), headTokens, prefix, culture, freq, token);
                    if (doc.GetBinaryValue("content") is null) continue;
                    foreach (var win in AnchorWindows(ReadStoredContent(doc), lastWord, culture))
                    {
                        if (token.IsCancellationRequested || OverBudget()) break;
                        CollectPhraseContinuations(analyzer, win, headTokens, prefix, culture, freq, token);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SuggestPhraseContinuations hata. Index: {Path}", indexPath);
            }
        }

        // Shorter candidates come first, then the more frequent ones, then ordinal order. For
        // example, "ev" seen twice ranks ahead of "evde" seen five times.
        return freq
            .OrderBy(kv => kv.Key.Length)
            .ThenByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(maxTotal)
            .Select(kv => kv.Key)
            .ToList();
    }

    /// <summary>
    /// Adds one count to freq for each place in text where the analyzed tokens end with headTokens
    /// in order and the next token starts with prefix. The count is keyed by that next word's
    /// original spelling, lowercased. For example, heads ["hava","durumu"] and the text "Hava
    /// durumu yarın" count "yarın".
    /// </summary>
    private static void CollectPhraseContinuations(
        Analyzer analyzer,
        string? text,
        List<string> headTokens,
        string prefix,
        CultureInfo culture,
        Dictionary<string, int> freq,
        CancellationToken token)
    {
        if (string.IsNullOrEmpty(text)) return;

        int n = headTokens.Count;
        // A ring buffer of the last n analyzed terms; start always points at the oldest slot.
        var ring = new string[n];
        int filled = 0, start = 0, iter = 0;

        using TextReader reader = new StringReader(text);
        using TokenStream? stream = analyzer.GetTokenStream("content_index", reader);
        var termAtt = stream.AddAttribute<ICharTermAttribute>();
        var offsetAtt = stream.AddAttribute<IOffsetAttribute>();
        stream.Reset();
        while (stream.IncrementToken())
        {
            // Cancellation is checked once every 4096 tokens to keep the per-token loop cheap.
            if ((++iter & 0xFFF) == 0 && token.IsCancellationRequested) break;

            string term = termAtt.ToString();
            // The comparison uses analyzed, folded terms, so the prefix must already be in
            // analyzed form. The candidate itself is taken from the source text and keeps its
            // Turkish letters.
            if (filled == n && term.StartsWith(prefix, StringComparison.Ordinal))
            {
                bool match = true;
                for (int i = 0; i < n; i++)
                {
                    if (!string.Equals(ring[(start + i) % n], headTokens[i], StringComparison.Ordinal))
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    int s = offsetAtt.StartOffset, e = offsetAtt.EndOffset;
                    // Offsets are checked against the text before slicing, so a bad offset skips
                    // the candidate instead of throwing.
                    if (s >= 0 && e > s && e <= text.Length)
                    {
                        string cand = text.Substring(s, e - s).ToLower(culture);
                        freq.TryGetValue(cand, out int c);
                        freq[cand] = c + 1;
                    }
                }
            }
            // Every token enters the ring after the check, so the current token becomes part of
            // the head window for the next one.
            ring[start] = term;
            start = (start + 1) % n;
            if (filled < n) filled++;
        }
        stream.End();
    }

    /// <summary>
    /// Collects indexed terms that start with prefix from the given fields, up to maxScan terms per
    /// field. Each term is scored by its document frequency summed over fields. The full list is
    /// returned, ranked like the phrase suggestions.
    /// </summary>
    private static List<string> CollectPrefixCandidates(
        IndexReader reader,
        string[] fields,
        BytesRef prefixBytes,
        string prefix,
        CancellationToken token,
        int maxScan)
    {
        var freq = new Dictionary<string, int>(StringComparer.Ordinal);
        var allFields = MultiFields.GetFields(reader);
        if (allFields is not null)
        {
            foreach (var field in fields)
            {
                Terms? terms = allFields.GetTerms(field);
                if (terms is null) continue;
                TermsEnum? te = terms.GetEnumerator(null);
                // SeekCeil moves to the first term greater than or equal to the prefix. END means
                // no such term exists in this field.
                if (te.SeekCeil(prefixBytes) == TermsEnum.SeekStatus.END) continue;

                int taken = 0;
                do
                {
                    if (token.IsCancellationRequested) break;
                    BytesRef? t = te.Term;
                    if (t is null) break;
                    string s = t.Utf8ToString();
                    // Terms are sorted, so the first term without the prefix ends the matching
                    // range.
                    if (!s.StartsWith(prefix, StringComparison.Ordinal)) break;
                    // A term present in both fields adds both document frequencies. For example,
                    // "rapor" in 10 content documents and 3 filenames scores 13.
                    freq[s] = (freq.GetValueOrDefault(s)) + te.DocFreq;
                } while (++taken < maxScan && te.MoveNext());
            }
        }

        return freq
            .OrderBy(kv => kv.Key.Length)
            .ThenByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key)
            .ToList();
    }

    private static string NormalizeTermForSuggestion(string input)
    {
        // Only the last whitespace-separated word is normalized. For example, "kırmızı Çiçek"
        // gives "cicek", and blank input gives "".
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        string trimmed = input.TrimEnd();
        int lastBreak = trimmed.LastIndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        string word = lastBreak >= 0 ? trimmed.Substring(lastBreak + 1) : trimmed;
        if (word.Length == 0) return string.Empty;

        try
        {
            using var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, splitDelimiters: false);
            using var reader = new StringReader(word);
            using var stream = analyzer.GetTokenStream("content_index", reader);
            var termAtt = stream.GetAttribute<ICharTermAttribute>();
            stream.Reset();
            // A new analyzer is built on each call, and only its first token is used.
            if (stream.IncrementToken())
            {
                string result = termAtt.ToString();
                stream.End();
                return result;
            }
        }
        catch { }

        // Used when the analyzer yields no token or throws. The listed Turkish letters are
        // replaced before invariant lowercasing, so "---" comes back unchanged and "Işık" becomes
        // "isik".
        return word
            .Replace("İ", "i")
            .Replace("I", "i")
            .Replace("ı", "i")
            .Replace("ğ", "g")
            .Replace("ü", "u")
            .Replace("ş", "s")
            .Replace("ö", "o")
            .Replace("ç", "c")
            .ToLowerInvariant();
    }
}
