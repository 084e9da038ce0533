/*
 * Serves two jobs of the Lucene index service: re-indexing single files or archive groups during
 * an update, and running a search across one or more index folders. The update methods run under a
 * semaphore that the caller acquires and that they always release, and they record outcomes in a
 * shared UpdateResult under a lock. SearchCore strips extension filters from the query, builds its
 * queries, and opens every physical index part in parallel, joining them into one MultiReader when
 * there are several. It then ranks, reorders and loads the hits. When a callback is given, it
 * returns a first batch and hands the readers to a background task that streams the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Localization;
using Odak.Models;

namespace Odak.Indexing
{
    /// <summary>
    /// Lucene.NET tabanlı dosya indeksleme ve arama servisi.
    /// </summary>
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>
        /// True only for a key present in ctx.SystemFiles that is not already queued for add or
        /// update and whose stored revision is missing or below 4. For example, revision 3 gives
        /// true, while revision 4, or a key in filesToAdd, gives false.
        /// </summary>
        private static bool NeedsRevisionUpgrade(string key, IndexingContext ctx, HashSet<string> filesToAdd, HashSet<string> updateSet, Dictionary<string, int> docRevisions)
        {
            return ctx.SystemFiles.ContainsKey(key)
                && !filesToAdd.Contains(key)
                && !updateSet.Contains(key)
                && (!docRevisions.TryGetValue(key, out var revision) || revision < 4);
        }

        /// <summary>
        /// The caller must have taken one slot of sem before calling, because the outer finally
        /// releases it on every path, including the early returns. Paths in filesToAdd are indexed
        /// as new items. Every other path gets a freshly built document that replaces the one
        /// stored under its exact path.
        /// </summary>
        private async Task UpdateFileAsync(string path, IndexingContext ctx, HashSet<string> filesToAdd, Dictionary<string, string> caseRenames, OcrSettings ocrSettings, UpdateResult updateResult, SemaphoreSlim sem, CancellationToken token)
        {
            try
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // A composite key such as "a.zip||doc.txt" is cut at the first "||", so
                    // FileInfo reads "a.zip". The timestamp and length therefore come from the
                    // container file on disk.
                    var fi = new FileInfo(path.Contains("||") ? path.Split(new[] { "||" }, 2, StringSplitOptions.None)[0] : path);
                    var writer = ctx.Writer;
                    // With no open writer the file is skipped silently. The finally still releases
                    // the semaphore.
                    if (writer == null)
                    {
                        return;
                    }

                    if (filesToAdd.Contains(path))
                    {
                        await ProcessItemAsync(path, Path.GetExtension(path), () => fi.LastWriteTimeUtc, fi.Length, ocrSettings, ctx, token).ConfigureAwait(false);
                        // UpdateResult is shared by every call in the batch, so its lists are only
                        // touched under this lock. The same lock is taken in
                        // UpdateArchiveGroupAsync's callback.
                        lock (updateResult)
                        {
                            updateResult.Added.Add(path);
                        }
                        return;
                    }

                    // Interlocked gives each file a unique running number even when several
                    // updates run at once. That number drives the progress text and the count
                    // passed to CreateDocumentAsync.
                    int fileNumber = Interlocked.Increment(ref ctx.FileCount);
                    ReportProgressThrottled(ctx, Loc.F("Lucene_UpdatingFormat", Path.GetFileName(path)), path, fileNumber);
                    var doc = await CreateDocumentAsync(path, Path.GetExtension(path), () => fi.LastWriteTimeUtc, fi.Length, ocrSettings, token, ctx.Progress, fileNumber, ctx.TotalCount, ctx).ConfigureAwait(false);
                    if (doc != null)
                    {
                        // UpdateDocument only deletes documents whose path_exact term equals this
                        // exact string. Removing the entry under any earlier casing has to happen
                        // first, or both versions would remain in the index.
                        DeleteOldCasing(writer, path, caseRenames);
                        writer.UpdateDocument(new Term("path_exact", path), doc);
                        lock (updateResult)
                        {
                            updateResult.Updated.Add(path);
                        }
                    }
                    // Runs even when CreateDocumentAsync returned null. It does not run for added
                    // files, which returned above, or when an exception was logged below.
                    CompleteWork(ctx, path, fi.Length);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole update stops. Any other error is only
                    // logged, so one unreadable file does not abort the batch.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Güncelleme hatası. Path: {Path}, Tip: {ExType}", path, ex.GetType().Name);
                }
            }
            finally
            {
                sem.Release();
            }
        }

        /// <summary>
        /// Releases both sem and _archiveLock in its finally, so the caller must hold both before
        /// calling. A key is reported as updated when it is in updateKeySet and as added otherwise.
        /// </summary>
        private async Task UpdateArchiveGroupAsync(string archivePath, List<string> keys, HashSet<string> updateKeySet, OcrSettings ocrSettings, IndexingContext ctx, UpdateResult updateResult, SemaphoreSlim sem, CancellationToken token)
        {
            try
            {
                await ProcessArchiveGroupAsync(
                    archivePath,
                    keys,
                    k => updateKeySet.Contains(k),
                    ocrSettings,
                    ctx,
                    token,
                    (k, isUpd) =>
                    {
                        lock (updateResult)
                        {
                            if (isUpd)
                            {
                                updateResult.Updated.Add(k);
                                return;
                            }
                            updateResult.Added.Add(k);
                        }
                    },
                    true).ConfigureAwait(false);
            }
            finally
            {
                sem.Release();
                _archiveLock.Release();
            }
        }

        /// <summary>
        /// With both flags set, the word "rapor" becomes "(filename:rapor^5 OR
        /// content_index:rapor^2 OR path:rapor^0.2)". A file-name match therefore outweighs a
        /// content match, which in turn far outweighs a path match.
        /// </summary>
        private static string BuildWordClause(string word, bool includeContent, bool includePath)
        {
            var clauses = new List<string> { "filename:" + word + "^5" };
            if (includeContent)
            {
                clauses.Add("content_index:" + word + "^2");
            }
            if (includePath)
            {
                clauses.Add("path:" + word + "^0.2");
            }
            return "(" + string.Join(" OR ", clauses) + ")";
        }

        /// <summary>
        /// Problems are reported through response.ErrorMessage rather than thrown. The one
        /// exception is a stale-reader error when allowRetry is true, which escapes as
        /// StaleReaderException so the caller can reopen and retry.
        /// </summary>
        private LuceneSearchResponse SearchCore(string query, List<string> paths, int maxResults, SearchMatchMode mode, bool searchInContent, bool searchFolderNames, IProgress<SearchProgressInfo>? progress, Action<IReadOnlyList<SearchResult>>? onMoreResults, CancellationToken moreResultsToken, bool allowRetry)
        {
            var stageWatch = Stopwatch.StartNew();
            var stageTimes = new List<string>();
            string? currentStage = null;

            // When the stage key changes, the time spent in the previous stage is recorded and the
            // stopwatch restarts, so stageTimes holds one entry per stage transition. Exceptions
            // from the progress handler are swallowed so reporting cannot break a search.
            void ReportStage(string stageKey, string detail, double fraction)
            {
                if (!string.Equals(stageKey, currentStage, StringComparison.Ordinal))
                {
                    if (currentStage != null)
                    {
                        stageTimes.Add($"{currentStage}={stageWatch.ElapsedMilliseconds}ms");
                    }
                    currentStage = stageKey;
                    stageWatch.Restart();
                }
                try
                {
                    progress?.Report(new SearchProgressInfo(Loc.T(stageKey), detail, fraction));
                }
                catch { }
            }

            var response = new LuceneSearchResponse();
            // A blank query or an empty path list returns an empty response with no error message.
            if (string.IsNullOrWhiteSpace(query) || !paths.Any())
            {
                return response;
            }

            // Caps the caller's request at SearchHardMaxResults.
            maxResults = Math.Min(maxResults, SearchHardMaxResults);
            var extFilters = new List<string>();
            // Each ExtFilterRegex match is cut out of the query and its captured extension is kept
            // lowercased with a leading dot, without duplicates. The remaining text is trimmed
            // before parsing.
            query = ExtFilterRegex.Replace(query, m =>
            {
                string ext = "." + m.Groups[1].Value.ToLowerInvariant();
                if (!extFilters.Contains(ext))
                {
                    extFilters.Add(ext);
                }
                return " ";
            }).Trim();

            using (var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, false))
            {
                try
                {
                    // Only Exact mode rewrites boolean operators. Other modes pass the text to
                    // BuildMainQuery unchanged.
                    if (mode == SearchMatchMode.Exact && HasBooleanOperator(query))
                    {
                        query = BuildOperatorQuery(query);
                    }
                    // Three variants of the same text are built: the main query, optionally
                    // covering content; a name-only query used to lift file-name hits; and a
                    // folder query. The folder query exists only when folder search is requested
                    // and no extension filter is present.
                    Query mainQuery = BuildMainQuery(query, extFilters, mode, analyzer, searchInContent, false);
                    Query nameQuery = BuildMainQuery(query, extFilters, mode, analyzer, false, false);
                    Query? folderQuery = searchFolderNames && extFilters.Count == 0 ? BuildMainQuery(query, extFilters, mode, analyzer, false, true) : null;
                    response.LuceneQuery = mainQuery;
                    string[] tierWords = ExtractTierWords(query);
                    string expandStage = mode == SearchMatchMode.Fuzzy || mode == SearchMatchMode.Flexible ? "SearchStage_ExpandingFuzzy" : "SearchStage_ExpandingQuery";

                    var leases = new List<(string, SearcherLease)>();
                    try
                    {
                        ReportStage("SearchStage_OpeningIndexes", string.Empty, 0.02);
                        // One logical path can expand to several physical index parts. Each pair
                        // keeps its logical path so results can later be attributed to the right
                        // index.
                        var parts = paths.SelectMany(p => GetPartsForSearch(p).Select(physical => (p, physical))).ToList();
                        // Kept at least 1 so the modulo below never divides by zero. With fewer
                        // parts than MaxFuzzyExpansions, every opened part reports progress.
                        int reportEvery = Math.Max(1, parts.Count / MaxFuzzyExpansions);
                        var slots = new SearcherLease[parts.Count];
                        var skipped = new ConcurrentBag<string>();
                        int opened = 0;
                        // Up to eight parts open at once. Each writes only its own slot, so order
                        // is preserved without locking. A part that fails to open leaves its slot
                        // null and is listed in SkippedIndexPaths instead of failing the search.
                        Parallel.For(0, parts.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
                        {
                            try
                            {
                                slots[i] = AcquireSearcher(parts[i].Item2);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "SearchAsync: İndeks açılamadı, aramadan çıkarıldı: {Path}", parts[i].Item2);
                                skipped.Add(parts[i].Item2);
                            }
                            int done = Interlocked.Increment(ref opened);
                            if (done % reportEvery == 0 || done == parts.Count)
                            {
                                // Progress climbs from 0.02 to 0.12 as parts open.
                                ReportStage("SearchStage_OpeningIndexes", Loc.F("SearchStage_PartsFormat", done, parts.Count), 0.02 + 0.1 * done / parts.Count);
                            }
                        });

                        // Compacts the opened searchers in their original part order, dropping
                        // failed slots.
                        for (int i = 0; i < parts.Count; i++)
                        {
                            if (slots[i] != null)
                            {
                                leases.Add((parts[i].Item1, slots[i]));
                            }
                        }
                        response.SkippedIndexPaths.AddRange(skipped);
                        // A separate copy is needed because leases may be cleared for the
                        // background handoff. ResolveIndex and FindMatchingFolders keep reading
                        // this copy.
                        var readers = leases.ToList();

                        MultiReader? multi = null;
                        try
                        {
                            IndexSearcher? searcher = null;
                            int[] starts = Array.Empty<int>();
                            string[] names = readers.Select(r => new DirectoryInfo(r.Item1).Name).ToArray();
                            // A single part uses its own searcher and leaves starts empty. With
                            // zero opened parts, searcher stays null and an empty response is
                            // returned.
                            if (readers.Count == 1)
                            {
                                searcher = readers[0].Item2.Searcher;
                            }
                            else if (readers.Count > 1)
                            {
                                DirectoryReader[] subReaders = readers.Select(r => r.Item2.Reader).ToArray();
                                // Passing false keeps the MultiReader from closing the leased
                                // sub-readers when it is disposed. The leases dispose those
                                // readers themselves.
                                multi = new MultiReader(subReaders, false);
                                searcher = new IndexSearcher(multi, TaskScheduler.Default);
                                // Holds each sub-reader's first global doc id plus the final
                                // total. MaxDoc values 100 and 50 give [0, 100, 150].
                                starts = new int[subReaders.Length + 1];
                                int total = 0;
                                for (int u = 0; u < subReaders.Length; u++)
                                {
                                    starts[u] = total;
                                    total += subReaders[u].MaxDoc;
                                }
                                starts[subReaders.Length] = total;
                            }

                            (string, string) ResolveIndex(int docId)
                            {
                                if (readers.Count == 1)
                                {
                                    return (names[0], readers[0].Item1);
                                }
                                // With starts [0, 100, 150], doc id 120 maps to sub-reader 1. An
                                // index outside the range falls back to the first reader.
                                int index = ReaderUtil.SubIndex(docId, starts);
                                if (index < 0 || index >= readers.Count)
                                {
                                    index = 0;
                                }
                                return (names[index], readers[index].Item1);
                            }

                            if (searcher != null)
                            {
                                ReportStage(expandStage, string.Empty, 0.12);
                                // Rewriting against the searcher expands fuzzy or prefix parts
                                // into concrete terms so they can be counted for the progress
                                // text. ExtractTerms can throw for some query types, and then only
                                // the term count is lost.
                                Query rewritten = searcher.Rewrite(mainQuery);
                                var terms = new HashSet<Term>();
                                try
                                {
                                    rewritten.ExtractTerms(terms);
                                }
                                catch { }
                                string termsDetail = terms.Count > 0 ? Loc.F("SearchStage_TermsFormat", terms.Count) : string.Empty;
                                ReportStage(expandStage, termsDetail, 0.4);
                                ReportStage("SearchStage_Searching", termsDetail, 0.4);
                                // Lucene returns at most maxResults hits in score order, and the
                                // steps that follow only reorder this set.
                                ScoreDoc[] hits = searcher.Search(rewritten, maxResults).ScoreDocs;
                                string matchesDetail = Loc.F("SearchStage_MatchesFormat", hits.Length);
                                ReportStage("SearchStage_Ranking", matchesDetail, 0.7);
                                var order = OrderHitsByTier(searcher, analyzer, hits, tierWords, searchInContent, null);
                                ReportStage("SearchStage_NamePriority", matchesDetail, 0.78);
                                // Returns how many file-name hits now lead the list. Folders are
                                // inserted right after them.
                                order = PrioritizeFileNameHits(searcher, analyzer, nameQuery, order, tierWords, searchInContent, maxResults, out int nameHitCount);
                                bool searchFolders = folderQuery != null && tierWords.Length != 0;
                                if (searchFolders)
                                {
                                    ReportStage("SearchStage_Folders", matchesDetail, 0.85);
                                }
                                var folders = searchFolders ? FindMatchingFolders(readers, folderQuery!, maxResults) : new List<SearchResult>();
                                ReportStage("SearchStage_Loading", folders.Count > 0 ? Loc.F("SearchStage_FoldersFormat", folders.Count) : matchesDetail, 0.95);
                                if (folders.Count > 0)
                                {
                                    // Folders are inserted after the file-name hits, and the list
                                    // is trimmed back to maxResults. Each folder gets doc id
                                    // -(i+1): -1 for folders[0], -2 for folders[1]. These can
                                    // never clash with real Lucene doc ids, which are zero or
                                    // greater.
                                    int insertAt = Math.Min(nameHitCount, order.Count);
                                    order.InsertRange(insertAt, folders.Select((_, i) => (new ScoreDoc(-(i + 1), 0f), 1)));
                                    if (order.Count > maxResults)
                                    {
                                        order.RemoveRange(maxResults, order.Count - maxResults);
                                    }
                                }

                                response.TotalHits = order.Count;
                                // Without a callback every hit is materialized now. With one, only
                                // the first FirstResultBatch hits are.
                                int firstCount = onMoreResults == null ? order.Count : Math.Min(FirstResultBatch, order.Count);
                                response.Results.AddRange(MaterializeResults(searcher, order, 0, firstCount, ResolveIndex, folders));
                                // Closes the timing of the last stage, which ReportStage records
                                // only when a new stage starts.
                                if (currentStage != null)
                                {
                                    stageTimes.Add($"{currentStage}={stageWatch.ElapsedMilliseconds}ms");
                                }
                                _logger.LogInformation("Arama süre dağılımı ({Parts} parça, {Hits} sonuç, mod {Mode}): {Stages}", leases.Count, order.Count, mode, string.Join(", ", stageTimes));

                                if (firstCount < order.Count && onMoreResults != null && !moreResultsToken.IsCancellationRequested)
                                {
                                    // Ownership of the leases and the MultiReader passes to the
                                    // background task. Clearing the list and nulling multi keeps
                                    // the finally blocks below from disposing readers that
                                    // StreamRemainingResults still uses.
                                    var bgLeases = leases.ToList();
                                    var bgMulti = multi;
                                    // In the single-reader case bgMulti is null and this searcher
                                    // belongs to one of the handed-over leases.
                                    var bgSearcher = searcher;
                                    leases.Clear();
                                    multi = null;
                                    // The task is started and not awaited, so SearchCore returns
                                    // the first batch while the rest streams through
                                    // onMoreResults.
                                    Task.Run(() => StreamRemainingResults(bgSearcher, order, firstCount, ResolveIndex, onMoreResults, bgLeases, bgMulti, moreResultsToken, folders));
                                }
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Errors while closing the MultiReader are ignored so they cannot
                                // hide the search result.
                                multi?.Dispose();
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        // Disposes every lease still held, on success or failure. After a handoff
                        // the list is empty and this loop does nothing.
                        foreach (var lease in leases)
                        {
                            lease.Item2.Dispose();
                        }
                    }
                }
                catch (ParseException ex)
                {
                    // A malformed query yields a localized parse-error message instead of an
                    // exception.
                    _logger.LogWarning(ex, "SearchAsync: Hatalı sorgu: {Query}", query);
                    response.ErrorMessage = Loc.T("Lucene_SearchParseError");
                }
                catch (Exception ex) when (allowRetry && IsStaleReaderError(ex))
                {
                    throw new StaleReaderException(ex);
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with the query and becomes a generic localized
                    // error on the response.
                    _logger.LogError(ex, "SearchAsync: {Query}", query);
                    response.ErrorMessage = Loc.T("Lucene_SearchError");
                }
                return response;
            }
        }
    }
}
