/*
 * Writes a file-analysis result as a multi-page landscape PDF with SkiaSharp, running the same
 * layout code twice. Write first runs a Renderer with no document. In that pass every drawing
 * helper returns early, but measuring, pagination and the vertical cursor advance exactly as when
 * drawing, so its PageCount gives the page total. A second Renderer then draws into the real
 * SKDocument and uses that total in each footer. Render lays out the sections top to bottom in a
 * fixed order: title, summary cards, storage bar, category table, per-extension table and
 * duplicate groups. Each section advances the shared _y cursor, opening pages through Ensure or
 * NewPageIfNeeded, and tables reprint their header after a page break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Odak.Models;
using SkiaSharp;

namespace Odak.FileAnalysis
{
    /// <summary>
    /// Dosya analizinin uzun formlu PDF raporu; SkiaSharp.SKDocument ile üretilir.
    /// Başlık ve özet tek blok olarak yerleşir. Tablolar satır bazında sayfalanır
    /// ve tablo başlığı her yeni sayfada yeniden basılır. Yinelenen dosyalar yeni
    /// bir sayfadan başlar. Sayfa A4 yataydır, yazı tipi Segoe UI'dır.
    /// </summary>
    public static class FileAnalysisPdfReport
    {
        // A4 yatay sayfa.
        private const float PageW = 842f;
        private const float PageH = 595f;
        private const float Margin = 36f;
        private const float HeaderH = 30f;
        private const float FooterH = 24f;
        /// <summary>
        /// Content starts at y = 74 (ContentTop plus the 8 pt NewPage adds) and stops at
        /// ContentBottom = 535, above the footer rule at 541. ContentW is 842 - 72 = 770 pt.
        /// </summary>
        private const float ContentTop = 66f;
        private const float ContentBottom = PageH - 60f;
        private const float ContentW = PageW - 2 * Margin;

        private static readonly SKColor Brand = SKColor.Parse("#498AF4");
        private static readonly SKColor Text = SKColor.Parse("#222222");
        private static readonly SKColor Gray = SKColor.Parse("#666666");
        private static readonly SKColor Line = SKColor.Parse("#DDDDDD");
        private static readonly SKColor HeadBg = SKColor.Parse("#EEF3FC");
        private static readonly SKColor Zebra = SKColor.Parse("#F7F9FC");
        private static readonly SKColor GroupBg = SKColor.Parse("#FFF4E3");
        private static readonly SKColor Orange = SKColor.Parse("#E07B00");

        /// <summary>
        /// Accent colour for each category, shared by the summary cards, bar segments, legend
        /// swatches and table row markers. Every category in Order has an entry here.
        /// </summary>
        private static readonly Dictionary<FileAnalysisCategory, SKColor> CatColors = new()
        {
            [FileAnalysisCategory.Video] = SKColor.Parse("#7B3FF0"),
            [FileAnalysisCategory.Photo] = SKColor.Parse("#22B865"),
            [FileAnalysisCategory.Document] = SKColor.Parse("#2475EA"),
            [FileAnalysisCategory.Audio] = SKColor.Parse("#F29A1F"),
            [FileAnalysisCategory.Other] = SKColor.Parse("#7C8693")
        };

        /// <summary>
        /// Fixed category order used by the storage bar, the legend and both tables, so they all
        /// list categories in the same sequence.
        /// </summary>
        private static readonly FileAnalysisCategory[] Order =
        {
            FileAnalysisCategory.Video, FileAnalysisCategory.Photo,
            FileAnalysisCategory.Document, FileAnalysisCategory.Audio,
            FileAnalysisCategory.Other
        };

        /// <summary>
        /// File.Create creates or overwrites the file at path. The counting pass must finish first
        /// because its page count is passed into the drawing Renderer's constructor.
        /// </summary>
        public static void Write(FileAnalysisResult r, string path)
        {
            // İlk geçiş yalnız sayfaları sayar (belge yok → çizim yok); ikinci geçiş
            // gerçek PDF'i toplam sayfa sayısını bilerek basar.
            int total;
            // A null document puts the renderer in counting mode. The totalPages value of 0 goes
            // unused because no footer is drawn in that pass.
            using (var counter = new Renderer(r, null, 0))
            {
                counter.Render();
                total = counter.PageCount;
            }

            using var stream = File.Create(path);
            // The constructor arguments set a raster DPI of 300 and an encoding quality of 90. The
            // PDF title joins the localised report title with the analysed root folder.
            var meta = new SKDocumentPdfMetadata(300f, 90)
            {
                Title = Odak.Localization.Loc.T("FileAnalysis_ReportTitle") + " - " + r.RootFolder,
                Author = Environment.UserName,
                Creator = "Odak",
                Producer = "Odak",
                Creation = DateTime.Now,
                Modified = DateTime.Now
            };

            // The using declarations dispose in reverse order: renderer, then document, then
            // stream. Fonts and paints are released first, and the stream outlives the document
            // that writes to it.
            using var doc = SKDocument.CreatePdf(stream, meta);
            using var renderer = new Renderer(r, doc, total);
            renderer.Render();
            // Finish ends the last page, which Render leaves open in drawing mode. doc.Close then
            // finalises the PDF before the stream is disposed.
            renderer.Finish();
            doc.Close();
        }

        // Sayfaları sayar ya da SKDocument'e çizer; her sayfada üst marka başlığı
        // ve altbilgi bulunur.
        private sealed class Renderer : IDisposable
        {
            private readonly FileAnalysisResult _result;
            private readonly SKDocument _doc;
            private readonly int _totalPages;
            /// <summary>
            /// Holds null in counting mode, and also between EndPage and the next NewPage. Helpers
            /// only dereference it when Drawing is true.
            /// </summary>
            private SKCanvas _canvas;
            /// <summary>
            /// Top-down layout cursor, in points, on the current page. Each section reads it as the
            /// top of its next block and advances it by the height it used.
            /// </summary>
            private float _y;
            private readonly SKTypeface _regular;
            private readonly SKTypeface _bold;

            /// <summary>
            /// Counts pages opened by NewPage in both passes. While drawing, it also serves as the
            /// current page number for the footer.
            /// </summary>
            public int PageCount { get; private set; }

            /// <summary>
            /// Shared mutable paints. Each helper sets Color right before drawing, so a colour only
            /// holds until the next helper call.
            /// </summary>
            private readonly SKPaint _fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
            private readonly SKPaint _stroke = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f };

            public Renderer(FileAnalysisResult result, SKDocument doc, int totalPages)
            {
                _result = result;
                _doc = doc;
                _totalPages = totalPages;
                // Typefaces fall back from Segoe UI to Arial to the Skia default. Bold falls back
                // to the regular typeface, which is why Dispose compares the two before disposing.
                _regular = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
                _bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? _regular;
            }

            /// <summary>
            /// Distinguishes the two passes. Every draw helper checks it, so layout code can call
            /// the helpers unconditionally in both modes.
            /// </summary>
            private bool Drawing => _doc != null;

            /// <summary>
            /// N0 formatting uses the localisation culture's group separator and no decimals. For
            /// example, 1234567 becomes 1,234,567 or 1.234.567 depending on that culture.
            /// </summary>
            private static string FormatNumber(long v) => v.ToString("N0", Odak.Localization.Loc.Instance.Culture);
            private static string Size(long b) => FileAnalysisExportService.FormatSize(b);

            /// <summary>
            /// Closes any open page first, so callers never have to pair NewPage with EndPage. It
            /// then resets the cursor to 74, just under the header band.
            /// </summary>
            private void NewPage()
            {
                if (_canvas != null)
                {
                    EndPage();
                }

                // The count is incremented before DrawHeaderFooter runs, so the footer prints this
                // page's own number.
                PageCount++;
                if (Drawing)
                {
                    _canvas = _doc.BeginPage(PageW, PageH);
                    DrawHeaderFooter();
                }
                else
                {
                    _canvas = null;
                }

                _y = ContentTop + 8;
            }

            private void EndPage()
            {
                // The counting pass has no document page to end. The canvas is cleared in both
                // modes, so a repeated call does nothing.
                if (Drawing && _canvas != null)
                {
                    _doc.EndPage();
                }

                _canvas = null;
            }

            public void Finish()
            {
                EndPage();
            }

            /// <summary>Blok sayfaya sığmıyorsa yeni sayfa açar.</summary>
            private void Ensure(float height)
            {
                // PageCount == 0 also opens the very first page. Example: at _y = 500, Ensure(46)
                // sees 546 > 535 and breaks the page, while Ensure(30) keeps drawing at 500.
                if (PageCount == 0 || _y + height > ContentBottom)
                {
                    NewPage();
                }
            }

            private void DrawHeaderFooter()
            {
                // Üstte marka şeridi, rapor başlığı ve kök klasör.
                float headTop = Margin;
                // The header band sits between y = 36 and the 66 content top. It holds a 2.5 pt
                // brand strip, the title with its baseline at 56, and the root folder
                // right-aligned and cut to 60 % of the content width (462 pt).
                Rect(Margin, headTop, ContentW, 2.5f, Brand);
                DrawText(Odak.Localization.Loc.T("FileAnalysis_ReportTitle"), Margin, headTop + 20, 12, true, Text);
                DrawTextRight(Ellipsize(_result.RootFolder, 9f, false, ContentW * 0.6f), PageW - Margin, headTop + 20, 9, false, Gray);

                // Alt ayırıcı + altbilgi (solda üretici ve tarih, sağda sayfa numarası).
                float footTop = PageH - Margin - 18;
                // footTop = 595 - 36 - 18 = 541, six points below ContentBottom, so body content
                // stays above the footer rule.
                _canvas.DrawLine(Margin, footTop, PageW - Margin, footTop, StrokePaint(Line));
                DrawText($"{Odak.Localization.Loc.T("FileAnalysis_ReportGeneratedBy")} · {_result.AnalyzedAt:dd.MM.yyyy HH:mm}",
                         Margin, footTop + 12, 8, false, Gray);
                // Math.Max keeps the printed total from falling below the current page number if
                // the drawing pass runs past the counted total.
                DrawTextRight(Odak.Localization.Loc.F("FileAnalysis_ReportPageFormat", PageCount, Math.Max(_totalPages, PageCount)),
                              PageW - Margin, footTop + 12, 8, false, Gray);
            }

            /// <summary>
            /// Sections continue at the current cursor, except duplicates, which always start on a
            /// fresh page. In drawing mode the last page stays open for Finish. In counting mode it
            /// is closed here, because Write never calls Finish on the counter.
            /// </summary>
            public void Render()
            {
                NewPage();
                RenderTitle();
                RenderSummary();
                RenderStorageBar();
                RenderCategoryTable();
                RenderTypeTable();
                RenderDuplicates();
                if (!Drawing)
                {
                    EndPage();
                }
            }

            // Başlık, kök klasör ve gerekirse deneme sürümü uyarısı.
            private void RenderTitle()
            {
                // The title block advances the cursor by 52 pt (30 + 22). When LimitReached is
                // set, the banner adds a further 30 pt around its 22 pt box.
                Ensure(60);
                DrawText(Odak.Localization.Loc.T("FileAnalysis_ReportTitle"), Margin, _y + 18, 20, true, Text);
                _y += 30;
                DrawText(Ellipsize(_result.RootFolder, 10f, false, ContentW), Margin, _y + 10, 10, false, Gray);
                _y += 22;

                if (_result.LimitReached)
                {
                    Ensure(26);
                    RoundRect(Margin, _y, ContentW, 22, SKColor.Parse("#FFF4E3"), Orange);
                    // The banner text starts at x = 46, 10 pt inside the banner's left edge at
                    // Margin. It is formatted with the culture-grouped FileLimit.
                    DrawText(Odak.Localization.Loc.F("FileAnalysis_TrialBannerFormat", FormatNumber(_result.FileLimit)),
                             46, _y + 15, 9, true, Orange);
                    _y += 30;
                }
            }

            private void RenderSummary()
            {
                SectionTitle(Odak.Localization.Loc.T("FileAnalysis_ReportSummary"));
                // Each card is a tuple of label, large value, sub line and accent colour. The
                // reclaimable card's sub line shows ReclaimableBytes as a percentage of
                // TotalBytes; for example, 250 of 1000 bytes gives 25. It stays empty when
                // TotalBytes is 0, which avoids dividing by zero.
                var cards = new[]
                {
                    (Label: Odak.Localization.Loc.T("FileAnalysis_TotalFiles"), Value: FormatNumber(_result.TotalFiles), Sub: Size(_result.TotalBytes),
                     CatColors[FileAnalysisCategory.Document]),
                    (Odak.Localization.Loc.T("FileAnalysis_FolderCount"), FormatNumber(_result.FolderCount), "", CatColors[FileAnalysisCategory.Other]),
                    (Odak.Localization.Loc.T("FileAnalysis_DuplicateGroups"), FormatNumber(_result.DuplicateGroups.Count),
                     Odak.Localization.Loc.F("FileAnalysis_DuplicateSummaryFormat", FormatNumber(_result.DuplicateFileCount), FormatNumber(_result.RedundantCopyCount)),
                     Orange),
                    (Odak.Localization.Loc.T("FileAnalysis_Reclaimable"), Size(_result.ReclaimableBytes),
                     _result.TotalBytes > 0
                         ? Odak.Localization.Loc.F("FileAnalysis_ReclaimablePercentFormat",
                             (_result.ReclaimableBytes * 100.0 / _result.TotalBytes).ToString("0.#", Odak.Localization.Loc.Instance.Culture))
                         : "",
                     Brand)
                };

                Ensure(70);
                float gap = 10f;
                // With four cards, each is (770 - 3 × 10) / 4 = 185 pt wide, so card i starts at
                // 36 + i × 195.
                float cardW = (ContentW - gap * (cards.Length - 1)) / cards.Length;
                for (int i = 0; i < cards.Length; i++)
                {
                    float x = Margin + i * (cardW + gap);
                    var (label, value, sub, accent) = cards[i];
                    RoundRect(x, _y, cardW, 62, SKColor.Parse("#FAFBFD"), Line);
                    Rect(x, _y + 8, 3, 46, accent);
                    DrawText(label, x + 12, _y + 17, 9, false, Gray);
                    DrawText(value, x + 12, _y + 38, 17, true, Text);
                    // An empty sub line (the folder card, or a zero-byte total) comes back empty
                    // from Ellipsize, and DrawText then draws nothing.
                    DrawText(Ellipsize(sub, 8.5f, false, cardW - 20), x + 12, _y + 53, 8.5f, false, Gray);
                }
                // 72 is the 62 pt card height plus 10 pt of spacing.
                _y += 72;

                // Rapor damgaları.
                var tokens = new List<(string Label, string Value)>
                {
                    (Odak.Localization.Loc.T("FileAnalysis_ExportDate"), _result.AnalyzedAt.ToString("dd.MM.yyyy HH:mm")),
                    (Odak.Localization.Loc.T("FileAnalysis_ReportDuration"), Odak.Common.TimeFormat.Short(_result.Duration)),
                    (Odak.Localization.Loc.T("FileAnalysis_ReportInaccessible"), FormatNumber(_result.InaccessibleCount))
                };
                // The stamps share one row without wrapping. Each gets its label, a 4 pt gap, the
                // bold value, then 22 pt of space before the next stamp.
                Ensure(18);
                float tokenX = Margin;
                foreach (var (label, value) in tokens)
                {
                    DrawText(label + ":", tokenX, _y + 10, 9, false, Gray);
                    float labelWidth = Measure(label + ":", 9f, false) + 4;
                    DrawText(value, tokenX + labelWidth, _y + 10, 9, true, Text);
                    tokenX += labelWidth + Measure(value, 9f, true) + 22;
                }
                _y += 22;
            }

            // Depolama çubuğu ve kategori açıklamaları.
            private void RenderStorageBar()
            {
                SectionTitle(Odak.Localization.Loc.T("FileAnalysis_StorageTitle"));
                Ensure(46);

                // Segmentler kayan noktayla hesaplanıp yuvarlatılmış kırpma içinde
                // art arda çizilir.
                float x = Margin;
                // Clamping the divisor to 1 avoids dividing by zero when TotalBytes is 0.
                long total = Math.Max(1L, _result.TotalBytes);
                RoundRect(Margin, _y, ContentW, 14, SKColor.Parse("#EEF0F3"), null);
                // Only the segments are guarded explicitly, because they call the canvas directly.
                // The cursor still advances by 26 in both passes, so pagination matches between
                // them.
                if (Drawing)
                {
                    // Save/Restore limits the rounded clip to the segments, so later drawing is
                    // not clipped. The radius-4 clip rounds the square outer ends of the segments
                    // to match the grey track.
                    _canvas.Save();
                    using (var clip = new SKRoundRect(new SKRect(Margin, _y, Margin + ContentW, _y + 14), 4))
                    {
                        _canvas.ClipRoundRect(clip, antialias: true);
                    }
                    foreach (var cat in Order)
                    {
                        long size = _result.Categories[cat].Size;
                        if (size <= 0)
                        {
                            continue;
                        }
                        // Width is proportional to size, computed in double precision; for
                        // example, 250 of 1000 bytes on the 770 pt track gives 192.5 pt. Each
                        // segment starts where the previous one ended, and empty categories are
                        // skipped.
                        float w = (float)((double)ContentW * size / total);
                        Rect(x, _y, w, 14, CatColors[cat]);
                        x += w;
                    }
                    _canvas.Restore();
                }
                _y += 26;

                // Açıklama şeridi sığmayınca alt satıra geçer.
                float legendX = Margin;
                foreach (var cat in Order)
                {
                    var stat = _result.Categories[cat];
                    string lbl = $"{FileAnalysisExportService.CategoryTitle(cat)}  %{stat.SharePercent.ToString("0.#", Odak.Localization.Loc.Instance.Culture)}  ({Size(stat.Size)})";
                    // entryWidth is the 8 pt swatch plus a 4 pt gap plus the label width. The
                    // advance after drawing adds a further 20 pt of spacing.
                    float entryWidth = 12 + Measure(lbl, 9f, false);
                    // Wraps only when something is already on the row (legendX > Margin), so a
                    // label wider than the page stays on its own row rather than leaving an empty
                    // one.
                    if (legendX > Margin && legendX + entryWidth > PageW - Margin)
                    {
                        legendX = Margin;
                        // Each extra legend row moves the cursor down 15 pt.
                        _y += 15;
                    }
                    Rect(legendX, _y + 2, 8, 8, CatColors[cat]);
                    DrawText(lbl, legendX + 12, _y + 9.5f, 9, false, Text);
                    legendX += 12 + Measure(lbl, 9f, false) + 20;
                }
                // After the last legend row, the cursor advances by FooterH (24 pt) as spacing
                // before the next section.
                _y += FooterH;
            }

            private void RenderCategoryTable()
            {
                SectionTitle(Odak.Localization.Loc.T("FileAnalysis_ReportCategories"));
                // Column widths are fractions of ContentW, and the numeric columns are
                // right-aligned.
                var cols = new[]
                {
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColCategory"), 0.24f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColCount"), 0.12f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColSize"), 0.14f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColShare"), 0.12f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColRedundant"), 0.14f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_Reclaimable"), 0.24f, true)
                };
                TableHeader(cols);

                int row = 0;
                foreach (var cat in Order)
                {
                    var stat = _result.Categories[cat];
                    // Rows alternate zebra shading, starting with the second category (row 1).
                    // Each row carries its category colour as a square marker in the first cell.
                    TableRow(cols, new[]
                    {
                        FileAnalysisExportService.CategoryTitle(cat),
                        FormatNumber(stat.Count),
                        Size(stat.Size),
                        "%" + stat.SharePercent.ToString("0.#", Odak.Localization.Loc.Instance.Culture),
                        FormatNumber(stat.DuplicateCount),
                        Size(stat.DuplicateWastedBytes)
                    }, row++ % 2 == 1, CatColors[cat]);
                }

                // The totals row is bold, on the header background and without a marker. Its share
                // is fixed at %100, and its redundant and reclaimable cells come from result-level
                // totals rather than from summing the rows above.
                TableRow(cols, new[]
                {
                    Odak.Localization.Loc.T("FileAnalysis_TotalFiles"),
                    FormatNumber(_result.TotalFiles),
                    Size(_result.TotalBytes),
                    "%100",
                    FormatNumber(_result.RedundantCopyCount),
                    Size(_result.ReclaimableBytes)
                }, false, null, bold: true);
                _y += 14;
            }

            private void RenderTypeTable()
            {
                SectionTitle(Odak.Localization.Loc.T("FileAnalysis_ReportTypes"));
                var cols = new[]
                {
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColCategory"), 0.22f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColExtension"), 0.18f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColType"), 0.30f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColCount"), 0.14f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColSize"), 0.16f, true)
                };
                TableHeader(cols);

                int row = 0;
                foreach (var cat in Order)
                {
                    // Extensions are listed grouped by category in Order. The row counter carries
                    // across categories, so zebra shading alternates through the whole table.
                    foreach (var stat in _result.Categories[cat].Extensions)
                    {
                        // Sayfa değişirse tablo başlığı yeniden basılır.
                        if (NewPageIfNeeded(18))
                        {
                            TableHeader(cols);
                        }
                        string typeName;
                        // The shell type lookup sits inside try/catch, so a failing lookup leaves
                        // the Type cell empty instead of aborting the report. An empty extension
                        // skips the lookup entirely.
                        try { typeName = string.IsNullOrEmpty(stat.Extension) ? "" : Odak.Preview.ShellIconHelper.GetFileTypeName(stat.Extension); }
                        catch { typeName = ""; }
                        TableRow(cols, new[]
                        {
                            FileAnalysisExportService.CategoryTitle(cat),
                            stat.Display,
                            typeName,
                            FormatNumber(stat.Count),
                            Size(stat.Size)
                        }, row++ % 2 == 1, CatColors[cat]);
                    }
                }
                _y += 14;
            }

            private void RenderDuplicates()
            {
                // Duplicates always begin on a fresh page, which closes whatever page the tables
                // ended on.
                NewPage();
                SectionTitle(Odak.Localization.Loc.T("FileAnalysis_ReportDuplicates"));
                Ensure(HeaderH);
                // The explanatory note is word-wrapped to the content width, with each line taking
                // 13 pt.
                foreach (var note in Wrap(Odak.Localization.Loc.T("FileAnalysis_ReportDuplicateNote"), 9f, false, ContentW))
                {
                    DrawText(note, Margin, _y + 10, 9, false, Gray);
                    _y += 13;
                }
                _y += 6;

                // With no groups, a single bold message replaces the table, and no column header
                // is drawn.
                if (_result.DuplicateGroups.Count == 0)
                {
                    DrawText(Odak.Localization.Loc.T("FileAnalysis_ReportNoDuplicates"), Margin, _y + 12, 10, true, Text);
                    _y += 20;
                    return;
                }

                // These fractions also drive the per-cell x positions and ellipsis widths in the
                // file rows below. The path column gets the widest share, 0.35 × 770 = 269.5 pt.
                var cols = new[]
                {
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColFileName"), 0.21f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColType"), 0.12f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColSize"), 0.08f, true),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColPath"), 0.35f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColCreated"), 0.12f),
                    new Col(Odak.Localization.Loc.T("FileAnalysis_ColModified"), 0.12f)
                };
                TableHeader(cols);

                foreach (var g in _result.DuplicateGroups)
                {
                    // A group needs 40 pt free: its 20 pt banner plus room for a one-line file row
                    // (16.5 pt). This keeps a banner from sitting alone at the bottom of a page.
                    if (NewPageIfNeeded(40))
                    {
                        TableHeader(cols);
                    }
                    string header = Odak.Localization.Loc.F("FileAnalysis_GroupHeaderFormat",
                        FormatNumber(g.Number), FormatNumber(g.Count), Size(g.FileSize), Size(g.WastedBytes));
                    Rect(Margin, _y, ContentW, 20, GroupBg);
                    Rect(Margin, _y, 3, 20, Orange);
                    DrawText(header, Margin + 9, _y + 13.5f, 9, true, Text);
                    // Only the first 16 characters of the hash are shown, or the whole hash if it
                    // is shorter, followed by an ellipsis.
                    DrawTextRight("SHA-256: " + g.Hash[..Math.Min(16, g.Hash.Length)] + "…",
                                  PageW - Margin - 6, _y + 13.5f, 7.5f, false, Gray);
                    _y += 20;

                    // Shading restarts with each group, so every group's first file row is
                    // unshaded.
                    bool zebra = false;
                    foreach (var f in g.Files)
                    {
                        // Uses the file's type name when it has one, and falls back to the
                        // extension otherwise.
                        string type = string.IsNullOrEmpty(f.TypeName) ? f.Extension : f.TypeName;
                        // Dizin karakter bazında en çok 3 satıra sarılır; satır
                        // yüksekliği buna göre uzar.
                        float dirW = cols[3].Width * ContentW - 8;
                        var dirLines = WrapChars(f.Directory, 8f, false, dirW, 3);
                        // Row height grows with the directory lines: one line gives 16.5 pt, two
                        // give 27 pt, three give 37.5 pt. The first baseline is 11 pt below the
                        // row top, and each further line is 10.5 pt lower.
                        float rowH = Math.Max(16, 6 + dirLines.Count * 10.5f);
                        // The break check uses the computed height, so a multi-line row moves to
                        // the next page whole, under a reprinted column header.
                        if (NewPageIfNeeded(rowH))
                        {
                            TableHeader(cols);
                        }
                        if (zebra)
                        {
                            Rect(Margin, _y, ContentW, rowH, Zebra);
                        }
                        zebra = !zebra;

                        // cx walks across the columns by each width fraction. Left-aligned cells
                        // start 4 pt in, and the right-aligned size ends 4 pt before its column
                        // edge.
                        float cx = Margin;
                        float ty = _y + 11;
                        DrawText(Ellipsize(f.FileName, 8f, true, cols[0].Width * ContentW - 8),
                                 cx + 4, ty, 8, true, Text);
                        cx += cols[0].Width * ContentW;
                        DrawText(Ellipsize(type, 8f, false, cols[1].Width * ContentW - 8),
                                 cx + 4, ty, 8, false, Text);
                        cx += cols[1].Width * ContentW;
                        DrawTextRight(Size(f.Size), cx + cols[2].Width * ContentW - 4, ty, 8, false, Text);
                        cx += cols[2].Width * ContentW;
                        for (int li = 0; li < dirLines.Count; li++)
                        {
                            DrawText(dirLines[li], cx + 4, ty + li * 10.5f, 8, false, Gray);
                        }
                        cx += cols[3].Width * ContentW;
                        DrawText(f.Created.ToString("dd.MM.yyyy HH:mm"), cx + 4, ty, 8, false, Text);
                        cx += cols[4].Width * ContentW;
                        DrawText(f.Modified.ToString("dd.MM.yyyy HH:mm"), cx + 4, ty, 8, false, Text);
                        _y += rowH;
                        DrawLine(Margin, _y, PageW - Margin, _y, Line);
                    }
                    _y += 6;
                }
            }

            /// <summary>
            /// Unlike Ensure, this reports whether it broke the page, so table code can reprint its
            /// header. It never opens the first page, so it relies on Render having called NewPage
            /// already.
            /// </summary>
            private bool NewPageIfNeeded(float height)
            {
                if (_y + height <= ContentBottom)
                {
                    return false;
                }

                NewPage();
                return true;
            }

            private void SectionTitle(string title)
            {
                // Reserving 40 pt keeps the 33 pt title block (4 + 19 + 10) from starting at the
                // very bottom of a page. The 40 × 2 brand underline sits beneath the title.
                Ensure(40);
                _y += 4;
                DrawText(title, Margin, _y + 13, 12.5f, true, Text);
                _y += 19;
                Rect(Margin, _y, 40, 2, Brand);
                _y += 10;
            }

            // Tablo başlık satırı; sağa yaslı sütunlar sağdan hizalanır.
            private void TableHeader(Col[] cols)
            {
                // Reserving 38 pt covers the 20 pt header plus one 17 pt row. Right-aligned titles
                // end 4 pt before their column edge.
                Ensure(38);
                Rect(Margin, _y, ContentW, 20, HeadBg);
                float x = Margin;
                foreach (var c in cols)
                {
                    float w = c.Width * ContentW;
                    string t = Ellipsize(c.Title, 8.5f, true, w - 8);
                    if (c.Right)
                    {
                        DrawTextRight(t, x + w - 4, _y + 13.5f, 8.5f, true, Text);
                    }
                    else
                    {
                        DrawText(t, x + 4, _y + 13.5f, 8.5f, true, Text);
                    }
                    x += w;
                }
                _y += 20;
            }

            private void TableRow(Col[] cols, string[] values, bool zebra, SKColor? marker, bool bold = false)
            {
                // Breaking here reprints the header on the new page. The type table checks 18 pt
                // before calling this, so in that table its own check usually triggers the break
                // first.
                if (NewPageIfNeeded(17))
                {
                    TableHeader(cols);
                }
                if (zebra)
                {
                    Rect(Margin, _y, ContentW, 17, Zebra);
                }
                if (bold)
                {
                    // Bold rows (the totals) paint HeadBg over any zebra fill.
                    Rect(Margin, _y, ContentW, 17, HeadBg);
                }

                float x = Margin;
                for (int i = 0; i < cols.Length; i++)
                {
                    float w = cols[i].Width * ContentW;
                    float tx = x + 4;
                    // The marker is a 7 pt square plus a gap, which shifts the first cell's text
                    // 11 pt right. With a 0.24 column that leaves 184.8 - 15 - 4 = 165.8 pt for
                    // the text.
                    if (i == 0 && marker != null)
                    {
                        Rect(x + 4, _y + 5, 7, 7, marker.Value);
                        tx += 11;
                    }
                    string t = Ellipsize(values[i], 8.5f, bold, w - (tx - x) - 4);
                    if (cols[i].Right)
                    {
                        DrawTextRight(t, x + w - 4, _y + 12, 8.5f, bold, Text);
                    }
                    else
                    {
                        DrawText(t, tx, _y + 12, 8.5f, bold, Text);
                    }
                    x += w;
                }
                _y += 17;
                DrawLine(Margin, _y, PageW - Margin, _y, Line);
            }

            // ---- çizim yardımcıları ----

            private SKFont Font(float size, bool bold)
            {
                // Each call returns a new SKFont that the caller must dispose. Every caller here
                // wraps it in using.
                return new SKFont(bold ? _bold : _regular, size);
            }

            private float Measure(string text, float size, bool bold)
            {
                using var f = Font(size, bold);
                return f.MeasureText(text);
            }

            private void DrawText(string text, float x, float y, float size, bool bold, SKColor color)
            {
                if (!Drawing || string.IsNullOrEmpty(text))
                {
                    return;
                }
                using var f = Font(size, bold);
                _fill.Color = color;
                _canvas.DrawText(text, x, y, SKTextAlign.Left, f, _fill);
            }

            private void DrawTextRight(string text, float right, float y, float size, bool bold, SKColor color)
            {
                if (!Drawing || string.IsNullOrEmpty(text))
                {
                    return;
                }
                using var f = Font(size, bold);
                _fill.Color = color;
                _canvas.DrawText(text, right, y, SKTextAlign.Right, f, _fill);
            }

            private void Rect(float x, float y, float w, float h, SKColor color)
            {
                if (!Drawing)
                {
                    return;
                }
                _fill.Color = color;
                _canvas.DrawRect(x, y, w, h, _fill);
            }

            private void RoundRect(float x, float y, float w, float h, SKColor fill, SKColor? border)
            {
                if (!Drawing)
                {
                    return;
                }
                _fill.Color = fill;
                _canvas.DrawRoundRect(x, y, w, h, 5, 5, _fill);
                if (border != null)
                {
                    _canvas.DrawRoundRect(x, y, w, h, 5, 5, StrokePaint(border.Value));
                }
            }

            private void DrawLine(float x1, float y1, float x2, float y2, SKColor color)
            {
                if (!Drawing)
                {
                    return;
                }
                _canvas.DrawLine(x1, y1, x2, y2, StrokePaint(color));
            }

            private SKPaint StrokePaint(SKColor color)
            {
                // Returns the one shared stroke paint with its colour changed, so it must be used
                // before the next StrokePaint call.
                _stroke.Color = color;
                return _stroke;
            }

            private string Ellipsize(string text, float size, bool bold, float maxW)
            {
                // Returns an empty string for empty text or a non-positive width. Text that
                // already fits is returned unchanged.
                if (string.IsNullOrEmpty(text) || maxW <= 0)
                {
                    return string.Empty;
                }
                using var f = Font(size, bold);
                if (f.MeasureText(text) <= maxW)
                {
                    return text;
                }
                // Binary search for the longest prefix that still fits with "…" appended. lo is
                // the largest length known to fit, and mid rounds up so the range always shrinks.
                // Example: if "Docu…" is the longest fitting form of "Documents", the result is
                // "Docu…". If no character fits, lo stays 0 and a bare "…" is returned.
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (f.MeasureText(text[..mid] + "…") <= maxW)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }
                return text[..lo] + "…";
            }

            /// <summary>Kelime kelime sarar; satırdan uzun tek bir kelime kendi satırında kalır.</summary>
            private List<string> Wrap(string text, float size, bool bold, float maxW)
            {
                using var f = Font(size, bold);
                var lines = new List<string>();
                string current = "";
                // Splits on single spaces, so a run of spaces yields empty words that are kept as
                // extra spaces inside a line. Empty text yields an empty list.
                foreach (string word in text.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && f.MeasureText(candidate) > maxW)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = candidate;
                    }
                }
                if (current.Length > 0)
                {
                    lines.Add(current);
                }
                return lines;
            }

            /// <summary>
            /// Yol gibi boşluksuz uzun metinleri karaktere göre sarar: her satıra
            /// sığan en uzun önek alınır, mümkünse ters eğik çizgiden bölünür. En
            /// çok maxLines satır üretilir; kalan metin son satıra eklenip "…" ile
            /// kısaltılır.
            /// </summary>
            private List<string> WrapChars(string text, float size, bool bold, float maxW, int maxLines)
            {
                var lines = new List<string>();
                // Empty text still yields one empty line, so callers always get at least one line
                // when sizing a row.
                if (string.IsNullOrEmpty(text))
                {
                    lines.Add(string.Empty);
                    return lines;
                }
                using var f = Font(size, bold);
                int start = 0;
                while (start < text.Length && lines.Count < maxLines)
                {
                    int remaining = text.Length - start;
                    if (f.MeasureText(text.AsSpan(start, remaining)) > maxW)
                    {
                        // Binary search for the longest prefix of the remaining text that fits. It
                        // starts at 1, so each line takes at least one character and the loop
                        // always advances, even when a single character is too wide.
                        int low = 1, high = remaining;
                        while (low < high)
                        {
                            int mid = (low + high + 1) / 2;
                            if (f.MeasureText(text.AsSpan(start, mid)) <= maxW)
                            {
                                low = mid;
                            }
                            else
                            {
                                high = mid - 1;
                            }
                        }
                        // Satırın ikinci yarısında ters eğik çizgi varsa orada böl.
                        int backslash = text.LastIndexOf('\\', start + low - 1, low);
                        if (backslash > start + low / 2)
                        {
                            low = backslash - start + 1;
                        }
                        remaining = low;
                    }
                    lines.Add(text.Substring(start, remaining));
                    start += remaining;
                }
                if (start < text.Length && lines.Count > 0)
                {
                    // When all maxLines lines are used and text remains, the rest is appended to
                    // the last line and Ellipsize cuts the result back with "…".
                    lines[^1] = Ellipsize(lines[^1] + text.Substring(start), size, bold, maxW);
                }
                return lines;
            }

            public void Dispose()
            {
                _fill.Dispose();
                _stroke.Dispose();
                // When bold fell back to the regular typeface, both fields hold the same object,
                // so it is disposed only once.
                if (!ReferenceEquals(_bold, _regular))
                {
                    _bold.Dispose();
                }
                _regular.Dispose();
            }

            /// <summary>
            /// Width is a fraction of ContentW, and each table's fractions add up to 1.0, so its
            /// columns span the full 770 pt. Right aligns both the header title and the cells to
            /// the column's right edge.
            /// </summary>
            private readonly record struct Col(string Title, float Width, bool Right = false);
        }
    }
}
