/*
 * Turns the user's search text into Lucene queries and supports ranking, folder search and
 * suggestions. QueryTokens splits text into plain tokens and whole clauses. BuildMainQuery keeps
 * clauses intact, rewrites plain words for the match mode through BuildWordClause, parses the
 * result with TurkishQueryParser and wraps it with extension filters; BuildOperatorQuery does the
 * same for operator queries. PrioritizeFileNameHits reorders ranked hits and BuildFolderCatalog
 * sums folders into an in-memory index. The suggestion methods gather candidate words within time
 * budgets from leased searchers that are always disposed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Models;

namespace Odak.Indexing;

public partial class LuceneIndexService
{
    /// <summary>
    /// This matches a standalone AND, OR, NOT, &amp;&amp; or || word, or a +, - or ! at the start
    /// of a word followed by a non-space. So "a AND b" and "-pdf" match, but "a-b" does not.
    /// </summary>
    private static readonly Regex BooleanOperatorRegex =
        new(@"(^|\s)(AND|OR|NOT|&&|\|\|)(\s|$)|(^|\s)[+\-!][^\s]", RegexOptions.Compiled);

    // Alan nitelikli terim (ör. path:rapor, size:[1 TO 5]); "C:\belgeler" gibi yollar alan sayılmaz.
    private static readonly Regex FieldSyntaxRegex =
        new(@"(^|[\s(+\-!])(filename|content_index|path|extension|actual_extension|size|modified_date):", RegexOptions.Compiled);

    // Her modda bütün olarak ayrıştırıcıya giden yan tümce: alan nitelikli terim (değeri aralık,
    // ifade, parantezli grup ya da kelime; "-ext:pdf" dışlama dahil), aralık, güçlendirilmiş ifade
    // ("…"^4) ya da kendi ~ işaretini taşıyan kelime.
    private static readonly Regex WholeClauseRegex = new(
        @"(?<![^\s(])[+\-!]?(?:(?:filename|content_index|path|extension|actual_extension|size|modified_date|ext):(?:[\[{][^\]}]*[\]}]|""[^""]*""(?:[\^~][\d.]+)?|\([^()]*\)|[^\s()""]+)|[\[{][^\]}]*[\]}]|""[^""]*""[\^~][\d.]+|[^\s()""\[\]{}]+~[\d.]*)(?![^\s)])",
        RegexOptions.Compiled);

    // Dışlanan uzantı ("-ext:pdf"); ExtFilterRegex yalnız istenen uzantıları okur.
    private static readonly Regex ExcludedExtRegex =
        new(@"(?<!\S)-ext:\.?([A-Za-z0-9]{1,10})(?!\S)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Sorgunun belirteçleri (QueryTokenRegex); WholeClauseRegex'e uyan yan tümce tek belirteç olarak
    /// gelir (Whole), çünkü QueryTokenRegex bir aralığı üç belirtece böler.
    /// </summary>
    private static IEnumerable<(string Token, bool Whole)> QueryTokens(string query)
    {
        // Plain stretches and clauses alternate in text order, and at marks the end of the last
        // clause. For "a size:[1 TO 5] b", the tokens of "a " come first, then the clause marked
        // whole, then the tokens of " b".
        int at = 0;
        foreach (Match clause in WholeClauseRegex.Matches(query))
        {
            foreach (Match m in QueryTokenRegex.Matches(query[at..clause.Index])) yield return (m.Value, false);
            yield return (clause.Value, true);
            at = clause.Index + clause.Length;
        }
        foreach (Match m in QueryTokenRegex.Matches(query[at..])) yield return (m.Value, false);
    }

    /// <summary>Sorguda mantıksal işleç (AND, OR, NOT, +, -, !) var mı?</summary>
    private static bool HasBooleanOperator(string query)
        => !string.IsNullOrWhiteSpace(query) && BooleanOperatorRegex.IsMatch(query);

    /// <summary>
    /// İşleçli sorguyu ayrıştırıcı sözdizimine çevirir: işleçler, parantezler ve alan nitelikli
    /// terimler korunur; düz kelimeler ad/içerik/yol kümesine açılır.
    /// </summary>
    private static string BuildOperatorQuery(string query)
    {
        var sb = new StringBuilder();
        foreach (var (token, whole) in QueryTokens(query))
        {
            if (sb.Length > 0) sb.Append(' ');
            // Whole clauses, operators, parentheses and field terms pass through untouched, and
            // all tokens are joined by single spaces.
            if (whole || token is "AND" or "OR" or "NOT" or "&&" or "||" or "(" or ")" || FieldSyntaxRegex.IsMatch(token))
            {
                sb.Append(token);
                continue;
            }
            // A leading +, - or ! is split off and kept in front of the expanded clause. A lone
            // sign has no word and is copied as it is, and quoted phrases are passed on unescaped.
            var prefix = token[0] is '+' or '-' or '!' ? token.Substring(0, 1) : string.Empty;
            var word = token.Substring(prefix.Length);
            if (word.Length == 0) { sb.Append(token); continue; }
            sb.Append(prefix).Append(BuildWordClause(word.StartsWith('"') ? word : EscapeWord(word), true, true));
        }
        return sb.ToString();
    }

    // Joker karakterler (*, ?) korunur; diğer sözdizimi karakterleri kaçışlanır.
    private static string EscapeWord(string word)
    {
        var sb = new StringBuilder(word.Length);
        foreach (var c in word)
        {
            // The backslash itself is in the list. So a+b* gains a backslash before the plus only,
            // and the wildcard stays active.
            if (c != '*' && c != '?' && "\\+-!():^[]\"{}~/|&".IndexOf(c) >= 0) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Aramanın Lucene sorgusu. Kesin modda kelimeler olduğu gibi, esnek modda önek olarak,
    /// bulanık modda yakın yazımlarla aranır; tüm kelimeler eşleşmelidir. Alan nitelikli terim,
    /// aralık ve güçlendirilmiş ifade her modda olduğu gibi kalır. <paramref name="folders"/>
    /// klasör kataloğu içindir (yalnız ad). Uzantı süzgeçleri ayrıca zorunlu koşul, dışlanan
    /// uzantılar ("-ext:pdf") yasak koşul olarak eklenir.
    /// </summary>
    private static Query BuildMainQuery(string query, List<string> extFilters, SearchMatchMode mode, Analyzer analyzer, bool includeContent, bool folders)
    {
        // Folder searches and name-only searches use just filename; otherwise words may match
        // filename, content_index or path.
        var fields = folders || !includeContent ? new[] { "filename" } : new[] { "filename", "content_index", "path" };
        var parser = new TurkishQueryParser(LuceneVersion.LUCENE_48, fields, analyzer);
        var excluded = new List<string>();
        // Excluded extensions are cut out of the text first and kept lowercased with a leading
        // dot, so -ext:PDF adds .pdf.
        query = ExcludedExtRegex.Replace(query ?? string.Empty, m =>
        {
            excluded.Add("." + m.Groups[1].Value.ToLowerInvariant());
            return " ";
        });
        Query? main = null;
        if (!string.IsNullOrWhiteSpace(query))
        {
            string text;
            // In exact mode, text with operators or field syntax goes to the parser unchanged,
            // apart from the removed exclusions.
            if (mode == SearchMatchMode.Exact && (HasBooleanOperator(query) || FieldSyntaxRegex.IsMatch(query)))
            {
                text = query;
            }
            else
            {
                var clauses = new List<string>();
                var boosts = new List<string>();
                foreach (var (token, whole) in QueryTokens(query))
                {
                    // Güçlendirilmiş ifade sıralamayı belirler ("a b"^4 OR (a AND b)); işleçler bu
                    // modlarda okunmadığından isteğe bağlı kalır, kelimeler yine zorunludur.
                    if (whole)
                    {
                        (token.StartsWith('"') ? boosts : clauses).Add(token);
                        continue;
                    }
                    // Outside exact operator queries, operators and parentheses are ignored.
                    if (token is "(" or ")" or "AND" or "OR" or "NOT" or "&&" or "||") continue;
                    if (token.StartsWith('"'))
                    {
                        // A quoted token longer than two characters, so not an empty pair of
                        // quotes, becomes a phrase clause.
                        if (token.Length > 2) clauses.Add(BuildWordClause(token, includeContent && !folders, includeContent && !folders));
                        continue;
                    }
                    // The leading sign is stripped here, so -x becomes a required x.
                    var word = EscapeWord(token.TrimStart('+', '-', '!'));
                    if (word.Length == 0) continue;
                    // Flexible turns rap into rap*, and fuzzy turns rapor into rapor~ unless it
                    // holds a wildcard; exact keeps the word.
                    var term = mode switch
                    {
                        SearchMatchMode.Flexible => word.EndsWith('*') ? word : word + "*",
                        SearchMatchMode.Fuzzy => word.Contains('*') || word.Contains('?') ? word : word + "~",
                        _ => word,
                    };
                    clauses.Add(BuildWordClause(term, includeContent && !folders, includeContent && !folders));
                }
                // AND makes every clause required. With boosted phrases, the required part becomes
                // one MUST clause and each phrase an optional SHOULD, so phrases only lift the
                // score; text made only of phrases gives only SHOULD clauses.
                text = string.Join(" AND ", clauses);
                if (boosts.Count > 0)
                {
                    var boosted = new BooleanQuery();
                    if (text.Length > 0) boosted.Add(parser.Parse(text), Occur.MUST);
                    foreach (var phrase in boosts) boosted.Add(parser.Parse(phrase), Occur.SHOULD);
                    main = boosted;
                }
            }
            if (main == null && text.Length > 0) main = parser.Parse(text);
        }
        // Yalnız yasak koşullu sorgu hiçbir belgeyi bulmaz; yasaklanmayan her belge eşleşsin.
        if (main is BooleanQuery only && only.Clauses.Count > 0 && only.Clauses.All(c => c.IsProhibited))
            only.Add(new MatchAllDocsQuery(), Occur.MUST);

        // Without filters or exclusions, main is returned. If the text had no terms, an empty
        // BooleanQuery is returned instead, and it matches nothing.
        if ((extFilters == null || extFilters.Count == 0) && excluded.Count == 0) return main ?? new BooleanQuery();
        var extQuery = new BooleanQuery();
        // Each requested extension may match either extension or actual_extension; values are used
        // exactly as given.
        foreach (var ext in extFilters ?? new List<string>())
        {
            extQuery.Add(new TermQuery(new Term("extension", ext)), Occur.SHOULD);
            extQuery.Add(new TermQuery(new Term("actual_extension", ext)), Occur.SHOULD);
        }
        var combined = new BooleanQuery();
        // With only an extension filter every document of those types matches.
        combined.Add(main ?? new MatchAllDocsQuery(), Occur.MUST);
        if (extQuery.Clauses.Count > 0) combined.Add(extQuery, Occur.MUST);
        // An excluded type is barred in both fields. A query of just -ext:pdf therefore gives
        // every document except those marked .pdf in either field.
        foreach (var ext in excluded)
        {
            combined.Add(new TermQuery(new Term("extension", ext)), Occur.MUST_NOT);
            combined.Add(new TermQuery(new Term("actual_extension", ext)), Occur.MUST_NOT);
        }
        return combined;
    }

    /// <summary>
    /// Dosya adıyla eşleşen isabetleri öne alır (kendi derece sırasıyla); ana sorgunun ilk
    /// sonuçlarına girmemiş ad isabetleri de eklenir. Liste en çok <paramref name="maxResults"/> olur.
    /// </summary>
    private static List<(ScoreDoc Hit, int Tier)> PrioritizeFileNameHits(IndexSearcher searcher, Analyzer analyzer, Query nameQuery,
        List<(ScoreDoc Hit, int Tier)> order, string[] tierWords, bool includeContent, int maxResults, out int nameHitCount)
    {
        // Name hits are limited to maxResults, at least one. With maxResults 3, order A, B, C and
        // name hits C, D, front holds C and then D ranked by OrderHitsByTier. After the stable
        // tier sort and trimming, the result is C, D, A when both tiers are equal, with
        // nameHitCount 2.
        var nameHits = searcher.Search(nameQuery, Math.Max(1, maxResults)).ScoreDocs;
        var nameDocs = new HashSet<int>(nameHits.Select(h => h.Doc));
        // Hits already in order keep their relative sequence at the front.
        var front = order.Where(o => nameDocs.Contains(o.Hit.Doc)).ToList();
        var inOrder = new HashSet<int>(order.Select(o => o.Hit.Doc));
        var missing = nameHits.Where(h => !inOrder.Contains(h.Doc)).ToArray();
        if (missing.Length > 0)
        {
            front.AddRange(OrderHitsByTier(searcher, analyzer, missing, tierWords, false, null));
            front = front.OrderBy(x => x.Tier).ToList();
        }
        nameHitCount = front.Count;
        var result = front.Concat(order.Where(o => !nameDocs.Contains(o.Hit.Doc))).ToList();
        if (result.Count > maxResults) result.RemoveRange(maxResults, result.Count - maxResults);
        nameHitCount = Math.Min(nameHitCount, result.Count);
        return result;
    }

    /// <summary>Parçalardaki klasörleri (doğrudan içerdikleri dosya sayısı, boyut, en yeni tarih) bellekte bir katalog indeksine yazar.</summary>
    private FolderCatalog BuildFolderCatalog(string indexPath, IReadOnlyList<DirectoryReader> partReaders, string key)
    {
        // Per-part aggregates are merged by folder path ignoring case. Counts and sizes add up and
        // the newest tick wins, so 3 files in one part and 2 in another give 5.
        var all = new Dictionary<string, FolderAggregate>(StringComparer.OrdinalIgnoreCase);
        foreach (var reader in partReaders)
        {
            foreach (var (dir, agg) in CollectPartDirectories(reader))
            {
                if (!all.TryGetValue(dir, out var f)) all[dir] = f = new FolderAggregate();
                f.Count += agg.Count;
                f.Size += agg.Size;
                if (agg.MaxTicks > f.MaxTicks) f.MaxTicks = agg.MaxTicks;
            }
        }
        var ram = new RAMDirectory();
        using (var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true))
        using (var writer = new IndexWriter(ram, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)))
        {
            foreach (var (dir, f) in all)
            {
                // Trailing separators are trimmed, so a folder path ending in a separator still
                // yields its last name; a drive root has no name and is skipped. Only the name is
                // searchable, while path, newest tick, size and count are only stored.
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
                if (string.IsNullOrEmpty(name)) continue;
                writer.AddDocument(new Document
                {
                    new TextField("filename", name, Field.Store.NO),
                    new StoredField(FolderPathField, dir),
                    new StoredField(FolderTicksField, f.MaxTicks),
                    new StoredField(FolderSizeField, f.Size),
                    new StoredField(FolderCountField, (long)f.Count),
                });
            }
            writer.Commit();
        }
        _logger.LogDebug("Klasör kataloğu: {Count} klasör. {Path}", all.Count, indexPath);
        // The writer is disposed after the commit, and the reader opened on the in-memory
        // directory goes to the FolderCatalog.
        return new FolderCatalog(key, DirectoryReader.Open(ram));
    }

    /// <summary>Okuyucudaki terimlerden önekle başlayanların doküman sıklıklarını ortak sözlüğe ekler.</summary>
    private static void AddPrefixFrequencies(IndexReader reader, string[] fields, BytesRef prefixBytes, CancellationToken token,
        ConcurrentDictionary<string, long> aggregated)
    {
        var prefix = prefixBytes.Utf8ToString();
        var allFields = MultiFields.GetFields(reader);
        if (allFields == null) return;
        foreach (var field in fields)
        {
            var terms = allFields.GetTerms(field);
            if (terms == null) continue;
            var te = terms.GetEnumerator(null);
            // SeekCeil finds the first term at or after the prefix. Terms are then read while they
            // still start with it, up to 2000 per field.
            if (te.SeekCeil(prefixBytes) == TermsEnum.SeekStatus.END) continue;
            int taken = 0;
            do
            {
                // Cancellation ends the current field's scan early; later fields still seek but
                // read nothing.
                if (token.IsCancellationRequested) break;
                var t = te.Term;
                if (t == null) break;
                var s = t.Utf8ToString();
                if (!s.StartsWith(prefix, StringComparison.Ordinal)) break;
                long df = te.DocFreq;
                // Frequencies add up across fields and readers, so 3 in filename and 5 in
                // content_index give 8. AddOrUpdate lets several callers share the dictionary.
                aggregated.AddOrUpdate(s, df, (_, v) => v + df);
            } while (++taken < 2000 && te.MoveNext());
        }
    }

    /// <summary>
    /// Harf/rakam dışı karakter içeren son parça (yol, uzantı, kod) için terim sözlüğünden öneriler;
    /// önceki kelimeler öneriye eklenmez. Süre bütçesi aşılırsa o ana kadar bulunanlar döner.
    /// </summary>
    private List<string> SuggestRawTokens(IReadOnlyList<string> indexPaths, string rawHead, string rawLast, int maxTotal, CancellationToken token)
    {
        var last = FoldTr(rawLast.Trim().TrimEnd(RawTrailingTrim).Trim(RawWordStops));
        // Fewer than two characters after folding and trimming give no suggestions.
        if (last.Length < 2) return new List<string>();
        var budget = System.Diagnostics.Stopwatch.StartNew();
        var leases = new List<SearcherLease>();
        try
        {
            foreach (var part in indexPaths.SelectMany(GetPartsForSearch))
            {
                // Parts are leased until cancellation or the time budget stops the loop. A part
                // that fails to open is logged and left out.
                if (token.IsCancellationRequested || budget.Elapsed > RawSuggestBudget) break;
                try { leases.Add(AcquireSearcher(part)); }
                catch (Exception ex) { _logger.LogDebug(ex, "SuggestRawTokens hata. Index: {Path}", part); }
            }
            // One reader over the parts adds a term's document frequencies across them.
            using var all = new MultiReader(leases.Select(l => (IndexReader)l.Reader).ToArray(), false);
            // The MultiReader does not close its sub-readers, so the leases keep charge of them
            // and are disposed in finally. Only candidates longer than the typed piece, or equal
            // to it, are kept, up to maxTotal.
            return CollectPrefixCandidates(all, new[] { "content_index", "filename", "path" }, new BytesRef(last), last, token, 2000)
                .Where(k => k.Length > last.Length || k == last)
                .Take(maxTotal)
                .ToList();
        }
        finally
        {
            foreach (var lease in leases) lease.Dispose();
        }
    }

    /// <summary>Önceki kelimelerin ardından önekle başlayan devamlar: hem ifadeyi hem öneki içeren dokümanlardan toplanır.</summary>
    private List<string> SuggestExactContinuations(IReadOnlyList<string> indexPaths, string head, List<string> headTokens, string prefix,
        int maxTotal, CancellationToken token)
    {
        var freq = new Dictionary<string, int>(StringComparer.Ordinal);
        string[] fields = { "content_index", "filename" };
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Collection stops once three times maxTotal candidates are gathered, for example 15 for
        // 5, or when the phrase budget runs out.
        int pool = maxTotal * 3;
        var budget = System.Diagnostics.Stopwatch.StartNew();
        string lastWord = LastRawWord(head);
        using var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, splitDelimiters: false);

        foreach (var indexPath in indexPaths.SelectMany(GetPartsForSearch))
        {
            if (token.IsCancellationRequested || freq.Count >= pool || budget.Elapsed > PhraseSuggestBudget) break;
            try
            {
                using var lease = AcquireSearcher(indexPath);
                var headShoulds = new BooleanQuery();
                var prefixShoulds = new BooleanQuery();
                foreach (var field in fields)
                {
                    var pq = new PhraseQuery();
                    foreach (var hw in headTokens) pq.Add(new Term(field, hw));
                    headShoulds.Add(pq, Occur.SHOULD);
                    prefixShoulds.Add(new PrefixQuery(new Term(field, prefix)), Occur.SHOULD);
                }
                // A document must contain the preceding words as a phrase in one field and a term
                // starting with prefix in one field, not necessarily the same one.
                var bq = new BooleanQuery { { headShoulds, Occur.MUST }, { prefixShoulds, Occur.MUST } };
                foreach (var hit in lease.Searcher.Search(bq, MaxPhraseSuggestionDocs * 4).ScoreDocs)
                {
                    if (token.IsCancellationRequested || freq.Count >= pool || budget.Elapsed > PhraseSuggestBudget) break;
                    var doc = lease.Searcher.Doc(hit.Doc);
                    // The file name is always searched for continuations. Stored content is read
                    // only when the document has some, and then only in windows around the last
                    // typed word.
                    CollectPhraseContinuations(analyzer, Path.GetFileName(doc.Get("path") ?? string.Empty), headTokens, prefix, culture, freq, token);
                    if (doc.GetBinaryValue("content") is null) continue;
                    foreach (var win in AnchorWindows(ReadStoredContent(doc), lastWord, culture))
                    {
                        if (token.IsCancellationRequested || budget.Elapsed > PhraseSuggestBudget) break;
                        CollectPhraseContinuations(analyzer, win, headTokens, prefix, culture, freq, token);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "SuggestExactContinuations hata. Index: {Path}", indexPath); }
        }

        // Shorter continuations rank first, then more frequent ones, then ordinal order for a
        // stable result.
        return freq
            .OrderBy(kv => kv.Key.Length)
            .ThenByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(maxTotal)
            .Select(kv => kv.Key)
            .ToList();
    }

    /// <summary>Metnin son ham kelimesi; tırnak, parantez ve sondaki noktalama atılır.</summary>
    private static string LastRawWord(string text)
    {
        // Whitespace-only text gives an empty string. Otherwise the last space-separated word
        // loses trailing RawTrailingTrim characters, is cut after its last RawWordStops character
        // and is trimmed of those characters.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var trimmed = text.TrimEnd();
        var start = trimmed.LastIndexOfAny(new[] { ' ', '\t', '\r', '\n' }) + 1;
        var word = trimmed.Substring(start).TrimEnd(RawTrailingTrim);
        var stop = word.LastIndexOfAny(RawWordStops);
        if (stop >= 0) word = word.Substring(stop + 1);
        return word.Trim(RawWordStops);
    }

    /// <summary>Uzun gövdede kelimenin geçtiği yerlerin çevresindeki pencereler (en çok 50, kelimeden başlayıp 300 karakter).</summary>
    private static IEnumerable<string> AnchorWindows(string content, string word, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(word)) yield break;
        var compare = culture.CompareInfo;
        int from = 0, count = 0;
        while (from < content.Length && count < 50)
        {
            // Matching follows the given culture and ignores case and nonspacing marks.
            int idx = compare.IndexOf(content, word, from, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            if (idx < 0) yield break;
            // A window runs 300 characters from the match, or up to the end of the text: a match
            // at 900 in 1000 characters gives 100.
            int len = Math.Min(300, content.Length - idx);
            // A window never ends inside a surrogate pair.
            if (len > 0 && idx + len < content.Length && char.IsHighSurrogate(content[idx + len - 1])) len--;
            yield return content.Substring(idx, len);
            count++;
            // The next search starts past the match, at least one character on, so the same match
            // is not returned twice; windows may still overlap.
            from = idx + Math.Max(1, word.Length);
        }
    }
}
