/*
 * Runs OCR over images, PDF pages and TIFF frames with a fixed pool of RapidOcr engines, each kept
 * in an engine slot handed out through a counting semaphore and a queue of free slots. RunOcrAsync
 * renders pages one after another, throttled by a page gate, and gives each page to a background
 * task. That task takes a slot, loads the requested model tier on it if needed, optionally
 * corrects page orientation, recognizes text and turns boxes into lines; results are put back in
 * page order and serialized to JSON. A second path also runs a page-structure detector and builds
 * an OcrPageLayout. Shutdown, ReleaseIfIdle and Dispose free engines only after taking every slot
 * permit, so no engine is torn down while a caller holds it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Odak.Indexing.Extraction;
using Odak.Localization;
using Odak.Models;
using Odak.Ocr.Layout;
using RapidOcrNet;
using SkiaSharp;
using Windows.Data.Pdf;

namespace Odak.Ocr
{
    /// <summary>
    /// Owns the engine pool plus the lazily loaded orientation classifier and layout detector,
    /// which all slots share; several OCR calls may run at once, bounded by the pool size.
    /// </summary>
    public class OcrService : IDisposable
    {
        /// <summary>
        /// Fallback recognition threshold that ResolveTextScore uses when RecScoreThresh is not in
        /// the range (0, 1].
        /// </summary>
        private const float DefaultTextScore = 0.5f;

        /// <summary>
        /// Eşzamanlı motor sayısı; çekirdek sayısı ve kullanılabilir RAM'e göre bir kez belirlenir.
        /// </summary>
        private static readonly int SlotCount = ComputeSlotCount();

        /// <summary>Motor başına ONNX oturum thread sayısı; çekirdeklerin ~3/4'ü slotlar arasında paylaştırılır.</summary>
        private static readonly int ThreadsPerEngine = Math.Clamp(
            (Environment.ProcessorCount * 3 / 4) / SlotCount, 1, 8);

        /// <summary>
        /// Çekirdek sayısına göre kademeli üst sınır (12→3, 24→4, 32→6, 48→8);
        /// ayrıca her motor için ~4 GB kullanılabilir RAM aranır.
        /// </summary>
        private static int ComputeSlotCount()
        {
            // Example: 16 cores give 3 by cores; 16 GB available gives 16 / 4 = 4 by RAM, so the
            // pool has min(3, 4) = 3 slots and ThreadsPerEngine is (16 * 3 / 4) / 3 = 4.
            int cores = Environment.ProcessorCount;
            int byCores = cores >= 48 ? 8
                : cores >= 32 ? 6
                : cores >= 24 ? 4
                : cores >= 12 ? 3
                : cores >= 8 ? 2
                : 1;
            // Integer division floors, so 7.9 GB counts as 7 GB, which allows 1 engine by RAM.
            long gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024 * 1024);
            // A result of 0 GB (under 1 GB, or nothing reported) leaves the core-based count
            // uncapped instead of forcing a single slot.
            int byRam = gb > 0 ? (int)Math.Max(1, gb / 4) : byCores;
            // The outer Max keeps the pool at one slot or more in every branch.
            return Math.Max(1, Math.Min(byCores, byRam));
        }

        private readonly ILogger<OcrService> _logger;
        /// <summary>Açıkken motor yükleme durumu <see cref="StatusReported"/> ile bildirilmez.</summary>
        private readonly AsyncLocal<bool> _suppressStatus = new();
        /// <summary>
        /// Raised when an engine starts and finishes loading, unless the current async flow has set
        /// _suppressStatus.
        /// </summary>
        public event Action<string>? StatusReported;
        /// <summary>
        /// The fixed set of slots; each holds at most one engine and the model tier it was built
        /// for.
        /// </summary>
        private readonly EngineSlot[] _slots =
            Enumerable.Range(0, SlotCount).Select(_ => new EngineSlot()).ToArray();
        /// <summary>
        /// Free slots waiting to be handed out; a slot leaves it in AcquireSlotAsync and returns in
        /// ReleaseSlot.
        /// </summary>
        private readonly ConcurrentQueue<EngineSlot> _freeSlots;
        /// <summary>
        /// Counts free slots, so a successful wait means the free queue should hold a slot for that
        /// caller; AcquireAllSlots takes permits from it to block every caller at once.
        /// </summary>
        private readonly SemaphoreSlim _slotGate = new(SlotCount, SlotCount);
        /// <summary>Aynı anda hazırlanıp işlenen sayfa sayısını sınırlar (slot sayısı + 1).</summary>
        private readonly SemaphoreSlim _pageGate = new(SlotCount + 1, SlotCount + 1);
        /// <summary>
        /// Created on first use under _docOriLock and then shared by every slot.
        /// </summary>
        private DocOrientationClassifier? _docOri;
        /// <summary>
        /// Keeps the missing-model message to one log entry while the check is still repeated on
        /// each call.
        /// </summary>
        private bool _docOriMissingLogged;
        private readonly object _docOriLock = new();
        /// <summary>
        /// Serializes the rotate-and-search in AcquireSlotAsync so two callers don't interleave
        /// their dequeue and re-enqueue passes.
        /// </summary>
        private readonly object _freeLock = new();
        private readonly object _layoutLock = new();
        private DocLayoutDetector? _layout;

        public OcrService(ILogger<OcrService> logger)
        {
            _logger = logger;
            // Seeding the queue with every slot matches the semaphore's initial count of
            // SlotCount.
            _freeSlots = new ConcurrentQueue<EngineSlot>(_slots);
        }

        /// <summary>
        /// Arka planda varsayılan model ile bir motoru yükler ki
        /// kullanıcının ilk OCR işlemi yükleme beklemesin.
        /// </summary>
        public void WarmUp()
        {
            // Fire-and-forget: returns at once, and any failure, such as missing model files, is
            // only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Loads the "small" tier, the same default NormalizeTier falls back to; this
                    // takes a slot like a normal request and releases it afterwards.
                    await EnsureEngineAsync("small", CancellationToken.None).ConfigureAwait(false);
                    _logger.LogInformation("OcrService: WarmUp tamamlandı.");
                }
                catch (Exception ex) { _logger.LogWarning(ex, "OcrService: WarmUp başarısız (modeller eksik olabilir)."); }
            });
        }

        /// <summary>Motorları başlatır (ilk kullanımda/uygulama açılışında çağrılır).</summary>
        public void Initialize() { if (_slots[0].Ocr is null) WarmUp(); }

        /// <summary>Uygulama kapanırken motorları kapat.</summary>
        public void Shutdown()
        {
            _logger.LogInformation("OcrService: Shutdown çağrıldı.");
            // Waits up to 10 seconds for running work before giving up on freeing the engines.
            StopAllWorkers();
        }

        /// <summary>
        /// Dosya/PDF için bellek içinde OCR. Sonuç JSON dizisi olarak döner; her satır için PageNumber 1 tabanlı sayfadır.
        /// Sayfalar paralel taranır; çıktı sayfa sırasını korur.
        /// </summary>
        /// <param name="startPage">
        /// Başlangıç dizini (0 tabanlı); <c>MaxPageLimit</c> ile belirlenen sınırın içinde tutulur.
        /// Sonuç satırlarının <c>PageNumber</c>'ları 1 tabanlı kaynak sayfasıdır.
        /// </param>
        /// <param name="onPageRange">
        /// İşlenecek sayfa sınırı ve belgenin toplam sayfa sayısı belirlendiğinde bir kez çağrılır.
        /// </param>
        public async Task<string> RunOcrAsync(
            string filePath, OcrSettings settings, IProgress<string>? progress,
            CancellationToken token = default,
            Action? onFailure = null,
            string? extOverride = null,
            int startPage = 0,
            Action<int, int>? onPageRange = null)
        {
            // Setting this AsyncLocal hides engine-loading status for this call and for the tasks
            // it starts, since they inherit the execution context; progress messages are reported
            // instead.
            _suppressStatus.Value = true;
            progress?.Report(Loc.T("OcrSvc_Preparing"));
            try
            {
                token.ThrowIfCancellationRequested();
                // extOverride lets callers pick the file type when the path's extension does not
                // show it; lower-casing makes ".TIFF" match the ".tif" prefix check.
                string ext = (string.IsNullOrEmpty(extOverride) ? Path.GetExtension(filePath) : extOverride)
                    .ToLowerInvariant();
                // A DPI of 0 or less in settings falls back to 200.
                int dpi = settings.PdfRenderDpi > 0 ? settings.PdfRenderDpi : 200;
                PdfDocument? pdfDoc = null;
                // Formats other than PDF and TIFF are handled as a single page.
                int pageCount = 1;
                if (ext == ".pdf")
                {
                    pdfDoc = await FileProcessor.LoadPdfDocumentAsync(filePath).ConfigureAwait(false);
                    // An unopenable PDF reports failure and yields an empty JSON array rather than
                    // throwing.
                    if (pdfDoc == null) { _logger.LogWarning("RunOcrAsync: PDF açılamadı: {F}", filePath); onFailure?.Invoke(); return "[]"; }
                    pageCount = (int)pdfDoc.PageCount;
                }
                else if (ext.StartsWith(".tif"))
                    pageCount = FileProcessor.GetTiffPageCount(filePath);
                // MaxPageLimit 0 means no limit; for example a 30-page file with limit 10
                // processes pages 1 to 10.
                int limit = settings.MaxPageLimit == 0 ? pageCount : Math.Min(pageCount, settings.MaxPageLimit);
                // Keeps at least one page when the reported page count is 0 or less.
                if (limit <= 0) limit = 1;
                // Called once, before any page is rendered, with the page limit and the full page
                // count.
                onPageRange?.Invoke(limit, pageCount);
                // startPage is clamped into [0, limit]; a start of 12 with limit 10 becomes 10, so
                // the loop runs no pages and the result is "[]".
                int startIndex = Math.Clamp(startPage, 0, limit);
                var allLines = new List<OcrLine>();
                // Indexed by page so tasks that finish out of order still produce page order;
                // pages before startIndex and failed pages stay null.
                var pageResults = new List<OcrLine>[limit];
                var running = new List<Task>();
                try
                {
                    // Rendering runs one page at a time on this flow; only recognition runs in
                    // parallel.
                    for (int pageIndex = startIndex; pageIndex < limit; pageIndex++)
                    {
                        token.ThrowIfCancellationRequested();
                        progress?.Report(Loc.F("OcrSvc_PageProgressFormat", pageIndex + 1, limit));
                        // Waiting before rendering bounds how many rendered pages sit in memory:
                        // one more than the slot count, so the next page can be rendered while
                        // every slot is busy.
                        await _pageGate.WaitAsync(token).ConfigureAwait(false);
                        // A per-iteration copy so the task's closure sees this page's index.
                        int pageIndexCaptured = pageIndex;

                        byte[]? pagePng = null;
                        BitmapSource? pageBitmap = null;
                        try
                        {
                            if (pdfDoc != null)
                                pagePng = await FileProcessor.RenderPdfPageToPngAsync(
                                    pdfDoc, pageIndexCaptured, dpi).ConfigureAwait(false);
                            else
                                pageBitmap = await FileProcessor.LoadImageOrPdfPageAsync(
                                    filePath, pageIndexCaptured, dpi, ext).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "RunOcrAsync: Sayfa {P} okunamadı. {F}",
                                pageIndexCaptured + 1, filePath);
                        }
                        // A page that produced neither PNG bytes nor a bitmap reports failure but
                        // does not stop the remaining pages; onFailure can therefore fire more
                        // than once per call.
                        if (pagePng == null && pageBitmap == null)
                            onFailure?.Invoke();

                        if (pagePng == null && pageBitmap == null)
                        {
                            // No task will run for this page, so the gate permit is returned here.
                            _pageGate.Release();
                            continue;
                        }

                        // Started with CancellationToken.None so the task always runs and its
                        // finally always releases the page gate; cancellation is observed through
                        // the token inside.
                        running.Add(Task.Run(async () =>
                        {
                            try
                            {
                                // PDF pages arrive as PNG bytes, other formats as a BitmapSource.
                                var lines = pagePng != null
                                    ? await ProcessSingleImageAsync(pagePng, settings, token).ConfigureAwait(false)
                                    : await ProcessBitmapSourceAsync(pageBitmap!, settings, token).ConfigureAwait(false);
                                // PageNumber is 1-based: page index 0 becomes page 1.
                                foreach (var line in lines) line.PageNumber = pageIndexCaptured + 1;
                                // Each task writes only its own index, so the shared array needs
                                // no lock.
                                pageResults[pageIndexCaptured] = lines;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // A failed page is logged and left null; the other pages still
                                // contribute.
                                onFailure?.Invoke();
                                _logger.LogWarning(ex, "RunOcrAsync: Sayfa {P} atlandı. {F}",
                                    (pageIndexCaptured + 1), filePath);
                            }
                            finally { _pageGate.Release(); }
                        }, CancellationToken.None));
                    }
                }
                finally
                {
#pragma warning disable CA1416 // Validate platform compatibility
                    // The PDF can be closed before waiting because running tasks use only the
                    // already rendered bytes or bitmaps.
                    FileProcessor.ClosePdfDocument(pdfDoc);
#pragma warning restore CA1416
                    // Every started task is awaited even on cancellation or error, so none outlive
                    // the call; cancellation is swallowed here only when the token is set and is
                    // rethrown just below.
                    try { await Task.WhenAll(running).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                }

                token.ThrowIfCancellationRequested();
                // Concatenates the per-page results in page order, skipping pages with no result.
                foreach (var pl in pageResults)
                    if (pl != null) allLines.AddRange(pl);

                // Produces a JSON array of OcrLine objects; an empty page set gives "[]".
                return System.Text.Json.JsonSerializer.Serialize(allLines);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any error other than cancellation reports failure and returns an empty array;
                // cancellation propagates to the caller.
                onFailure?.Invoke();
                _logger.LogWarning(ex, "RunOcrAsync: {FilePath}", filePath);
                return "[]";
            }
        }

        public Task<List<OcrLine>> ProcessSingleImageAsync(
            byte[] imageBytes, OcrSettings settings, CancellationToken token = default)
        {
            // Null input gives an empty result; decoding is deferred into the factory so it runs
            // on the worker after a slot is held, and an undecodable image makes SKBitmap.Decode
            // return null, which also yields an empty list.
            if (imageBytes == null) return Task.FromResult(new List<OcrLine>());
            return ProcessCoreAsync(() => SKBitmap.Decode(imageBytes), settings, token);
        }

        public Task<List<OcrLine>> ProcessBitmapSourceAsync(
            BitmapSource image, OcrSettings settings, CancellationToken token = default)
        {
            if (image == null) return Task.FromResult(new List<OcrLine>());
            // Conversion is likewise deferred into the worker and runs only after a slot is held.
            return ProcessCoreAsync(() => ToSkBitmap(image), settings, token);
        }

        /// <summary>
        /// Sayfa yapısı modelinin dosyalarının bulunduğu dizin.
        /// </summary>
        private static string LayoutModelDir =>
            Path.Combine(AppContext.BaseDirectory, "OcrModels", "layout_v3");

        /// <summary>
        /// The layout path needs both the ONNX model and its configuration file.
        /// </summary>
        public bool IsLayoutAvailable =>
            File.Exists(Path.Combine(LayoutModelDir, "inference.onnx")) &&
            File.Exists(Path.Combine(LayoutModelDir, "inference.yml"));

        /// <summary>
        /// Sayfayı OCR'layıp sayfa yapısı modelinin bölgeleriyle birlikte düzen olarak döndürür.
        /// Model bölge bulamazsa veya algılama başarısız olursa metin odaklı düzene dönülür.
        /// </summary>
        public async Task<OcrPageLayout> ProcessBitmapSourceLayoutAsync(
            BitmapSource image, OcrSettings settings, CancellationToken token = default)
        {
            // Unlike the plain path, a layout model that cannot be loaded throws here instead of
            // falling back.
            if (image == null) return new OcrPageLayout();
            var layout = GetLayout()
                ?? throw new InvalidOperationException(Loc.T("OcrSvc_LayoutLoadFailed"));
            token.ThrowIfCancellationRequested();
            string modelTier = NormalizeTier(settings.ModelSize);
            // Prefers a free slot already loaded with this tier so no engine has to be reloaded.
            var slot = await AcquireSlotAsync(token, modelTier).ConfigureAwait(false);
            try
            {
                EnsureEngineOnSlot(slot, modelTier);
                var ocr = slot.Ocr ?? throw new InvalidOperationException(Loc.T("OcrSvc_EngineInitFailed"));
                // Word-level boxes are requested on top of line boxes, which the plain text path
                // does not ask for.
                var options = RapidOcrOptions.PPOCRv6 with
                {
                    TextScore = ResolveTextScore(settings),
                    DoAngle = settings.UseTextLineOrientation,
                    ReturnWordBox = true
                };
                // Null when the setting is off or the orientation model is missing or failed to
                // load.
                var docOri = settings.UseDocOrientation ? GetDocOri() : null;
                var result = await Task.Run(() =>
                {
                    // A null result marks cancellation and is replaced by an empty layout below.
                    if (token.IsCancellationRequested) return (OcrPageLayout?)null;
                    // The bitmap is built and disposed inside the worker.
                    using var bitmap = ToSkBitmap(image);
                    return bitmap == null ? new OcrPageLayout()
                        : OcrBitmapToLayout(ocr, bitmap, options, docOri, layout, token, _logger);
                }, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                result ??= new OcrPageLayout();
                // DPI comes from the source image, not from the possibly rotated working bitmap.
                result.Dpi = ResolveDpi(image);
                return result;
            }
            finally { ReleaseSlot(slot); }
        }

        // Görüntünün kendi DPI'si makulse (ve WPF'in varsayılan 96'sı değilse) o kullanılır;
        // aksi hâlde büyük görüntülerde DPI, piksel genişliğinden A4 sayfa varsayımıyla tahmin edilir.
        private static double ResolveDpi(System.Windows.Media.Imaging.BitmapSource image)
        {
            // Example: a DpiX of 300 is kept; 96, or 96.5 which is within 1 of 96, is treated as
            // unset.
            double dpi = image.DpiX;
            if (dpi >= 72 && dpi <= 1200 && Math.Abs(dpi - 96) > 1) return dpi;
            // Images 1400 px wide or less are treated as plain 96 DPI screen images.
            if (image.PixelWidth <= 1400) return 96;
            double inchWidth = image.PixelWidth > image.PixelHeight ? 11.69 : 8.27; // Yatay ↔ dikey A4 genişliği (inç)
            // Example: a 2480 × 3508 portrait image gives 2480 / 8.27 ≈ 300; a 3508 × 2480
            // landscape one gives 3508 / 11.69 ≈ 300.
            return image.PixelWidth / inchWidth;
        }

        /// <summary>
        /// Sayfa yapısı modelini ilk kullanımda yükleyip önbelleğe alır; model yoksa veya yüklenemezse null döner.
        /// </summary>
        private DocLayoutDetector? GetLayout()
        {
            // The lock ensures the detector is built once even when several layout requests arrive
            // together.
            lock (_layoutLock)
            {
                if (_layout != null) return _layout;
                // Rechecked on every call, so model files added later are picked up.
                if (!IsLayoutAvailable) return null;
                try
                {
                    _layout = new DocLayoutDetector(LayoutModelDir);
                    _logger.LogInformation("OcrService: Sayfa yapısı modeli yüklendi. {Cfg}", _layout.ConfigSummary);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OcrService: Sayfa yapısı modeli yüklenemedi.");
                    // A failed load is not cached, so the next call tries again.
                    _layout = null;
                }
                return _layout;
            }
        }

        private async Task<List<OcrLine>> ProcessCoreAsync(
            Func<SKBitmap?> bitmapFactory, OcrSettings settings, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string modelTier = NormalizeTier(settings.ModelSize);
            // The slot stays held until the finally block, so only this call touches its engine
            // meanwhile.
            var slot = await AcquireSlotAsync(token, modelTier).ConfigureAwait(false);
            try
            {
                // If the slot holds another tier, its engine is disposed and the requested one is
                // loaded in its place.
                EnsureEngineOnSlot(slot, modelTier);
                var engine = slot.Ocr ?? throw new InvalidOperationException(Loc.T("OcrSvc_EngineInitFailed"));
                // Copies the library's preset and overrides only the threshold and line-angle
                // setting.
                var options = RapidOcrOptions.PPOCRv6 with
                {
                    TextScore = ResolveTextScore(settings),
                    DoAngle = settings.UseTextLineOrientation
                };
                var docOri = settings.UseDocOrientation ? GetDocOri() : null;
                // Recognition runs on the thread pool so the caller's thread is not blocked.
                var lines = await Task.Run(() =>
                {
                    if (token.IsCancellationRequested) return (List<OcrLine>?)null;
                    // The bitmap is created here, after a slot is held, and disposed when
                    // recognition returns.
                    using var bitmap = bitmapFactory();
                    return bitmap == null ? new List<OcrLine>()
                        : OcrBitmapToLines(engine, bitmap, options, docOri, settings.KeepLayout, token);
                }, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // A null result from the cancellation path becomes an empty list.
                return lines ?? new List<OcrLine>();
            }
            finally { ReleaseSlot(slot); }
        }

        /// <summary>
        /// Boş bir motor slotu alır; varsa istenen modeli zaten yüklemiş olan slotu tercih eder.
        /// </summary>
        private async Task<EngineSlot> AcquireSlotAsync(CancellationToken token, string? preferredKey = null)
        {
            // Taking a permit first means a free slot is normally queued for this caller.
            await _slotGate.WaitAsync(token).ConfigureAwait(false);
            lock (_freeLock)
            {
                // One pass through the queue: each slot is taken off and, unless it matches, put
                // back at the tail; n caps the pass at the queue's size. Example: [A tiny, B
                // small, C empty] asking for small moves A to the end and returns B, leaving [C,
                // A].
                if (preferredKey is not null)
                {
                    int n = _freeSlots.Count;
                    for (int i = 0; i < n; i++)
                    {
                        if (!_freeSlots.TryDequeue(out var s)) break;
                        if (s.ModelKey == preferredKey) return s;
                        _freeSlots.Enqueue(s);
                    }
                }
                // With no matching tier the oldest free slot is used and its engine will be
                // reloaded.
                if (_freeSlots.TryDequeue(out var free)) return free;
            }
            // The permit taken above is handed back before throwing so the count stays equal to
            // the free queue.
            _slotGate.Release();
            throw new InvalidOperationException("OCR motor havuzu tutarsız durumda.");
        }

        private void ReleaseSlot(EngineSlot slot)
        {
            // The slot is queued before the permit is released so a waiter woken by the semaphore
            // finds it.
            _freeSlots.Enqueue(slot);
            _slotGate.Release();
        }

        /// <summary>Tüm slotları almaya çalışır (süre boyunca yeni OCR işleri bekler). Dönüş: alınan sayı.</summary>
        private int AcquireAllSlots(TimeSpan totalTimeout)
        {
            // Takes semaphore permits only, not queue entries; the caller must release exactly the
            // number returned.
            int acquired = 0;
            // A zero or negative timeout makes this a non-blocking attempt.
            if (totalTimeout <= TimeSpan.Zero)
            {
                for (int i = 0; i < SlotCount; i++)
                {
                    if (!_slotGate.Wait(0)) break;
                    acquired++;
                }
                return acquired;
            }

            // One deadline for all waits, so the total wait never exceeds the timeout: with 10 s
            // and 3 slots, a first wait of 4 s leaves 6 s for the rest.
            var deadline = DateTime.UtcNow + totalTimeout;
            for (int i = 0; i < SlotCount; i++)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !_slotGate.Wait(remaining)) break;
                acquired++;
            }
            return acquired;
        }

        private void DisposeAllEngines()
        {
            // Callers run this only while holding every permit, so no slot is in use.
            foreach (var slot in _slots)
            {
                // Errors from disposing an engine are ignored so the other slots are still
                // cleared.
                try { slot.Ocr?.Dispose(); } catch { }
                slot.Ocr = null;
                // Clearing the key makes EnsureEngineOnSlot reload the engine on the next request.
                slot.ModelKey = null;
            }
        }

        // ── Bitmap dönüşümleri ──────────────────────────────────────────────

        private static SKBitmap? ToSkBitmap(BitmapSource image)
        {
            BitmapSource src = image;
            // Converting to Pbgra32 gives the same byte layout as Skia's premultiplied Bgra8888,
            // so pixels can be copied directly.
            if (src.Format != PixelFormats.Pbgra32)
                src = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);

            int width = src.PixelWidth;
            int height = src.PixelHeight;
            // An empty image returns null, which the callers turn into an empty result.
            if (width <= 0 || height <= 0) return null;

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var wrapped = new SKBitmap(info);
            // Int32Rect.Empty copies the whole image, using Skia's row stride.
            src.CopyPixels(Int32Rect.Empty, wrapped.GetPixels(), wrapped.ByteCount, wrapped.RowBytes);

            // Saydam pikseller beyaz zemin üzerine çizilir.
            var opaque = new SKBitmap(info);
            // Drawing onto white makes transparent areas white rather than black before
            // recognition.
            using (var canvas = new SKCanvas(opaque))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(wrapped, 0, 0);
            }

            // The caller owns the returned bitmap and must dispose it.
            return opaque;
        }

        // ── Yükleme / motor ────────────────────────────────────────────────

        /// <summary>
        /// Bir slot alıp üzerine istenen modelin motorunu yükler.
        /// </summary>
        private async Task EnsureEngineAsync(string modelKey, CancellationToken token)
        {
            // Shares the pool with normal requests and prefers a slot already holding this tier.
            var slot = await AcquireSlotAsync(token, modelKey).ConfigureAwait(false);
            try { EnsureEngineOnSlot(slot, modelKey); }
            finally { ReleaseSlot(slot); }
        }

        private void EnsureEngineOnSlot(EngineSlot slot, string modelKey)
        {
            // Fast path: the slot already has a ready engine for this tier.
            if (slot.Ocr != null && slot.ModelKey == modelKey) return;

            // Suppressed within RunOcrAsync, which reports its own progress.
            if (!_suppressStatus.Value) StatusReported?.Invoke(Loc.T("OcrSvc_ModelsLoading"));
            _logger.LogInformation("OcrService: Motor yükleniyor (model={M}, havuz {Slots} × {Threads} thread).",
                modelKey, SlotCount, ThreadsPerEngine);
            // The old engine is dropped and the key cleared first, so a failed load leaves the
            // slot empty rather than paired with the wrong tier.
            slot.Ocr?.Dispose();
            slot.Ocr = null;
            slot.ModelKey = null;

            var models = GetModelSet(modelKey);

            // All four files are checked before any engine is built; the first missing one throws
            // and the slot stays empty.
            foreach (var path in new[] { models.DetModelPath, models.ClsModelPath, models.RecModelPath, models.KeysPath })
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _logger.LogError("OcrService: Model dosyası bulunamadı: {Path}", path);
                    throw new FileNotFoundException(Loc.T("OcrSvc_ModelFileMissing"), path);
                }
            }

            const int InitDeviceCpu = 0;
            try
            {
                using var sessionOptions = RapidOcr.GetDefaultSessionOptions(InitDeviceCpu);
                // Each engine gets its share of the threads computed for the pool, with a single
                // inter-op thread.
                sessionOptions.IntraOpNumThreads = ThreadsPerEngine;
                sessionOptions.InterOpNumThreads = 1;
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                // Boştaki thread'lerin CPU'yu meşgul etmemesi için spin kapatılır.
                sessionOptions.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
                sessionOptions.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
                var ocr = new RapidOcr();
                ocr.InitModels(models, sessionOptions);
                // The engine is stored only after InitModels succeeds.
                slot.Ocr = ocr;
                _logger.LogInformation("OcrService: Motor hazır (CPU).");
            }
            catch (Exception ocrEx)
            {
                // After logging diagnostics the original exception is rethrown to the caller.
                _logger.LogError(ocrEx, "OcrService: Motor başlatılamadı. ONNX Runtime yerel kütüphanesi yüklenemiyor.");
                LogOnnxDiagnostics();
                throw;
            }

            // The key is set last, so a non-null key always goes with a ready engine.
            slot.ModelKey = modelKey;

            if (!_suppressStatus.Value) StatusReported?.Invoke(Loc.T("OcrSvc_ModelsReady"));
        }

        /// <summary>
        /// Motor başlatılamadığında hangi ONNX Runtime dosyalarının bulunduğunu, hangi sağlayıcıların
        /// kullanılabildiğini ve hangi modüllerin yüklü olduğunu günlüğe yazar.
        /// </summary>
        private void LogOnnxDiagnostics()
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                // Checks both the application folder and the runtimes native folder for the ONNX
                // Runtime library.
                var native = Path.Combine(baseDir, "runtimes", "win-x64", "native");
                _logger.LogError("ONNX teşhis — BaseDirectory: {Dir}", baseDir);

                foreach (var dir in new[] { baseDir, native })
                {
                    if (!Directory.Exists(dir)) { _logger.LogError("ONNX teşhis — Klasör yok: {Dir}", dir); continue; }
                    var dlls = Directory.GetFiles(dir, "onnxruntime*.dll").Distinct();
                    bool any = false;
                    foreach (var p in dlls)
                    {
                        any = true;
                        var fi = new FileInfo(p);
                        _logger.LogError("ONNX teşhis — {Dir}\\{File} ({Size} bayt)", dir, fi.Name, fi.Length);
                    }
                    if (!any) _logger.LogError("ONNX teşhis — {Dir} içinde onnxruntime dosyası yok.", dir);
                }

                try
                {
                    // Kept in its own try because listing providers itself needs the native
                    // library to load.
                    var providers = string.Join(", ", OrtEnv.Instance().GetAvailableProviders());
                    _logger.LogError("ONNX teşhis — Sağlayıcılar: {Providers}", providers);
                }
                catch (Exception pex)
                {
                    _logger.LogError(pex, "ONNX teşhis — Sağlayıcı listesi alınamadı (yerel DLL yüklenemiyor).");
                }

                // Lists loaded process modules whose name contains "onnx", ignoring case.
                foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                {
                    if (m.ModuleName.IndexOf("onnx", StringComparison.OrdinalIgnoreCase) >= 0)
                        _logger.LogError("ONNX teşhis — Yüklü modül: {Module}", m.FileName);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "ONNX teşhis toplanamadı."); }
        }

        /// <summary>Ayar dosyasından gelen seçimi yükleme anahtarına çevirir.</summary>
        private static string NormalizeTier(string? modelSize)
        {
            // Null becomes "small"; case and surrounding spaces are ignored, so " Medium " becomes
            // "medium".
            string key = (modelSize ?? "small").Trim().ToLowerInvariant();
            // Unknown values fall back to "small".
            return key switch
            {
                "tiny" => "tiny",
                "small" => "small",
                "medium" => "medium",
                // Eski sürüm ayarları için geriye dönük eşleme
                "dengeli" => "small",
                "balanced" => "small",
                _ => "small",
            };
        }

        /// <summary>
        /// Tanıma eşiği. 0 ile 1 aralığı dışındaki değerlerde varsayılan eşik kullanılır.
        /// </summary>
        private static float ResolveTextScore(OcrSettings settings)
        {
            double raw = settings.RecScoreThresh;
            // Example: 0.7 is used as given and 1.0 is accepted, while 0, a negative value or 1.5
            // fall back to 0.5.
            if (raw is > 0 and <= 1.0) return (float)raw;
            return DefaultTextScore;
        }

        /// <summary>
        /// Builds the library's model set for the tier, then points each file at the local model
        /// folders.
        /// </summary>
        private static RapidOcrModelSet GetModelSet(string modelKey)
        {
            // Modeller v6 klasöründen alınır; sınıflandırıcı için v6'da yoksa v5 klasörüne de bakılır.
            var template = modelKey switch
            {
                "tiny" => RapidOcrModelSet.PPOCRv6Tiny,
                "medium" => RapidOcrModelSet.PPOCRv6Medium,
                _ => RapidOcrModelSet.PPOCRv6Small
            };

            string baseDir = AppContext.BaseDirectory;
            string v6 = Path.Combine(baseDir, "OcrModels", "v6");
            string v5 = Path.Combine(baseDir, "OcrModels", "v5");
            // Only the classifier may come from the v5 folder; the other files are looked up in v6
            // alone.
            return template with
            {
                DetModelPath = ResolveModelFile(template.DetModelPath, v6),
                ClsModelPath = ResolveModelFile(template.ClsModelPath, v6, v5),
                RecModelPath = ResolveModelFile(template.RecModelPath, v6),
                KeysPath = ResolveModelFile(template.KeysPath, v6)
            };
        }

        /// <summary>
        /// Kütüphanenin beklediği dosya adının diskte kısa adla da bulunabileceği varsayılır.
        /// Her klasörde önce kısa, sonra uzun ad aranır; hiçbiri yoksa ilk klasördeki kısa ad döner.
        /// </summary>
        private static string ResolveModelFile(string libraryPath, params string[] folders)
        {
            // Folders are searched in order, short name before full name in each.
            string fileName = Path.GetFileName(libraryPath);
            string shortName = ShortModelName(fileName);
            foreach (string folder in folders)
            {
                string shortPath = Path.Combine(folder, shortName);
                if (File.Exists(shortPath)) return shortPath;
                string longPath = Path.Combine(folder, fileName);
                if (File.Exists(longPath)) return longPath;
            }
            // When nothing exists, a path is still returned so EnsureEngineOnSlot can report which
            // file is missing; at least one folder must be given.
            return Path.Combine(folders[0], shortName);
        }

        private static string ShortModelName(string original)
        {
            string ext = Path.GetExtension(original);
            string name = Path.GetFileNameWithoutExtension(original);
            // Any name containing "textline_ori_cls" becomes "cls" plus its extension.
            if (name.Contains("textline_ori_cls", StringComparison.OrdinalIgnoreCase))
                return "cls" + ext;
            // Strips a leading "PP-OCRv" or "ppocrv" prefix with its digits and underscore,
            // ignoring case: a name like "PP-OCRv6_det.onnx" becomes "det.onnx".
            name = System.Text.RegularExpressions.Regex.Replace(
                name, @"^(PP-OCRv\d+_|ppocrv\d+_)", string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return name + ext;
        }

        private DocOrientationClassifier? GetDocOri()
        {
            // Loaded once under the lock and shared by all slots.
            lock (_docOriLock)
            {
                if (_docOri != null) return _docOri;
                string path = Path.Combine(AppContext.BaseDirectory, "OcrModels", "doc_ori", "inference.onnx");
                // The file check repeats on every call, so a model added later is used.
                if (!File.Exists(path))
                {
                    if (!_docOriMissingLogged)
                    {
                        _logger.LogInformation("OcrService: Belge yönü modeli yok, atlanıyor: {P}", path);
                        _docOriMissingLogged = true;
                    }
                    return null;
                }
                try { _docOri = new DocOrientationClassifier(path); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OcrService: Belge yönü modeli yüklenemedi.");
                    // A failed load is not cached and will be retried on the next call.
                    _docOri = null;
                }
                return _docOri;
            }
        }

        private static List<OcrLine> OcrBitmapToLines(
            RapidOcr ocr, SKBitmap src, RapidOcrOptions options, DocOrientationClassifier? docOri, bool keepLayout,
            CancellationToken token)
        {
            // work points at the source until a rotated copy replaces it; only that copy is
            // disposed here.
            SKBitmap work = src;
            SKBitmap? rotated = null;
            try
            {
                if (docOri != null)
                {
                    int angle = docOri.PredictAngle(work);
                    // Example: a predicted angle of 90 gives a 270° clockwise correction, and 0
                    // gives no rotation.
                    int correction = (360 - angle) % 360;
                    if (correction != 0)
                    {
                        rotated = RotateBitmapCw(work, correction);
                        work = rotated;
                    }
                }
                // The null return marks cancellation; ProcessCoreAsync turns it into an empty
                // list.
                if (token.IsCancellationRequested) return null!;

                var result = ocr.Detect(work, options);

                // Each text block's polygon is reduced to an axis-aligned box from the min and max
                // of its points.
                var items = new List<(string Text, float Left, float Top, float Right, float Bottom)>();
                foreach (var tb in result.TextBlocks)
                {
                    // Blocks with blank text are dropped before fixing and layout.
                    if (string.IsNullOrWhiteSpace(tb.Text)) continue;
                    float left = float.MaxValue, top = float.MaxValue;
                    float right = float.MinValue, bottom = float.MinValue;
                    foreach (var p in tb.BoxPoints)
                    {
                        if (p.X < left) left = p.X; if (p.X > right) right = p.X;
                        if (p.Y < top) top = p.Y; if (p.Y > bottom) bottom = p.Y;
                    }
                    items.Add((tb.Text, left, top, right, bottom));
                }

                if (items.Count == 0) return new List<OcrLine>();

                // The language check runs once over all texts of the page, then each text is fixed
                // with that result.
                bool turkish = OcrTextFixer.IsTurkish(items.Select(x => x.Text));
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    items[i] = (OcrTextFixer.FixText(it.Text, turkish), it.Left, it.Top, it.Right, it.Bottom);
                }

                // Without layout, each block becomes one OcrLine in the engine's order, and texts
                // left blank after fixing are dropped.
                if (!keepLayout)
                    return items.Select(x => x.Text).Where(t => !string.IsNullOrWhiteSpace(t))
                                .Select(t => new OcrLine { Text = t }).ToList();

                // The middle element of the sorted heights, the upper one for an even count:
                // heights [10, 12, 30, 40] give 30; 20 is used if none is positive.
                var heights = items.Select(x => x.Bottom - x.Top).Where(h => h > 0).ToList();
                float medianHeight = heights.Count > 0
                    ? heights.OrderBy(h => h).ElementAt(heights.Count / 2) : 20f;

                var lineText = BuildLayoutText(
                    items.Select(x => new LayoutItem
                    {
                        Text = x.Text, Left = x.Left, Right = x.Right,
                        Top = x.Top, Bottom = x.Bottom,
                        Height = x.Bottom - x.Top, Width = x.Right - x.Left
                    }).ToList(), medianHeight);

                var lines = new List<OcrLine>();
                // Normalized because AppendLine may write CRLF; each text line of the layout
                // becomes one OcrLine.
                foreach (string text in lineText.Replace("\r\n", "\n").Split('\n'))
                    lines.Add(new OcrLine { Text = text });
                if (lines.Count == 0) lines.Add(new OcrLine { Text = string.Empty });
                return lines;
            }
            finally
            {
                // The source bitmap belongs to the caller and is not disposed here.
                rotated?.Dispose();
            }
        }

        /// <summary>
        /// Gerekirse sayfayı belge yönüne göre düzeltir, metni tanır ve sayfa yapısı bölgeleriyle
        /// birlikte düzen oluşturur. Bölge algılama başarısız olursa boş bölge listesiyle devam edilir.
        /// </summary>
        private static OcrPageLayout OcrBitmapToLayout(
            RapidOcr ocr, SKBitmap src, RapidOcrOptions options, DocOrientationClassifier? docOri,
            DocLayoutDetector layout, CancellationToken token, ILogger<OcrService> logger)
        {
            // As in the plain path, recognition and layout detection both run on the
            // orientation-corrected image.
            SKBitmap work = src;
            SKBitmap? rotated = null;
            try
            {
                if (docOri != null)
                {
                    int angle = docOri.PredictAngle(work);
                    int correction = (360 - angle) % 360;
                    if (correction != 0)
                    {
                        rotated = RotateBitmapCw(work, correction);
                        work = rotated;
                    }
                }
                if (token.IsCancellationRequested) return null!;

                var result = ocr.Detect(work, options);
                // Checked again because recognition can take long before the layout detector
                // starts.
                if (token.IsCancellationRequested) return null!;

                List<LayoutRegion> regions;
                try
                {
                    // Run on the same working image as recognition so region and text coordinates
                    // match.
                    regions = layout.Detect(work);
                    // An empty result is only logged; the page is still built from text alone.
                    if (regions.Count == 0)
                    {
                        logger.LogWarning("OcrBitmapToLayout: Sayfa yapısı modeli bölge bulamadı; metin odaklı düzene dönülüyor.");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "OcrBitmapToLayout: Sayfa yapısı algılanamadı; metin odaklı düzene dönülüyor.");
                    // Detector errors are logged and replaced by an empty region list instead of
                    // failing the page.
                    regions = new List<LayoutRegion>();
                }

                // The builder receives the recognition result, the working image and the regions.
                return OcrPageBuilder.Build(result, work, regions);
            }
            finally
            {
                rotated?.Dispose();
            }
        }

        // ── Yardımcılar ────────────────────────────────────────────────────

        private sealed class EngineSlot
        {
            /// <summary>
            /// Written only while the slot is held, or by DisposeAllEngines while every permit is
            /// held.
            /// </summary>
            public RapidOcr? Ocr;
            public string? ModelKey;
        }

        /// <summary>
        /// Height and Width are stored once per box for the layout passes.
        /// </summary>
        private sealed class LayoutItem
        {
            public string Text = "";
            public float Left, Right, Top, Bottom, Height, Width;
        }

        private readonly struct PixelView
        {
            public readonly SKColor[] Px;
            public readonly int W, H;
            public PixelView(SKBitmap bmp) { Px = bmp.Pixels; W = bmp.Width; H = bmp.Height; }
            public SKColor Get(int x, int y) => Px[y * W + x];
        }

        private static SKBitmap RotateBitmapCw(SKBitmap src, int degrees)
        {
            // Normalizes any angle into [0, 360): -90 becomes 270.
            degrees = ((degrees % 360) + 360) % 360;
            // A copy is returned even with no rotation, so the caller can always dispose the
            // result.
            if (degrees == 0) return src.Copy();

            // Quarter turns swap width and height: a 400 × 300 source turned 90° gives a 300 × 400
            // bitmap.
            bool swap = degrees == 90 || degrees == 270;
            int w = swap ? src.Height : src.Width;
            int h = swap ? src.Width : src.Height;

            var rotated = new SKBitmap(w, h, isOpaque: false);
            using var canvas = new SKCanvas(rotated);
            // White fills any area the rotated source does not cover.
            canvas.Clear(SKColors.White);
            // Rotates about the centre: the origin moves to the target centre, the canvas turns,
            // then the source is shifted back by half its own size.
            canvas.Translate(w / 2f, h / 2f);
            canvas.RotateDegrees(degrees);
            canvas.Translate(-src.Width / 2f, -src.Height / 2f);
            canvas.DrawBitmap(src, 0, 0);
            return rotated;
        }

        /// <summary>
        /// Kutuların ortanca en/boy oranı 1'in altındaysa (dikey metin) <see cref="BuildRotatedText"/>;
        /// aksi hâlde kutu geometrisi ve boşluklara göre hizalayan <see cref="BuildHorizontalText"/> çağrılır.
        /// </summary>
        private static string BuildLayoutText(List<LayoutItem> items, float medianHeight)
        {
            if (items.Count == 0) return string.Empty;
            // A non-positive median height is replaced by 20.
            if (medianHeight <= 0) medianHeight = 20f;
            // Boxes narrower than tall (ratio below 1) indicate vertical text; with no positive
            // heights the ratio defaults to 2, i.e. horizontal.
            var ratios = items.Where(i => i.Height > 0).Select(i => i.Width / i.Height).ToList();
            float medianRatio = ratios.Count > 0 ? ratios.OrderBy(a => a).ElementAt(ratios.Count / 2) : 2.0f;
            return medianRatio < 1.0f ? BuildRotatedText(items) : BuildHorizontalText(items, medianHeight);
        }

        private static string BuildRotatedText(List<LayoutItem> items)
        {
            // Sorting by left edge makes columns grow from left to right.
            var sortedItems = items.OrderBy(i => i.Left).ToList();

            var columns = new List<(List<LayoutItem> Block, float Left, float Right)>();
            foreach (var item in sortedItems)
            {
                int matchedColumn = -1;
                for (int i = 0; i < columns.Count; i++)
                {
                    var col = columns[i];
                    float overlap = Math.Min(item.Right, col.Right) - Math.Max(item.Left, col.Left);
                    float width = Math.Min(item.Width, col.Right - col.Left);
                    // A box joins a column when their horizontal overlap is at least 40% of the
                    // narrower width: a box at 100–120 against a column at 110–140 overlaps 10 ≥
                    // 0.4 × 20, so it joins and the column widens to 100–140.
                    if (width > 0 && overlap >= width * 0.4f) { matchedColumn = i; break; }
                }
                if (matchedColumn >= 0)
                {
                    var c = columns[matchedColumn];
                    c.Block.Add(item);
                    c.Left = Math.Min(c.Left, item.Left);
                    c.Right = Math.Max(c.Right, item.Right);
                    // The tuple is a copy, so the updated column is written back into the list.
                    columns[matchedColumn] = c;
                }
                else
                {
                    columns.Add((new List<LayoutItem> { item }, item.Left, item.Right));
                }
            }

            columns = columns.OrderBy(c => c.Left).ToList();
            var sb = new System.Text.StringBuilder();
            foreach (var col in columns)
            {
                // Each column is read top to bottom, joined with spaces, and becomes one output
                // line.
                col.Block.Sort((a, b) => a.Top.CompareTo(b.Top));
                sb.AppendLine(string.Join(" ", col.Block.Select(x => x.Text)).Trim());
            }
            return sb.ToString().TrimEnd();
        }

        private static string BuildHorizontalText(List<LayoutItem> items, float medianHeight)
        {
            // The leftmost edge of all boxes serves as the page margin for indentation.
            float globalMinLeft = items.Min(i => i.Left);
            var sortedItems = items.OrderBy(i => i.Top).ToList();

            var lines = new List<List<LayoutItem>>();
            foreach (var item in sortedItems)
            {
                List<LayoutItem>? matchedLine = null;
                foreach (var line in lines)
                {
                    // Line bounds are recomputed from the members each time, so a line grows as
                    // boxes join.
                    float lineTop = line.Min(x => x.Top);
                    float lineBottom = line.Max(x => x.Bottom);
                    float overlap = Math.Min(item.Bottom, lineBottom) - Math.Max(item.Top, lineTop);
                    float height = Math.Min(item.Height, lineBottom - lineTop);
                    // A box joins the first line whose vertical overlap is at least 40% of the
                    // smaller height: a box at 100–120 against a line at 105–130 overlaps 15 ≥ 0.4
                    // × 20.
                    if (height > 0 && overlap >= height * 0.4f) { matchedLine = line; break; }
                }
                if (matchedLine != null) matchedLine.Add(item);
                else lines.Add(new List<LayoutItem> { item });
            }

            // Lines are ordered by their topmost box, then each is read left to right.
            var sortedLines = lines.OrderBy(line => line.Min(x => x.Top)).ToList();
            var sb = new System.Text.StringBuilder();
            foreach (var line in sortedLines)
            {
                line.Sort((a, b) => a.Left.CompareTo(b.Left));
                int totalChars = line.Sum(x => x.Text.Length);
                float totalWidth = line.Sum(x => x.Width);
                // Average character width is box width over character count: 300 px over 30
                // characters gives 10 px; otherwise half the median height is used, and anything
                // below 1 becomes 8.
                float avgCharWidth = totalChars > 0 && totalWidth > 0
                    ? totalWidth / totalChars : medianHeight * 0.5f;
                if (avgCharWidth < 1f) avgCharWidth = 8f;

                var lineBuilder = new System.Text.StringBuilder();
                // Indentation mirrors the distance from the margin: left 150, margin 50 and 10 px
                // per character give 10 spaces, capped at 200.
                int initialSpaces = (int)Math.Round((line[0].Left - globalMinLeft) / avgCharWidth);
                if (initialSpaces > 0) lineBuilder.Append(new string(' ', Math.Min(initialSpaces, 200)));

                float prevRight = line[0].Left;
                bool first = true;
                foreach (var item in line)
                {
                    if (!first)
                    {
                        // Gaps become spaces, at least 1 and at most 60; Math.Round rounds halves
                        // to even, so a 45 px gap at 10 px per character gives 4.
                        int spaces = (int)Math.Round((item.Left - prevRight) / avgCharWidth);
                        if (spaces < 1) spaces = 1;
                        if (spaces > 60) spaces = 60;
                        lineBuilder.Append(new string(' ', spaces));
                    }
                    lineBuilder.Append(item.Text);
                    prevRight = item.Right;
                    first = false;
                }
                // Trailing spaces are trimmed from each line, and trailing blank text from the
                // whole result.
                sb.AppendLine(lineBuilder.ToString().TrimEnd());
            }
            return sb.ToString().TrimEnd();
        }

        public void StopAllWorkers()
        {
            // New OCR requests wait while permits are held here, for up to 10 seconds in total.
            int acquired = AcquireAllSlots(TimeSpan.FromSeconds(10));
            try
            {
                // Engines are disposed only when every permit was taken, meaning no slot is in
                // use.
                if (acquired == SlotCount) DisposeAllEngines();
                else _logger.LogInformation("OcrService: Motor kullanımda, durdurma atlandı.");
            }
            finally
            {
                // Releases exactly the permits taken; the free queue was never touched, so it
                // needs no repair.
                if (acquired > 0) _slotGate.Release(acquired);
            }
        }

        /// <summary>
        /// Tüm motorlar boştaysa onları serbest bırakıp belleği boşaltır; kullanımdaysa hiçbir şey yapmaz.
        /// Sonraki OCR işinde motorlar yeniden yüklenir.
        /// </summary>
        public void ReleaseIfIdle()
        {
            // Non-blocking: if any slot is busy, nothing is freed and the call returns at once.
            int acquired = AcquireAllSlots(TimeSpan.Zero);
            try
            {
                if (acquired == SlotCount)
                {
                    // Engines reload on the next request through EnsureEngineOnSlot.
                    DisposeAllEngines();
                    _logger.LogInformation("OcrService: Boştaki motorlar serbest bırakıldı.");
                }
                else
                {
                    _logger.LogInformation("OcrService: Motor kullanımda, serbest bırakma atlandı.");
                }
            }
            finally
            {
                if (acquired > 0) _slotGate.Release(acquired);
            }
        }

        // ── Dispose ─────────────────────────────────────────────────────────

        private bool _isDisposed;

        public void Dispose()
        {
            // The flag is set before any work, so a second call returns at once even if the first
            // could not free the engines.
            if (_isDisposed) return;
            _isDisposed = true;

            // Waits up to 5 seconds in total for running work.
            int acquired = AcquireAllSlots(TimeSpan.FromSeconds(5));
            try
            {
                if (acquired == SlotCount)
                {
                    DisposeAllEngines();
                    // The shared classifier and layout detector are disposed under their own
                    // locks, and only when every slot permit is held.
                    lock (_docOriLock) { try { _docOri?.Dispose(); } catch { } _docOri = null; }
                    lock (_layoutLock) { try { _layout?.Dispose(); } catch { } _layout = null; }
                }
                else
                {
                    _logger.LogWarning("OcrService: Dispose sırasında motor meşgul, serbest bırakılmadı.");
                }
            }
            finally
            {
                // Permits taken here are returned even when disposal was skipped.
                if (acquired > 0) _slotGate.Release(acquired);
            }
        }
    }
}
