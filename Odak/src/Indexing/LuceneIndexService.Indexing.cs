/*
 * Builds Lucene documents for indexed files and rebuilds them from what the index already stores.
 * CreateDocumentCoreAsync extracts text, adds OCR, package OCR and ASR text when each is allowed,
 * then calls BuildLuceneDocument and adds coverage, metadata and retry fields. AddStoredContent
 * and ReadStoredContent keep content as a gzip head plus an optional rest, and IsStoredContentCut
 * flags text that was cut. TryGetStoredContentForMove and ReanalyzeFromStored reuse that stored
 * content instead of reading the source. LoadCoverageIfLimitRaised collects per-path coverage that
 * TryPlanExtension uses to decide whether OCR or ASR should be extended after a limit is raised.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Extraction;
using Odak.Indexing.Sharding;
using Odak.Models;
using Odak.Ocr;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>Dosyanın metnini çıkarır, gerekiyorsa OCR/ASR uygular ve Lucene dokümanını oluşturur.</summary>
        private async Task<Document> CreateDocumentCoreAsync(
            string path, string ext, Func<DateTime> lastModifiedFunc, long size, OcrSettings ocrSettings,
            CancellationToken token, IProgress<ProgressReportModel> progress, int currentCount, int totalCount,
            IndexingContext ctx)
        {
            // Cancellation is checked before any file access, so a cancelled run does not start
            // extraction.
            token.ThrowIfCancellationRequested();

            // Null becomes an empty string here, so the later calls never get a null extension.
            ext = (ext ?? string.Empty).ToLowerInvariant();

            string rawContent = string.Empty;
            bool featureFailed = false;

            // Kurtarılmış uzantılarda gerçek dosya türü içerikten tespit edilir.
            string actualExt = null;
            // Recovered extensions get a type detected from the file's content, and that type
            // takes priority over the type reported by extraction.
            if (Odak.Indexing.Extraction.FileProcessor.IsRecoveredExtension(ext))
            {
                actualExt = Odak.Indexing.Extraction.FileProcessor.DetectFileType(path);
            }

            // At or above SkipFileSizeBytes no text is extracted: rawContent stays empty and the
            // file is indexed only by name, path and numeric fields.
            if (size < SkipFileSizeBytes)
            {
                string extractedType;
                (rawContent, extractedType) = await Odak.Indexing.Extraction.FileProcessor
                    .ExtractTextWithTypeAsync(path, actualExt ?? ext, ocrSettings, progress, currentCount, totalCount, token)
                    .ConfigureAwait(false);
                // The extractor's reported type is used only when content detection did not
                // already set actualExt.
                if (actualExt == null)
                {
                    actualExt = extractedType;
                }
            }

            // Çıkarıcısı olmayan uzantıda içerik başka bir özellik grubuna aitse gerçek tür kullanılır.
            if (actualExt == null && !path.Contains("||") && !Odak.Indexing.Extraction.FileProcessor.HasContentExtractor(ext)
                && WillRunFeature(ext, ocrSettings))
            {
                // This second detection runs only when no type is known yet, the path is a real
                // file, the extension has no extractor, and WillRunFeature returns true for it.
                string detectedExt = Odak.Indexing.Extraction.FileProcessor.DetectFileType(path);
                // A detected type in the same feature group as the extension changes nothing; only
                // a switch to another group replaces actualExt and may trigger extraction with the
                // detected type.
                if (detectedExt != null && FeatureGroup(detectedExt) != FeatureGroup(ext))
                {
                    actualExt = detectedExt;
                    if (size < SkipFileSizeBytes && Odak.Indexing.Extraction.FileProcessor.HasContentExtractor(detectedExt))
                    {
                        (rawContent, _) = await Odak.Indexing.Extraction.FileProcessor
                            .ExtractTextWithTypeAsync(path, detectedExt, ocrSettings, progress, currentCount, totalCount, token)
                            .ConfigureAwait(false);
                    }
                }
            }

            // typeExt decides OCR and ASR eligibility, while the original ext is still written to
            // the "extension" field.
            string typeExt = actualExt ?? ext;
            string content = rawContent;

            bool isOcrCandidateByType = IsOcrCandidateExtension(typeExt);
            // OCR needs all four conditions: OCR enabled, an OCR-capable type, OCR allowed by the
            // current limits, and the type listed in the OCR extension settings.
            bool ocrIsCandidate = ocrSettings.IsEnabled && isOcrCandidateByType && App.CurrentLimits.OcrAllowedInIndex
                && FeatureExtAllowed(ocrSettings.Extensions, typeExt);

            // Files below OcrMinFileBytes or above OcrMaxFileBytes skip OCR even when every other
            // condition holds.
            if (size < OcrMinFileBytes || size > OcrMaxFileBytes)
            {
                ocrIsCandidate = false;
            }

            // Yeterli metni olan PDF'ler OCR'a gönderilmez.
            if (ocrIsCandidate && typeExt.Equals(".pdf", StringComparison.OrdinalIgnoreCase) 
                && rawContent.Length > 200 && !Odak.Indexing.Extraction.FileProcessor.TextHasLowTextPages(rawContent, 30, 0.2, 300))
            {
                // This applies only when the extracted text is longer than 200 characters and
                // TextHasLowTextPages returns false for it.
                ocrIsCandidate = false;
            }

            // Paths that contain "||" point inside a container, so OCR never runs on them.
            if (path.Contains("||")) // kapsayıcı içindeki sanal yollar
            {
                ocrIsCandidate = false;
            }

            // OCR kapsamı (sayfa)
            int ocrPagesDone = 0;
            // Both page counters stay at zero unless the onPageRange callback reports a range, and
            // only a positive done count is written as coverage.
            int ocrPagesTotal = 0;

            if (ocrIsCandidate)
            {
                try
                {
                    // The counter goes up before any await and down in the finally block, so it
                    // stays balanced after success, failure or cancellation.
                    Interlocked.Increment(ref ctx.ActiveOcrCount);
                    SetActivity(ctx, asr: false, path, Odak.Localization.Loc.T("Lucene_Preparing"), force: true);

                    // Per-page messages use force: false, while the first "preparing" message uses
                    // force: true.
                    var singleFileProgress = new SyncProgress<string>(msg => SetActivity(ctx, asr: false, path, msg, force: false));

                    // onFailure lets the OCR service mark this file as failed without throwing,
                    // and onPageRange records the page coverage saved later in the document.
                    var ocrJson = await _ocrService.RunOcrAsync(path, ocrSettings, singleFileProgress, token,
                            onFailure: () => featureFailed = true, extOverride: typeExt,
                            onPageRange: (done, total) => { ocrPagesDone = done; ocrPagesTotal = total; })
                        .ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(ocrJson))
                    {
                        // The OCR result arrives as JSON lines, which JoinOcrPages turns into one
                        // text; an empty or whitespace-only result leaves content unchanged.
                        var ocrLines = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Odak.Models.OcrLine>>(ocrJson);
                        var ocrPages = JoinOcrPages(ocrLines);
                        if (!string.IsNullOrWhiteSpace(ocrPages))
                        {
                            // OCR text is appended after the extracted text, with a vertical-tab
                            // character as the separator.
                            content = rawContent + "\u000B" + ocrPages;
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of the caller's token is rethrown. Any other
                    // OperationCanceledException falls through to the general catch and marks the
                    // file as failed.
                    throw;
                }
                catch (Exception ex)
                {
                    featureFailed = true;
                    _logger.LogWarning(ex, "OCR hatası. Path: {Path}, Tip: {ExType}", path, ex.GetType().Name);
                }
                finally
                {
                    Interlocked.Decrement(ref ctx.ActiveOcrCount);
                    ClearActivity(ctx, asr: false, path);
                }
            }

            // EYP paketleri: içerdikleri belgeler için OCR ayrıca çalıştırılır.
            if (ext == ".eyp" && !path.Contains("||") && size < SkipFileSizeBytes)
            {
                // For EYP packages that pass these checks, any non-empty result sets content to
                // the extracted text plus the package OCR text.
                string eypOcr = await RunEypOcrFromPathAsync(path, ocrSettings, ctx, token).ConfigureAwait(false);
                if (eypOcr.Length > 0)
                {
                    content = rawContent + "\u000B" + eypOcr;
                }
            }

            // ------ ASR: ses/video dosyaları için metin dökümü ------
            bool asrCandidateByType = IsAsrCandidateExtension(typeExt);
            long asrMaxBytes = 2_147_483_648L; // 2 GB üst sınır
            // ASR eligibility follows the OCR pattern but also excludes container paths and files
            // above the size cap; it has no lower size bound.
            bool asrIsCandidate = _currentAsrSettings.IsEnabled && asrCandidateByType 
                && App.CurrentLimits.AsrAllowedInIndex && !path.Contains("||")
                && FeatureExtAllowed(_currentAsrSettings.Extensions, typeExt)
                && size <= asrMaxBytes;

            // Only oversized files are logged here. Other reasons for skipping ASR stay silent.
            if (!asrIsCandidate && _currentAsrSettings.IsEnabled && asrCandidateByType && size > asrMaxBytes)
            {
                // Integer division rounds down, so a 1.9 MB file is logged as 1 MB.
                _logger.LogInformation("ASR atlandı, dosya çok büyük ({SizeMB} MB): {Path}", size / 1024 / 1024, path);
            }

            // ASR kapsamı (saniye)
            int asrSecondsDone = 0;
            int asrSecondsTotal = 0;
            bool asrRan = false;

            if (asrIsCandidate)
            {
                try
                {
                    SetActivity(ctx, asr: true, path, Odak.Localization.Loc.T("Lucene_Preparing"), force: true);

                    var asrTextProgress = new SyncProgress<string>(s => SetActivity(ctx, asr: true, path, s, force: true));
                    // asrUnits is zero when the context has no work total; then fraction updates
                    // change only the activity text.
                    long asrUnits = Interlocked.Read(in ctx.WorkTotal) > 0 ? AsrWorkUnits(typeExt, size) : 0;
                    var asrFraction = new SyncProgress<double>(fraction =>
                    {
                        // Fractions are clamped to 0..1. For example, 0.257 becomes 26 percent.
                        double r = Math.Clamp(fraction, 0, 1);
                        int pct = (int)Math.Round(r * 100);
                        SetActivity(ctx, asr: true, path, Odak.Localization.Loc.F("Lucene_AsrPercentFormat", pct), force: false);
                        if (asrUnits > 0)
                        {
                            // Progress only moves forward. With asrUnits 1000, a fraction of 0.25
                            // records 250 and adds 250; a later 0.2 gives 200, which is below 250,
                            // so nothing is added.
                            long doneUnits = (long)(asrUnits * r);
                            long prev = ctx.PartialWork.TryGetValue(path, out var p) ? p : 0;
                            if (doneUnits > prev)
                            {
                                ctx.PartialWork[path] = doneUnits;
                                AddWork(ctx, doneUnits - prev);
                            }
                        }
                    });

                    // En uzun ASR süresi ayarlardan gelir.
                    int asrLimit = _currentAsrSettings.MaxDurationSeconds;
                    // Transcription covers 0 to asrLimit seconds and gets its own per-file timeout
                    // next to the caller's token.
                    var asrResult = await _asrService.TranscribeRangeAsync(
                        path, _currentAsrSettings, 0, asrLimit,
                        token, asrTextProgress, asrFraction, AsrPerFileTimeout).ConfigureAwait(false);
                    var transSegments = asrResult.Segments;
                    asrRan = true;
                    // Total length is rounded up, so 90.2 seconds counts as 91.
                    asrSecondsTotal = (int)Math.Ceiling(asrResult.TotalSeconds);

                    // Covered seconds come from the requested range and the total, not from the
                    // returned segments.
                    asrSecondsDone = AsrCoveredSeconds(0, asrLimit, asrSecondsTotal);

                    if (transSegments != null && transSegments.Count > 0)
                    {
                        // Blank segments are dropped, and each remaining one takes its own line,
                        // prefixed with its start timestamp when WordTimestamps is on.
                        string asrFinalText = string.Join(Environment.NewLine, transSegments
                            .Where(sg => !string.IsNullOrWhiteSpace(sg.Text))
                            .Select(sg => _currentAsrSettings.WordTimestamps
                                ? "[" + sg.StartTimestamp + "] " + sg.Text.Trim()
                                : sg.Text.Trim()));
                        if (!string.IsNullOrWhiteSpace(asrFinalText))
                        {
                            // Transcript text becomes the whole content when nothing else exists;
                            // otherwise it follows AsrSectionMarker.
                            content = string.IsNullOrEmpty(content) ? asrFinalText : content + AsrSectionMarker + asrFinalText;
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation by the caller stops indexing. A cancellation that comes only
                    // from the per-file timeout is caught next.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Dosya başına zaman aşımı: dosya ASR'sız indekslenir.
                    _logger.LogWarning("ASR zaman aşımı ({Min} dk), dosya atlandı: {Path}", AsrPerFileTimeout.TotalMinutes, path);
                }
                catch (Exception ex)
                {
                    // Other ASR exceptions mark the file for a retry but are logged only at debug
                    // level; a timeout does not set this flag.
                    featureFailed = true;
                    _logger.LogDebug(ex, "ASR hatası. Path: {Path}", path);
                }
                finally
                {
                    ClearActivity(ctx, asr: true, path);
                }
            }

            // Whitespace-only content is stored as an empty string.
            if (string.IsNullOrWhiteSpace(content))
            {
                content = string.Empty;
            }

            // The timestamp is read only after all extraction work has finished.
            var ticks = lastModifiedFunc().Ticks;

            var doc = BuildLuceneDocument(path, ext, ticks, size, content);
            // The revision comes from the parent context when there is one, so child contexts
            // write the same settings revision.
            doc.Add(new NumericDocValuesField("settings_rev", (ctx.Parent ?? ctx).SettingsRevision));
            if (actualExt != null)
            {
                // The detected type is indexed for search and also kept as doc values, which
                // LoadCoverageIfLimitRaised reads back later.
                doc.Add(new StringField("actual_extension", actualExt, Field.Store.NO));
                doc.Add(new BinaryDocValuesField("actual_extension", new BytesRef(actualExt)));
                _logger.LogDebug("Gerçek dosya türü: {Ext} → {Actual} | {Path}", ext, actualExt, path);
            }

            // Kapsam meta verisi
            if (ocrPagesDone > 0)
            {
                // OCR coverage is written only when at least one page was processed.
                AddOcrCoverage(doc, ocrPagesDone, ocrPagesTotal);
            }
            if (asrRan)
            {
                // ASR coverage is written whenever transcription returned, even with no usable
                // text, so the covered range is kept.
                AddAsrCoverage(doc, asrSecondsDone, asrSecondsTotal);
            }

            if (!path.Contains("||"))
            {
                // Author and date metadata are read only for real files, not for container
                // entries.
                AddFileMetadata(doc, path);
            }

            // Tamamlanamayan OCR/ASR için yeniden deneme sayacı
            if (!path.Contains("||"))
            {
                if (featureFailed)
                {
                    // Each failed run raises the count stored for the path: the first failure
                    // writes 1, the next 2. The count is indexed both as a term and as doc values.
                    int newRetry = _featureRetryCounts.TryGetValue(path, out var prev) ? prev + 1 : 1;
                    _featureRetryCounts[path] = newRetry;
                    doc.Add(new StringField("feature_retry", newRetry.ToString(System.Globalization.CultureInfo.InvariantCulture), Field.Store.NO));
                    doc.Add(new NumericDocValuesField("feature_retry", newRetry));
                    if (newRetry < 2)
                    {
                        _logger.LogWarning("OCR/ASR tamamlanamadı, sonraki güncellemede yeniden denenecek ({Attempt}/{Max}): {Path}",
                            newRetry, 2, path);
                    }
                    else
                    {
                        _logger.LogWarning("OCR/ASR {Max} denemede tamamlanamadı, yeniden denenmeyecek: {Path}",
                            2, path);
                    }
                }
                else
                {
                    // A run without any OCR or ASR failure removes the path's count, so a later
                    // failure starts again at 1.
                    _featureRetryCounts.TryRemove(path, out _);
                }
            }

            return doc;
        }

        /// <summary>
        /// Taşınan dosyanın eski yolundaki dokümandan depolanan içeriği ve OCR/ASR kapsamını okur.
        /// İçerik yoksa ya da depolama sınırında kesilmişse null döner.
        /// </summary>
        private string TryGetStoredContentForMove(string indexPath, string oldPath, out FeatureCoverage coverage)
        {
            // coverage stays default on every null return.
            coverage = default;
            try
            {
                // The searcher lease is disposed at the end of this block, including on the early
                // returns.
                using var lease = AcquireSearcher(indexPath);
                var searcher = lease.Searcher;
                // Only the first exact-path match is used.
                var hits = searcher.Search(new TermQuery(new Term("path_exact", oldPath)), 1);
                if (hits.TotalHits == 0)
                    return null;

                int docId = hits.ScoreDocs[0].Doc;
                var doc = searcher.Doc(docId);
                // A document with no stored content cannot supply text for a move.
                if (doc.GetBinaryValue("content") == null)
                    return null;

                string content = ReadStoredContent(doc);
                // Cut text cannot stand in for the full file, so null sends the caller back to the
                // source.
                if (IsStoredContentCut(doc, content))
                    return null;

                var leaves = searcher.IndexReader.Leaves;
                // Coverage is read through the leaf reader, so the global docId is made local. For
                // example, docBase 1000 and docId 1042 give leaf document 42.
                var leaf = leaves[ReaderUtil.SubIndex(docId, leaves)];
                coverage = ReadCoverage(leaf.AtomicReader, docId - leaf.DocBase);
                return content;
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and treated as "no stored content".
                _logger.LogDebug(ex, "TryGetStoredContentForMove: {Path}", oldPath);
                return null;
            }
        }

        /// <summary>
        /// Text is indexed as path, filename and content_index, while path_exact, extension and the
        /// numeric fields support exact lookup and doc-value sorting or filtering. Content is also
        /// stored in compressed form by AddStoredContent.
        /// </summary>
        private static Document BuildLuceneDocument(string path, string ext, long ticks, long size, string content)
        {
            // ReanalyzeFromStored passes Path.GetExtension unchanged, so the extension is
            // lowercased here as well.
            ext = (ext ?? string.Empty).ToLowerInvariant();
            var doc = new Document
            {
                new TextField("path", path, Field.Store.YES),
                new StringField("path_exact", path, Field.Store.NO),
                new BinaryDocValuesField("path_exact", new BytesRef(path)),
                new TextField("filename", Path.GetFileName(path), Field.Store.NO),
                new StringField("extension", ext, Field.Store.NO),
                new TextField("content_index", content, Field.Store.YES),
                new Int64Field("modified_date", ticks, Field.Store.NO),
                new NumericDocValuesField("modified_date", ticks),
                new Int64Field("size", size, Field.Store.NO),
                new NumericDocValuesField("size", size)
            };
            AddStoredContent(doc, content);
            return doc;
        }

        /// <summary>
        /// Metadata failures are only logged, and any fields added before the failure stay in the
        /// document.
        /// </summary>
        private void AddFileMetadata(Document doc, string path)
        {
            try
            {
                var metadata = DocumentMetadataReader.Read(path);
                // A missing creation date is written as 0 ticks.
                doc.Add(new NumericDocValuesField("created_date", metadata.CreatedUtc?.Ticks ?? 0L));
                doc.Add(new BinaryDocValuesField("author", new BytesRef(metadata.Author)));
                doc.Add(new BinaryDocValuesField("last_author", new BytesRef(metadata.LastAuthor)));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Dosya bilgileri okunamadı: {Path}", path);
            }
        }

        /// <summary>
        /// Returns an empty string both when the field has no doc values in this segment and when
        /// the value is empty.
        /// </summary>
        private static string ReadBinaryDocValue(AtomicReader ar, string field, int doc)
        {
            var values = ar.GetBinaryDocValues(field);
            if (values == null)
                return string.Empty;

            var bytes = new BytesRef();
            values.Get(doc, bytes);
            if (bytes.Length <= 0)
                return string.Empty;

            return bytes.Utf8ToString();
        }

        /// <summary>
        /// First tries the stored numeric value, then parses stored text with the invariant
        /// culture, and returns null when neither works. BuildLuceneDocument does not store
        /// modified_date or size, so for its documents callers fall back to doc values.
        /// </summary>
        private static long? ReadStoredInt64(Document doc, string field)
        {
            var stored = doc.GetField(field);
            if (stored == null)
                return null;

            long? numeric = stored.GetInt64Value();
            if (numeric.HasValue)
                return numeric.Value;

            if (!long.TryParse(stored.GetStringValue(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long parsed))
                return null;

            return parsed;
        }

        /// <summary>
        /// İçeriğin ilk SnippetStoredMaxBytes karakteri "content" alanına, kalanı (en çok MaxContentRestChars)
        /// "content_rest" alanına sıkıştırılarak depolanır.
        /// </summary>
        private static void AddStoredContent(Document doc, string content)
        {
            // Length is counted in UTF-16 chars, so the limit applies to characters, not encoded
            // bytes.
            if (content.Length <= SnippetStoredMaxBytes)
            {
                doc.Add(new StoredField("content", Compress(content)));
                return;
            }

            // The head never ends on half of a surrogate pair. With a limit of 4 and content "abc"
            // + a pair + "d", index 3 is a high surrogate, so the head is "abc" and the pair
            // starts the rest.
            int headLength = SnippetStoredMaxBytes;
            if (char.IsHighSurrogate(content[headLength - 1]))
                headLength--;

            doc.Add(new StoredField("content", Compress(content.Substring(0, headLength))));

            // Surrogate trimming applies only when the rest is itself cut short. Text beyond
            // MaxContentRestChars is not stored.
            int remaining = content.Length - headLength;
            int restLength = Math.Min(remaining, MaxContentRestChars);
            if (restLength > 0 && restLength < remaining && char.IsHighSurrogate(content[headLength + restLength - 1]))
                restLength--;

            if (restLength > 0)
                doc.Add(new StoredField("content_rest", Compress(content.Substring(headLength, restLength))));
        }

        /// <summary>
        /// Returns the head and, when present, the rest joined back together. A document without a
        /// head gives an empty string.
        /// </summary>
        private static string ReadStoredContent(Document doc)
        {
            var head = doc.GetBinaryValue("content");
            if (head == null)
                return string.Empty;

            string text = Decompress(head.Bytes, head.Offset, head.Length);
            var rest = doc.GetBinaryValue("content_rest");
            if (rest != null)
                return text + Decompress(rest.Bytes, rest.Offset, rest.Length);

            return text;
        }

        /// <summary>
        /// The stored text was cut at storage time: a head at its full SnippetStoredMaxBytes length
        /// with no "content_rest", or a rest at its full MaxContentRestChars length (less up to two
        /// chars for split surrogate pairs).
        /// </summary>
        private static bool IsStoredContentCut(Document doc, string content) =>
            doc.GetBinaryValue("content_rest") == null
                ? content.Length >= SnippetStoredMaxBytes
                : content.Length >= SnippetStoredMaxBytes + MaxContentRestChars - 2;

        /// <summary>
        /// Empty text becomes an empty array, and Decompress turns an empty array back into an
        /// empty string.
        /// </summary>
        private static byte[] Compress(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Array.Empty<byte>();

            using var output = new MemoryStream();
            // The inner using blocks close the writer and gzip stream before ToArray, so the gzip
            // trailer is written; leaveOpen keeps the MemoryStream readable.
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            using (var writer = new StreamWriter(gzip))
            {
                writer.Write(text);
            }
            return output.ToArray();
        }

        private static string Decompress(byte[] bytes, int offset, int length)
        {
            if (bytes == null || length <= 0)
                return string.Empty;

            // The stream is a read-only view of the given byte range only, so offset and length
            // from a BytesRef are respected.
            using var input = new MemoryStream(bytes, offset, length, false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Yeniden analiz: verilen yolların dokümanlarını kaynak dosyaya gitmeden, depolanan içerik,
        /// tarih, boyut ve OCR/ASR kapsamıyla yeniden oluşturup yazar.
        /// </summary>
        /// <returns>Eksik/kesik içeriği olduğu için kaynaktan yeniden işlenmesi gereken dosya yolları</returns>
        private List<string> ReanalyzeFromStored(string partPath, IndexingContext ctx, List<string> paths, CancellationToken token)
        {
            // Returns paths that could not be rebuilt from stored data; the caller processes them
            // from the source file.
            var needsSource = new List<string>();
            var writer = ctx.Writer;
            // Without a writer or paths, nothing is written and nothing is counted as done.
            if (writer == null || paths.Count == 0)
                return needsSource;

            // The set ignores case, and each path is removed on first match. A second live
            // document with the same path is skipped, and the scan stops once the set is empty.
            var pending = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var settingsRev = (ctx.Parent ?? ctx).SettingsRevision;
            int done = 0;

            // A separate reader opened on the part directory sees the last committed state, not
            // uncommitted changes in the writer.
            using var dir = OpenIndexDirectory(partPath);
            using var reader = DirectoryReader.Open(dir);

            foreach (var leaf in reader.Leaves)
            {
                var ar = leaf.AtomicReader;
                var liveDocs = ar.LiveDocs;
                int maxDoc = ar.MaxDoc;

                for (int i = 0; i < maxDoc && pending.Count > 0; i++)
                {
                    token.ThrowIfCancellationRequested();

                    // Deleted documents are skipped; liveDocs is null when the segment has no
                    // deletions.
                    if (liveDocs != null && !liveDocs.Get(i))
                        continue;

                    var doc = ar.Document(i);
                    var path = doc.Get("path");
                    if (path == null || !pending.Remove(path))
                        continue;

                    // Stored values are tried first, and numeric doc values are the fallback for
                    // documents that keep these fields only as doc values.
                    var modified = ReadStoredInt64(doc, "modified_date") ?? ReadNumericDocValue(ar, "modified_date", i);
                    var size = ReadStoredInt64(doc, "size") ?? ReadNumericDocValue(ar, "size", i);
                    bool hasContent = doc.GetBinaryValue("content") != null;
                    var content = hasContent ? ReadStoredContent(doc) : string.Empty;
                    // Same truncation test as in TryGetStoredContentForMove: a full-length head
                    // with no rest, or a full-length rest, means the stored text is incomplete and
                    // the document is re-read from the source instead.
                    bool truncated = hasContent && IsStoredContentCut(doc, content);

                    // Missing date, size or content, or cut content, cannot be rebuilt faithfully,
                    // so the path goes to the source list instead.
                    if (modified == null || size == null || !hasContent || truncated)
                    {
                        needsSource.Add(path);
                        continue;
                    }

                    var ext = Path.GetExtension(path);
                    var newDoc = BuildLuceneDocument(path, ext, modified.Value, size.Value, content);
                    newDoc.Add(new NumericDocValuesField("settings_rev", settingsRev));

                    // Kapsam meta verisi ve yeniden deneme sayacı korunur.
                    CopyCoverage(ar, i, newDoc, true, true);
                    // Only a positive retry count is carried over, written both as a term and as
                    // doc values, as in CreateDocumentCoreAsync.
                    var retryStr = ReadNumericDocValue(ar, "feature_retry", i)?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(retryStr) && int.TryParse(retryStr, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int retryVal) && retryVal > 0)
                    {
                        newDoc.Add(new StringField("feature_retry", retryVal.ToString(System.Globalization.CultureInfo.InvariantCulture), Field.Store.NO));
                        newDoc.Add(new NumericDocValuesField("feature_retry", retryVal));
                    }

                    // UpdateDocument deletes every document with this exact path and adds the new
                    // one.
                    writer.UpdateDocument(new Term("path_exact", path), newDoc);
                    done++;
                    AddDoneCount(ctx, 1);

                    // Belirli aralıklarla commit edilir.
                    if (done % SearchHardMaxResults == 0)
                    {
                        // Commits run under the shared commit lock, and any commit user data is
                        // attached before each commit.
                        lock (ctx.CommitLock)
                        {
                            if (ctx.CommitUserData != null)
                                writer.SetCommitData(ctx.CommitUserData);
                            writer.Commit();
                            Interlocked.Exchange(ref ctx.LastCommitTicks, DateTime.UtcNow.Ticks);
                        }
                    }
                }
            }

            // İndekste bulunamayan yollar da tamamlanmış sayılır.
            if (pending.Count > 0)
                AddDoneCount(ctx, pending.Count);

            // Logs the part name with the counts of rewritten documents and of documents sent back
            // to the source.
            _logger.LogInformation(
                "Yeniden analiz: {Part} | {Done} doküman yeniden yazıldı, {Fallback} doküman kaynaktan yeniden işlenecek (eksik/kesik içerik)",
                Odak.Indexing.Sharding.ShardLayout.PartName(ctx.ShardId), done, needsSource.Count);

            return needsSource;
        }

        /// <summary>
        /// OCR veya ASR sınırı yükseldiyse parçadaki dokümanların kapsam bilgisini (ve gerçek uzantısını)
        /// yol bazında okur. Sınır yükselmediyse ya da okuma başarısız olursa null döner.
        /// </summary>
        private Dictionary<string, CoverageEntry> LoadCoverageIfLimitRaised(
            string partPath, OcrSettings ocr, OcrSettings prevOcr, AsrSettings prevAsr)
        {
            // Both checks compare previous settings with current ones. ASR uses the service's
            // current settings, not a parameter.
            bool ocrRaised = OcrLimitRaised(prevOcr, ocr);
            bool asrRaised = AsrLimitRaised(prevAsr, _currentAsrSettings);
            if (!ocrRaised && !asrRaised)
                return null;

            // Keys ignore case. A later document with the same path overwrites an earlier entry.
            var coverage = new Dictionary<string, CoverageEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var dir = OpenIndexDirectory(partPath);
                // A part with no index yet gives an empty dictionary, not null, so the caller
                // still treats the limit as raised.
                if (!DirectoryReader.IndexExists(dir))
                    return coverage;

                using var reader = DirectoryReader.Open(dir);
                var bytes = new BytesRef();
                foreach (var leafCtx in reader.Leaves)
                {
                    var ar = leafCtx.AtomicReader;
                    IBits liveDocs = ar.LiveDocs;
                    var pathDv = ar.GetBinaryDocValues("path_exact");
                    IBits pathDocsWithField = ar.GetDocsWithField("path_exact");

                    for (int i = 0; i < ar.MaxDoc; i++)
                    {
                        if (liveDocs != null && !liveDocs.Get(i))
                            continue;

                        string fPath;
                        // The path comes from path_exact doc values when the document has them;
                        // otherwise from stored state, and documents without either are skipped.
                        if (pathDv != null && pathDocsWithField != null && pathDocsWithField.Get(i))
                        {
                            pathDv.Get(i, bytes);
                            fPath = bytes.Utf8ToString();
                        }
                        else if (!TryReadStoredState(ar, i, out fPath, out _, out _, out _))
                        {
                            continue;
                        }

                        // Container entries are left out, matching TryPlanExtension, which never
                        // extends them.
                        if (string.IsNullOrEmpty(fPath) || fPath.Contains("||"))
                            continue;

                        coverage[fPath] = new CoverageEntry(ReadCoverage(ar, i), ReadBinaryDocValue(ar, "actual_extension", i));
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure returns null, like the "not raised" case.
                _logger.LogWarning(ex, "Kapsam bilgisi okunamadı, artımlı ekleme atlanıyor: {Part}", partPath);
                return null;
            }

            return coverage;
        }

        /// <summary>
        /// Yükselen OCR/ASR sınırı nedeniyle dosyanın kapsamının uzatılması gerekip gerekmediğini belirler;
        /// gerekiyorsa hangi özelliklerin uzatılacağını plan olarak döndürür.
        /// </summary>
        private bool TryPlanExtension(string path, long size,
            Dictionary<string, CoverageEntry> coverage, OcrSettings ocr, OcrSettings prevOcr, AsrSettings prevAsr,
            out ExtendPlan plan)
        {
            plan = default;
            // Virtual paths and paths without a coverage entry are never extended.
            if (path.Contains("||") || !coverage.TryGetValue(path, out var entry))
                return false;

            var fileExt = Path.GetExtension(path).ToLowerInvariant();
            // The stored detected type takes priority over the file extension.
            string typeExt = string.IsNullOrEmpty(entry.ActualExt) ? fileExt : entry.ActualExt;
            var cov = entry.Coverage;

            // With existing OCR coverage, extension needs a higher limit than the pages done and
            // more pages left, or an unknown total. For example, 10 done of 25 extends, but 10 of
            // 10 does not. Without coverage, the file must have been allowed under a positive
            // previous limit.
            bool extendOcr = OcrLimitRaised(prevOcr, ocr)
                && App.CurrentLimits.OcrAllowedInIndex
                && IsOcrCandidateExtension(typeExt)
                && FeatureExtAllowed(ocr.Extensions, typeExt)
                && size >= OcrMinFileBytes && size <= OcrMaxFileBytes
                && (cov.HasOcr
                    ? (EffectiveLimit(ocr.MaxPageLimit) > cov.OcrDone && (cov.OcrTotal <= 0 || cov.OcrTotal > cov.OcrDone))
                    : (prevOcr.MaxPageLimit > 0 && FeatureExtAllowed(prevOcr.Extensions, typeExt)));

            var currentAsr = _currentAsrSettings;
            // ASR is extended only for files that already have ASR coverage, under the same
            // "higher limit and more left" rule as OCR, and within the same 2 GB cap used for
            // indexing.
            bool extendAsr = AsrLimitRaised(prevAsr, currentAsr)
                && App.CurrentLimits.AsrAllowedInIndex
                && IsAsrCandidateExtension(typeExt)
                && FeatureExtAllowed(currentAsr.Extensions, typeExt)
                && size <= 2_147_483_648L
                && cov.HasAsr && EffectiveLimit(currentAsr.MaxDurationSeconds) > cov.AsrDone
                && (cov.AsrTotal <= 0 || cov.AsrTotal > cov.AsrDone);

            if (!extendOcr && !extendAsr)
                return false;

            // The plan records which of the two features to extend; false means neither is needed.
            plan = new ExtendPlan(extendOcr, extendAsr);
            return true;
        }
    }
}
