/*
 * Runs searches over one or more Lucene indexes and turns the hits into lightweight SearchResult
 * objects, and also reads stored file content and builds term suggestions. SearchAsync runs
 * SearchCore on the thread pool and, if a StaleReaderException escapes, invalidates the searcher
 * caches and retries once. MaterializeResults converts a slice of the ordered hit list through
 * BuildLightResult, and StreamRemainingResults feeds later slices to a callback before releasing
 * the reader and leases it was handed. The _activeSearches counter and the _lastSearchEndTicks
 * timestamp are shared with WaitForSearchIdle, and the three-entry _storedContentCache is shared
 * by the content readers under a Monitor lock.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing;
using Odak.Models;
using System.Buffers;
using System.IO;
using System.Collections.Concurrent;
using System.Text;
using Odak.Localization;

namespace Odak.Indexing;

/// <summary>
/// Lucene indeksleri üzerinde arama, saklanan içerik okuma ve terim önerisi.
/// </summary>
public partial class LuceneIndexService : IIndexService, IDisposable
{
    /// <summary>
    /// Reads path, modification date and size from DocValues when all of them exist for the
    /// document, and otherwise from stored fields. Returns null when no path is found, so callers
    /// skip the hit.
    /// </summary>
    private Odak.Models.SearchResult BuildLightResult(IndexSearcher searcher, int docId, (string Name, string Path) index)
    {
        IList<AtomicReaderContext> leaves = searcher.IndexReader.Leaves;
        // Maps the top-level doc id to its segment. For example, with leaves at DocBase 0 and
        // 1000, docId 1250 falls in the second leaf and gives localDoc 250.
        AtomicReaderContext leaf = leaves[ReaderUtil.SubIndex(docId, leaves)];
        AtomicReader reader = leaf.AtomicReader;
        int localDoc = docId - leaf.DocBase;
        string path = null;
        long modified = 0, size = 0;
        IBits pathBits = reader.GetDocsWithField("path_exact");
        BinaryDocValues pathValues = reader.GetBinaryDocValues("path_exact");
        NumericDocValues modifiedValues = reader.GetNumericDocValues("modified_date");
        NumericDocValues sizeValues = reader.GetNumericDocValues("size");
        // All four DocValues sources must exist and the document must have a path value. If any
        // check fails, the stored-field branch is used instead of mixing the two sources.
        if (pathBits != null && pathValues != null && modifiedValues != null && sizeValues != null
            && pathBits.Get(localDoc))
        {
            BytesRef scratch = new();
            // The BytesRef is filled in place by Get, and only then decoded as UTF-8.
            pathValues.Get(localDoc, scratch);
            path = scratch.Utf8ToString();
            modified = modifiedValues.Get(localDoc);
            size = sizeValues.Get(localDoc);
        }
        else
        {
            // DocValues-olmayan (önceki dizin biçimi) indeksler için geriye dönük uyumluluk yolu.
            DocumentStoredFieldVisitor visitor = new("path_exact", "modified_date", "size");
            reader.Document(localDoc, visitor);
            Document doc = visitor.Document;
            path = doc.Get("path_exact");
            // A missing or unreadable stored number becomes 0. For the date, 0 later turns into
            // DateTime.MinValue.
            modified = ReadStoredInt64(doc, "modified_date") ?? 0;
            size = ReadStoredInt64(doc, "size") ?? 0;
        }
        // A document without a path cannot be shown, so it is dropped rather than returned
        // half-filled.
        if (string.IsNullOrEmpty(path))
            return null;
        string detectedExtension = ReadBinaryDocValue(reader, "actual_extension", localDoc);
        // Extension prefers the detected extension and falls back to the lower-cased path
        // extension only when the detected one is empty. Stored ticks are treated as UTC and
        // converted to local time. If Path.GetDirectoryName returns null, for example for a root
        // path, the path itself is used as the directory.
        SearchResult result = new()
        {
            Path = path,
            FileName = Path.GetFileName(path),
            Extension = detectedExtension.Length > 0
                ? detectedExtension
                : Path.GetExtension(path).ToLowerInvariant(),
            DetectedExtension = detectedExtension,
            IndexName = index.Name,
            IndexPath = index.Path,
            Size = size,
            ModificationDate = modified > 0 ? new DateTime(modified, DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue,
            DirectoryPath = Path.GetDirectoryName(path) ?? path,
            FileType = "",
            FileIcon = null
        };
        // Oluşturma tarihi ve yazar bilgisi DocValues'ta varsa hemen okunur.
        IBits createdBits = reader.GetDocsWithField("created_date");
        // Creation date and authors are filled, and the result marked as metadata-loaded, only
        // when the document has a created_date value. Otherwise these fields keep their defaults.
        if (createdBits != null && createdBits.Get(localDoc))
        {
            long created = reader.GetNumericDocValues("created_date")?.Get(localDoc) ?? 0;
            // A created value of 0 gives a null CreationDate instead of a 0001 date.
            result.CreationDate = created > 0 ? new DateTime(created, DateTimeKind.Utc).ToLocalTime() : null;
            result.Author = ReadBinaryDocValue(reader, "author", localDoc);
            result.LastAuthor = ReadBinaryDocValue(reader, "last_author", localDoc);
            result.MarkMetadataLoaded();
        }
        return result;
    }

    /// <summary>
    /// Sıralanmış isabet listesinin [start, start + count) aralığını sonuç nesnelerine dönüştürür.
    /// </summary>
    private List<SearchResult> MaterializeResults(
        IndexSearcher searcher,
        List<(ScoreDoc Hit, int Tier)> order,
        int start,
        int count,
        Func<int, (string Name, string Path)> locate,
        IReadOnlyList<SearchResult> folders = null)
    {
        // Math.Max keeps the capacity non-negative. The end is clamped to the list size: with 120
        // entries, start 100 and count 50, only indexes 100 to 119 are read.
        List<SearchResult> results = new(Math.Max(0, count));
        int end = Math.Min(order.Count, start + count);
        for (int i = start; i < end; i++)
        {
            (ScoreDoc Hit, int Tier) entry = order[i];
            ScoreDoc hit = entry.Hit;
            // Folder entries are encoded as negative doc ids: -1 is folders[0] and -3 is
            // folders[2]. An index outside the folder list, or a null list, silently drops the
            // entry.
            if (hit.Doc < 0)
            {
                // Negatif doc kimliği klasör sonucunu gösterir.
                int folderIndex = -hit.Doc - 1;
                if (folders != null && folderIndex < folders.Count)
                    results.Add(folders[folderIndex]);
                continue;
            }
            try
            {
                // locate supplies the index name and path that own this top-level doc id.
                SearchResult result = BuildLightResult(searcher, hit.Doc, locate(hit.Doc));
                if (result == null)
                    continue;
                // A tier of 0 leaves the result's own RelevanceTier value untouched.
                if (entry.Tier > 0)
                    result.RelevanceTier = entry.Tier;
                results.Add(result);
            }
            catch (Exception materializeEx) when (!IsStaleReaderError(materializeEx))
            {
                _logger.LogDebug(materializeEx, "Sonuç okunamadı. Doc: {Doc}", hit.Doc);
            }
        }
        return results;
    }

    /// <summary>
    /// İlk sonuçlardan geriye kalanları parti parti okuyup <paramref name="onMore"/> ile iletir;
    /// bitince okuyucuyu ve lease'leri bırakır.
    /// </summary>
    private void StreamRemainingResults(
        IndexSearcher searcher,
        List<(ScoreDoc Hit, int Tier)> order,
        int start,
        Func<int, (string Name, string Path)> locate,
        Action<IReadOnlyList<SearchResult>> onMore,
        List<(string Path, SearcherLease Lease)> leases,
        MultiReader multiReader,
        CancellationToken token,
        IReadOnlyList<SearchResult> folders = null)
    {
        try
        {
            // Walks the rest of the ordered list in steps of NextResultBatch. Each step asks
            // MaterializeResults for one batch, which clamps the last batch to the list end.
            for (int from = start; from < order.Count; from += NextResultBatch)
            {
                if (token.IsCancellationRequested)
                    return;
                List<SearchResult> batch = MaterializeResults(searcher, order, from, NextResultBatch, locate, folders);
                // Checking again after materializing means a batch read after cancellation is
                // never delivered to onMore.
                if (token.IsCancellationRequested)
                    return;
                // Empty batches, for example when every hit in the slice was skipped, are not
                // sent.
                if (batch.Count > 0)
                    onMore(batch);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Arama sonuçlarının devamı yüklenemedi.");
        }
        finally
        {
            // This method owns the multi-reader and the leases once it is called. A failing reader
            // dispose is swallowed so that every lease is still released.
            try { multiReader?.Dispose(); }
            catch { }

            foreach ((string _, SearcherLease lease) in leases)
                lease.Dispose();
        }
    }

    public async Task<LuceneSearchResponse> SearchAsync(
        string query,
        IEnumerable<string> indexPaths,
        int maxResults,
        SearchMatchMode mode = SearchMatchMode.Exact,
        Action<IReadOnlyList<SearchResult>> onMoreResults = null,
        CancellationToken moreResultsToken = default,
        bool searchInContent = true,
        IProgress<SearchProgressInfo> progress = null,
        bool searchFolderNames = true)
    {
        // The paths are materialized once, so both the first attempt and the retry use the same
        // list.
        List<string> paths = indexPaths.ToList();
        // Counting the search as active before it starts makes WaitForSearchIdle hold off during
        // it. The finally block lowers the count and stamps the end time.
        Interlocked.Increment(ref _activeSearches);
        try
        {
            // The first attempt passes true as the last argument and the retry passes false.
            return await Task.Run(() => SearchCore(query, paths, maxResults, mode, searchInContent, searchFolderNames,
                progress, onMoreResults, moreResultsToken, true)).ConfigureAwait(false);
        }
        catch (StaleReaderException staleEx)
        {
            // İndeks dosyalarına erişim koptuysa okuyucular yeniden açılır ve arama bir kez tekrarlanır.
            _logger.LogWarning(staleEx.InnerException, "SearchAsync: İndeks dosyalarına erişim koptu; okuyucular yeniden açılıp arama tekrarlanıyor.");
            // Cached searchers for every requested path are dropped, so the retry opens fresh
            // readers. A second StaleReaderException is not caught and reaches the caller.
            foreach (string path in paths)
                InvalidateSearcherCache(path);
            return await Task.Run(() => SearchCore(query, paths, maxResults, mode, searchInContent, searchFolderNames,
                progress, onMoreResults, moreResultsToken, false)).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _activeSearches);
            Interlocked.Exchange(ref _lastSearchEndTicks, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>
    /// Etkin arama kalmayıp son aramanın üzerinden iki saniye geçene kadar bekler.
    /// İptal edilirse false döner.
    /// </summary>
    private bool WaitForSearchIdle(CancellationToken token)
    {
        // Polls every 300 ms. The indexes count as busy while any search runs or less than two
        // seconds have passed since the last one ended. For example, a search that ended 1.5 s ago
        // forces at least one more wait.
        while (!token.IsCancellationRequested)
        {
            bool busy = Volatile.Read(ref _activeSearches) > 0
                || DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastSearchEndTicks) < TimeSpan.FromSeconds(2).Ticks;
            if (!busy)
                return true;
            try
            {
                // Cancellation makes Delay or Wait throw, and that is reported as false.
                Task.Delay(300, token).Wait(token);
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>Hatanın (veya iç hatalarının) kapatılmış/erişilemeyen bir okuyucudan kaynaklanıp kaynaklanmadığını söyler.</summary>
    private static bool IsStaleReaderError(Exception ex)
    {
        // Follows the InnerException chain for at most eight levels. Only the exact IOException
        // type counts, so subclasses of IOException do not match. An AggregateException is checked
        // recursively through each of its inner exceptions.
        for (int depth = 0; ex != null && depth < 8; ex = ex.InnerException, depth++)
        {
            if (ex is ObjectDisposedException || ex.GetType() == typeof(IOException))
                return true;
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Any(IsStaleReaderError))
                return true;
        }
        return false;
    }

    /// <summary>Türkçe kurallarıyla küçük harfe çevirir ve Türkçe harfleri ASCII karşılıklarına indirger.</summary>
    private static string FoldTr(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;

        StringBuilder sb = new(s.Length);
        foreach (char ch in s)
        {
            char lower = ch switch
            {
                'I' => 'ı',
                'İ' => 'i',
                _ => char.ToLower(ch, _trCulture)
            };
            switch (lower)
            {
                case 'ı':
                    sb.Append('i');
                    continue;
                case 'ğ':
                    sb.Append('g');
                    continue;
                case 'ü':
                    sb.Append('u');
                    continue;
                case 'ş':
                    sb.Append('s');
                    continue;
                case 'ö':
                    sb.Append('o');
                    continue;
                case 'ç':
                    sb.Append('c');
                    continue;
            }
            // Characters outside the six folded letters are kept in their Turkish-culture
            // lower-case form.
            sb.Append(lower);
        }
        return sb.ToString();
    }

    private static HashSet<int> MatchingDocs(IndexSearcher searcher, Query query, Filter filter, int max)
    {
        // Only the top max hits, at least one, end up in the set, so matching documents ranked
        // beyond max are missing from it.
        return searcher.Search(new FilteredQuery(query, filter), Math.Max(1, max)).ScoreDocs
            .Select(s => s.Doc)
            .ToHashSet();
    }

    private static PhraseQuery BuildPhrase(string field, List<string> tokens)
    {
        // Terms are added in order at consecutive positions, so the phrase matches only when the
        // tokens appear adjacent.
        PhraseQuery phrase = new();
        foreach (string token in tokens)
            phrase.Add(new Term(field, token));
        return phrase;
    }

    /// <summary>
    /// With one field this returns a plain TermQuery. With several fields each clause is SHOULD, so
    /// a match in any one field is enough; the two builders below follow the same pattern.
    /// </summary>
    private static Query BuildMultiFieldTermQuery(string[] fields, string token)
    {
        if (fields.Length == 1)
            return new TermQuery(new Term(fields[0], token));

        BooleanQuery combined = new();
        foreach (string field in fields)
            combined.Add(new TermQuery(new Term(field, token)), Occur.SHOULD);
        return combined;
    }

    private static Query BuildMultiFieldPrefixQuery(string[] fields, string token)
    {
        if (fields.Length == 1)
            return new PrefixQuery(new Term(fields[0], token));

        BooleanQuery combined = new();
        foreach (string field in fields)
            combined.Add(new PrefixQuery(new Term(field, token)), Occur.SHOULD);
        return combined;
    }

    private static Query BuildMultiFieldPhraseQuery(string[] fields, List<string> tokens)
    {
        if (fields.Length == 1)
            return BuildPhrase(fields[0], tokens);

        BooleanQuery combined = new();
        foreach (string field in fields)
            combined.Add(BuildPhrase(field, tokens), Occur.SHOULD);
        return combined;
    }

    /// <summary>Metni verilen analizörle alan için terimlere ayırır.</summary>
    private static List<string> AnalyzeTokens(Analyzer analyzer, string field, string text)
    {
        List<string> tokens = new();
        using TokenStream stream = analyzer.GetTokenStream(field, new StringReader(text));
        // The TokenStream contract requires Reset before IncrementToken and End after the last
        // token. The using statement disposes the stream afterwards.
        ICharTermAttribute term = stream.AddAttribute<ICharTermAttribute>();
        stream.Reset();
        while (stream.IncrementToken())
            tokens.Add(term.ToString());
        stream.End();
        return tokens;
    }

    /// <summary>Ham sorgudan sıralama için kullanılacak düz kelimeleri çıkarır: operatörler,
    /// olumsuzlanan terimler, metin dışı alanlar ve aralıklar atlanır; joker, bulanıklık ve
    /// gruplama işaretleri temizlenir, kelimeler <see cref="FoldTr"/> ile katlanır.</summary>
    private static string[] ExtractTierWords(string rawQuery)
{
    // For example, `Rapor AND -taslak [1 TO 5] Yıllık~2*` gives ["rapor", "yillik"]: AND is
    // skipped, -taslak is negated, the range is skipped across three tokens, and ~2 and * are
    // stripped.
    if (string.IsNullOrWhiteSpace(rawQuery))
        return [];

    string[] tokens = rawQuery.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
    List<string> words = new();

    // NOT / ! sonrasındaki terim olumsuzlanır.
    bool negateNext = false;
    // Açık kalan aralık ([a TO z]) veya olumsuzlanan grup kapanana kadar terimler atlanır.
    bool rangeOpen = false;
    // Open-parenthesis count minus close-parenthesis count of a negated group. For example, "-(a"
    // sets it to 1, and "b)" brings it back to 0.
    int groupDepth = 0;

    foreach (string raw in tokens)
    {
        string token = raw;

        // Every token up to and including the one that holds ] or } belongs to the range and is
        // skipped.
        if (rangeOpen)
        {
            if (token.Contains(']') || token.Contains('}'))
                rangeOpen = false;
            continue;
        }

        if (groupDepth > 0)
        {
            // Tokens inside a negated group are skipped until its parentheses balance again.
            groupDepth += CountChar(token, '(') - CountChar(token, ')');
            continue;
        }

        // Bool operatörleri kelime sayılmaz.
        if (token == "AND" || token == "OR" || token == "&&" || token == "||" || token == "TO")
            continue;

        if (token == "NOT" || token == "!")
        {
            negateNext = true;
            continue;
        }

        // Olumsuzlanan terimler sıralamaya katılmaz.
        if (negateNext || token.StartsWith('-') || token.StartsWith('!'))
        {
            negateNext = false;
            // Math.Max keeps a token such as "-a)" from pushing the depth below zero.
            groupDepth = Math.Max(0, CountChar(token, '(') - CountChar(token, ')'));
            if (OpensRange(token))
                rangeOpen = true;
            continue;
        }

        // Alan niteleyicisini çıkar: title:rapor → rapor
        int colon = token.IndexOf(':');
        if (colon >= 0)
        {
            // Leading ( and + are removed, so "+(title:rapor" is checked under the field name
            // "title".
            string fieldName = token.Substring(0, colon).TrimStart('(', '+');
            token = token.Substring(colon + 1);
            // Metin dışı alanlar (boyut, tarih vb.) atlanır.
            if (NonTextFields.Contains(fieldName))
            {
                // A range on a non-text field, such as "size:[1", switches range skipping on for
                // the tokens that follow.
                if (OpensRange(token))
                    rangeOpen = true;
                continue;
            }
        }

        // [a TO z] / {a TO z} aralıkları kelime değildir.
        if (token.StartsWith('[') || token.StartsWith('{'))
        {
            if (OpensRange(token))
                rangeOpen = true;
            continue;
        }

        StringBuilder sb = new(token.Length);
        for (int i = 0; i < token.Length; i++)
        {
            char ch = token[i];
            // A backslash keeps the next character literally. A trailing lone backslash is
            // dropped.
            if (ch == '\\')
            {
                if (i + 1 < token.Length)
                    sb.Append(token[++i]);
                continue;
            }
            if (ch == '~')
            {
                // Fuzzy or proximity suffixes are removed with their digits. The final i-- offsets
                // the loop's own increment, so "abc~2d" keeps "abcd".
                i++;
                while (i < token.Length && char.IsDigit(token[i]))
                    i++;
                i--;
                continue;
            }
            // Quote, grouping, wildcard, required and boost marks are dropped; everything else is
            // kept.
            if (ch == '"' || ch == '(' || ch == ')' || ch == '*' ||
                ch == '+' || ch == '?' || ch == '^')
                continue;
            sb.Append(ch);
        }

        string word = sb.ToString().Trim();
        if (word.Length > 0)
            words.Add(FoldTr(word));
    }

    // Duplicates are removed after folding, so "Rapor" and "rapor" count as one word.
    return words.Distinct().ToArray();
}
    /// <summary>Bir dizgide karakterin kaç kez geçtiğini sayar.</summary>
    private static int CountChar(string s, char c)
    {
        int n = 0;
        foreach (char ch in s)
            if (ch == c)
                n++;
        return n;
    }

    /// <summary>Terim bir aralık açıp aynı terimde kapatmıyorsa true döner.</summary>
    private static bool OpensRange(string t) =>
        (t.IndexOf('[') >= 0 || t.IndexOf('{') >= 0) &&
        t.IndexOf(']') < 0 && t.IndexOf('}') < 0;
/// <summary>
/// Keeps a most-recently-used list of at most three lookups, keyed by physical index path plus file
/// path. An entry is reused only if it came from the same reader as the lease, so results from a
/// reopened reader replace it. Lookups that found nothing are cached too, with found set to false.
/// </summary>
private string ReadStoredContentCached(SearcherLease lease, string physicalPath, string filePath, out bool found)
    {
        string key = physicalPath + "|" + filePath;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(_storedContentCache, ref lockTaken);
            for (LinkedListNode<StoredContentEntry> node = _storedContentCache.First; node != null; node = node.Next)
            {
                if (!(node.Value.Key == key) || !(node.Value.Reader == lease.Reader))
                    continue;
                // A hit moves its node to the front, so the least recently used entry is always
                // the last one.
                _storedContentCache.Remove(node);
                _storedContentCache.AddFirst(node);
                found = node.Value.Found;
                return node.Value.Content;
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(_storedContentCache);
        }

        // The search runs outside the lock, so two threads missing on the same key may both
        // search. The later insert then replaces the earlier one.
        ScoreDoc[] hits = lease.Searcher.Search(new TermQuery(new Term("path_exact", filePath)), 1).ScoreDocs;
        string content = null;
        // found only means the path is in the index. content stays null when the document has no
        // stored content field.
        found = hits.Length != 0;
        if (found)
        {
            Document storedDoc = lease.Searcher.Doc(hits[0].Doc);
            if (storedDoc.GetBinaryValue("content") != null)
                content = ReadStoredContent(storedDoc);
        }

        lockTaken = false;
        try
        {
            Monitor.Enter(_storedContentCache, ref lockTaken);
            for (LinkedListNode<StoredContentEntry> node = _storedContentCache.First; node != null; node = node.Next)
            {
                // Matching is by key alone, so an entry left from an older reader is replaced
                // instead of duplicated.
                if (node.Value.Key == key)
                {
                    _storedContentCache.Remove(node);
                    break;
                }
            }

            _storedContentCache.AddFirst(new StoredContentEntry(key, lease.Reader, found, content));
            // Trimming from the tail evicts the least recently used entries.
            while (_storedContentCache.Count > 3)
                _storedContentCache.RemoveLast();
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(_storedContentCache);
        }

        return content;
    }

    /// <summary>
    /// Dosyanın indekste saklanan içeriğini okur; bulunamazsa veya hata olursa null döner.
    /// </summary>
    public async Task<string> GetStoredContentAsync(string indexPath, string filePath)
    {
        return await Task.Run(() =>
        {
            try
            {
    			string targetPhysical = ResolvePhysicalIndexPathFor(indexPath, filePath);
                using SearcherLease lease = AcquireSearcher(targetPhysical);
                // found is discarded, so a missing document and a document without stored content
                // both give null.
                return ReadStoredContentCached(lease, targetPhysical, filePath, out _);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GetStoredContentAsync: {FilePath}", filePath);
                return null;
            }
        });
    }

    /// <summary>
    /// Birçok dosyanın saklanan içeriğini tek bir arka plan görevinde okur; dosyalar fiziksel
    /// indekse göre gruplanır ve her biri için <paramref name="onContent"/> çağrılır.
    /// </summary>
    public Task ForEachStoredContentAsync(
        string indexPath,
        IReadOnlyList<string> filePaths,
        Action<string, string> onContent,
        CancellationToken token)
    {
        return Task.Run(() =>
        {
            // Dosyalar fiziksel indeks yoluna göre gruplanır; yolu çözülemeyenler null içerikle bildirilir.
            Dictionary<string, List<string>> groups = new(StringComparer.OrdinalIgnoreCase);
            // Groups files by physical index, ignoring case, so each index is opened once. A file
            // whose index path cannot be resolved is reported with null content right away.
            foreach (string filePath in filePaths)
            {
                string physical;
                try { physical = ResolvePhysicalIndexPathFor(indexPath, filePath); }
                catch { onContent(filePath, null); continue; }
                if (!groups.TryGetValue(physical, out List<string> list))
                    groups[physical] = list = new List<string>();
                list.Add(filePath);
            }

            foreach ((string physical, List<string> paths) in groups)
            {
                // On cancellation the task ends, and the remaining files get no callback at all.
                if (token.IsCancellationRequested)
                    return;
                using SearcherLease lease = AcquireSearcher(physical);
                foreach (string filePath in paths)
                {
                    if (token.IsCancellationRequested)
                        return;
                    string content = null;
                    try
                    {
                        ScoreDoc[] hits = lease.Searcher.Search(
                            new TermQuery(new Term("path_exact", filePath)), 1).ScoreDocs;
                        if (hits.Length > 0)
                        {
                            Document storedDoc = lease.Searcher.Doc(hits[0].Doc);
                            if (storedDoc.GetBinaryValue("content") != null)
                                content = ReadStoredContent(storedDoc);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Saklı içerik okunamadı: {Path}", filePath);
                    }
                    // Every file that is reached gets exactly one callback. Its content is null
                    // when it is not indexed, has no stored content, or the read failed.
                    onContent(filePath, content);
                }
            }
        });
    }

    /// <summary>Dosyanın indekslenmiş içeriğini önizleme için okur; dosya indekste yoksa,
    /// içerik saklanmamışsa veya hata olursa yerelleştirilmiş bir bilgi metni döner.</summary>
    public async Task<string> GetContentByPathAsync(string indexPath, string filePath)
    {
        return await Task.Run(() =>
        {
            try
            {
				string targetPhysical = ResolvePhysicalIndexPathFor(indexPath, filePath);
                using SearcherLease lease = AcquireSearcher(targetPhysical);
                bool cacheFound;
                // cacheFound separates "not in the index" from "indexed but with no stored
                // content", and each case gets its own localized message.
                string content = ReadStoredContentCached(lease, targetPhysical, filePath, out cacheFound);
                if (!cacheFound)
                    return Loc.T("Lucene_ContentNotInIndex");
                return content ?? Loc.T("Lucene_ContentNotStored");
            }
            catch (IndexNotFoundException)
            {
                // A missing index directory gets its own message instead of the generic load-error
                // text.
                return Loc.T("Lucene_ContentIndexMissing");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GetContentByPathAsync: {FilePath}", filePath);
                return Loc.F("Lucene_ContentLoadErrorFormat", ex.Message);
            }
        });
    }



    /// <summary>
    /// Yazılan öneke göre indeksteki terimlerden öneriler üretir: son parça harf/rakam dışı
    /// karakter içeriyorsa ham terimlerden, önünde kelimeler varsa ifade devamından, aksi
    /// halde content_index ve filename alanlarındaki önek eşleşmelerinden.
    /// </summary>
    public async Task<List<string>> SuggestTermsAsync(
        string prefix,
        IReadOnlyList<string> indexPaths,
        int maxPerIndex,
        int maxTotal,
        CancellationToken token)
    {
        // One empty list is shared by the early exits that return it.
        List<string> empty = new();
        if (string.IsNullOrWhiteSpace(prefix))
            return empty;

        if (indexPaths is not { Count: > 0 })
            return empty;

        // Önek boşlukla bitiyorsa bir sonraki kelime öneriliyor.
        bool nextWord = char.IsWhiteSpace(prefix[^1]);
        string trimmed = prefix.Trim();

        // Son parça harf/rakam dışı karakter içeriyorsa (yol, uzantı vb.) önce ham terimler denenir.
        if (!nextWord)
        {
            int rawSpace = trimmed.LastIndexOfAny([' ', '\t', '\r', '\n']);
            string rawLast = rawSpace >= 0 ? trimmed[(rawSpace + 1)..] : trimmed;
            // For example, "rapor.pd" has a non-letter character and at least two characters, so
            // raw index tokens are tried first. If that finds nothing and the search was not
            // cancelled, the normal path runs as well.
            if (rawLast.Length >= 2 &&
                rawLast.Any(c => !char.IsLetterOrDigit(c)))
            {
                string rawHead = rawSpace >= 0 ? trimmed[..rawSpace].TrimEnd() : string.Empty;
                List<string> byRaw = await Task.Run(() =>
                    SuggestRawTokens(indexPaths, rawHead, rawLast, maxTotal, token)).ConfigureAwait(false);
                if (byRaw.Count > 0 || token.IsCancellationRequested)
                    return byRaw;
            }
        }

        string normalized;
        string head;
        if (nextWord)
        {
            normalized = string.Empty;
            head = trimmed;
        }
        else
        {
            // The whole trimmed input is normalized, not only its last word. head keeps the words
            // before the last whitespace.
            normalized = NormalizeTermForSuggestion(trimmed);
            int lastSpace = trimmed.LastIndexOfAny([' ', '\t', '\r', '\n']);
            head = lastSpace >= 0 ? trimmed[..lastSpace].TrimEnd() : string.Empty;

            if (normalized.Length == 0)
                return [];
            // A single normalized character is accepted only when earlier words exist, as a phrase
            // continuation.
            if (normalized.Length < 2 && head.Length == 0)
                return [];
        }

        // Önceki kelimeler analizörden geçirilir; terim kalmazsa ifade devamı aranmaz.
        List<string> headTokens = [];
        if (head.Length > 0)
        {
            using (var an = new TurkishAnalyzer(LuceneVersion.LUCENE_48, false))
            {
                headTokens = AnalyzeTokens(an, "content_index", head);

                // If the earlier words analyze to no terms, head is cleared, and the last word
                // falls back to plain prefix completion.
                if (headTokens.Count == 0)
                    head = string.Empty;
            }
        }

        // Önceki kelimeler varsa öneriler ifadenin devamından üretilir.
        if (headTokens.Count > 0)
        {
            return await Task.Run(() =>
                SuggestPhraseContinuations(indexPaths, head, headTokens, normalized, maxTotal, token)).ConfigureAwait(false);
        }

        // Next-word mode without usable earlier words, or a prefix shorter than two characters,
        // has nothing to complete.
        if (nextWord || normalized.Length < 2)
            return empty;

        // Tüm indeks parçalarında önekle başlayan terimlerin frekansları toplanır;
        // kısa olan, sonra sık geçen terim önce gelir.
        return await Task.Run(() =>
        {
            // A concurrent dictionary is used because the index parts add frequencies in parallel.
            ConcurrentDictionary<string, long> aggregated = new(StringComparer.Ordinal);
            BytesRef prefixBytes = new(normalized);
            string[] fieldsToScan = ["content_index", "filename"];

            // Each index path is expanded into its parts, and every part is scanned on its own.
            List<string> partsTodo = indexPaths.SelectMany(GetPartsForSearch).ToList();
            try
            {
                // At most eight parts are scanned at once. Inside a part, cancellation is ignored
                // and other errors are logged, so one bad part does not stop the rest.
                Parallel.ForEach(partsTodo,
                    new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = token },
                    part =>
                    {
                        try
                        {
                            using var lease = AcquireSearcher(part);
                            IndexReader reader = lease.Reader;
                            AddPrefixFrequencies(reader, fieldsToScan, prefixBytes, token, aggregated);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "SuggestTermsAsync hata. Index: {Path}", part);
                        }
                    });
            }
            catch (OperationCanceledException)
            {
                // If the whole loop is cancelled, an empty list is returned instead of partial
                // counts.
                return new List<string>();
            }

            // Orders by length, then by total frequency descending, then ordinally. For {rapor:40,
            // rapid:90, raporlar:200} the result is rapid, rapor, raporlar.
            return aggregated
                .OrderBy(kv => kv.Key.Length)
                .ThenByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(maxTotal)
                .Select(kv => kv.Key)
                .ToList();
        }).ConfigureAwait(false);
    }

}
