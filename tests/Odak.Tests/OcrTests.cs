/*
 * Tests the OCR pipeline without running the recognizer: each OcrResult or segment list is built
 * by hand, and SkiaSharp bitmaps are drawn so that the page builder has real pixels to sample.
 * OcrLayoutAssembler turns segments and layout regions into ordered blocks, and ToPlainText
 * flattens those blocks. OcrPageBuilder.Build reads a bitmap and its text lines into a page layout
 * with colours, shapes, tables, images and an erased background. OcrTextFixer mends the recognized
 * text, and the OcrExport writers are checked by reopening their PDFs with PdfPig.
 */
using Odak.Models;
using Odak.Ocr;
using Odak.Ocr.Editor;
using Odak.Ocr.Layout;
using RapidOcrNet;
using SkiaSharp;

namespace Odak.Tests;

public class OcrTests
{
    /// <summary>
    /// Every region gets the same score of 0.9, so only its label, box and Order differ between
    /// cases; Order defaults to -1 when a case gives none.
    /// </summary>
    private static LayoutRegion Region(string label, float l, float t, float r, float b, float order = -1) =>
        new() { Label = label, Score = 0.9f, Left = l, Top = t, Right = r, Bottom = b, Order = order };

    [Fact]
    public void Assemble_PutsSegmentsIntoTheirRegionsInReadingOrder()
    {
        // The title sits at y 50–90 and the two body lines at y 200–245, each inside one of the
        // two regions below.
        var segments = new List<OcrSegment>
        {
            new("Yıllık Rapor", 100, 50, 400, 90),
            new("Birinci satır metin", 100, 200, 500, 220),
            new("ikinci satır devam", 100, 225, 480, 245),
        };
        // The text region is listed before the title but has Order 1, so the expected
        // Title-then-Text result shows that blocks follow Order and not list position.
        var regions = new List<LayoutRegion>
        {
            Region("text", 90, 190, 520, 250, 1),
            Region("doc_title", 90, 40, 420, 100, 0),
        };

        // The page size is passed explicitly here; the chart case below calls the overload without
        // it.
        var blocks = OcrLayoutAssembler.Assemble(segments, regions, pageWidth: 800, pageHeight: 1000);

        Assert.Equal(new[] { OcrBlockKind.Title, OcrBlockKind.Text }, blocks.Select(b => b.Kind));
        Assert.Equal(new[] { 0, 1 }, blocks.Select(b => b.Order));
        var text = OcrLayoutAssembler.ToPlainText(blocks, "[img]");
        Assert.StartsWith("Yıllık Rapor", text);
        Assert.Contains("Birinci satır metin", text);
        Assert.Contains("ikinci satır devam", text);
    }

    [Fact]
    public void Assemble_TextFilledChartIsDropped()
    {
        // A "chart" region mostly covered by text is a false detection: its text is reflowed and
        // the chart itself is dropped.
        var segments = new List<OcrSegment>
        {
            new("Satır bir burada", 100, 100, 400, 130),
            new("Satır iki burada", 100, 135, 400, 165),
        };
        // The chart box 95,95–405,170 covers 310×75 = 23250 units, and the two lines cover 300×30
        // + 300×30 = 18000, or about 77% of it.
        var blocks = OcrLayoutAssembler.Assemble(segments, new List<LayoutRegion> { Region("chart", 95, 95, 405, 170) });

        Assert.DoesNotContain(blocks, b => b.Kind == OcrBlockKind.Image);
        Assert.Contains("Satır bir burada", OcrLayoutAssembler.ToPlainText(blocks, "[img]"));
    }

    [Fact]
    public void ToPlainText_SkipsOverlaysAndPrintsTablesAndImages()
    {
        // One block for each rule: a hidden overlay, an image, a one-row table and a text block
        // that is only whitespace.
        var blocks = new List<OcrBlock>
        {
            new() { Kind = OcrBlockKind.Text, Text = "Gizli", Overlay = true },
            new() { Kind = OcrBlockKind.Image },
            new() { Kind = OcrBlockKind.Table, Rows = new() { new() { "a", "b" } } },
            new() { Kind = OcrBlockKind.Text, Text = "  " },
        };
        // The overlay and the blank text print nothing, the image prints the given placeholder,
        // and the table prints as a pipe row; blocks are separated by a blank line.
        Assert.Equal("[img]" + Environment.NewLine + Environment.NewLine + "| a | b |",
            OcrLayoutAssembler.ToPlainText(blocks, "[img]"));
    }

    // --- Page builder ---

    private static TextBlock Line(string text, SKRect box) => new()
    {
        Text = text,
        BoxPoints = new[]
        {
            new SKPointI((int)box.Left, (int)box.Top), new SKPointI((int)box.Right, (int)box.Top),
            new SKPointI((int)box.Right, (int)box.Bottom), new SKPointI((int)box.Left, (int)box.Bottom),
        },
        Chars = text.Select(c => c.ToString()).ToArray(),
        CharScores = Enumerable.Repeat(0.98f, text.Length).ToArray(),
    };

    /// <summary>
    /// Draws with a 32-unit default typeface whose baseline is at y, so bounds.Top is negative. The
    /// measured box is moved into canvas coordinates and padded by 3 on every side, which keeps
    /// antialiased edges inside the box handed to the builder as the OCR line.
    /// </summary>
    private static SKRect Draw(SKCanvas canvas, string text, float x, float y, SKColor color)
    {
        using var font = new SKFont(SKTypeface.Default, 32);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        canvas.DrawText(text, x, y, font, paint);
        font.MeasureText(text, out var bounds);
        return new SKRect(x + bounds.Left - 3, y + bounds.Top - 3, x + bounds.Right + 3, y + bounds.Bottom + 3);
    }

    [Fact]
    public void Build_WithoutRegions_ReadsTextColoursShapesAndErasesTheText()
    {
        // The page is unpremultiplied RGBA, so the builder samples plain channel values.
        using var bitmap = new SKBitmap(1000, 800, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        SKRect black, red, inside;
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            black = Draw(canvas, "Hello world sample", 100, 150, SKColors.Black);
            red = Draw(canvas, "Warning in red ink", 100, 300, new SKColor(220, 20, 20));
            using var fill = new SKPaint { Color = new SKColor(40, 80, 200) };
            canvas.DrawRect(new SKRect(480, 450, 920, 650), fill);
            inside = Draw(canvas, "Inside the box", 560, 560, SKColors.White);
        }
        // StrRes is empty because Build works from TextBlocks and their boxes here.
        var result = new OcrResult
        {
            StrRes = string.Empty,
            TextBlocks = new[] { Line("Hello world sample", black), Line("Warning in red ink", red), Line("Inside the box", inside) }
        };

        // An empty region list makes the builder find shapes and tables from the pixels alone.
        var layout = OcrPageBuilder.Build(result, bitmap, new List<LayoutRegion>());

        Assert.Equal(1000, layout.Width);
        Assert.Equal(800, layout.Height);
        var pieces = layout.Blocks.Where(b => b.Pieces != null).SelectMany(b => b.Pieces).ToList();
        var hello = Assert.Single(pieces, p => p.Text == "Hello world sample");
        // Solid black text must come back as exactly opaque black in ARGB form, despite the grey
        // antialiased edges.
        Assert.Equal(0xFF000000u, hello.Color);
        var warning = new SKColor(Assert.Single(pieces, p => p.Text == "Warning in red ink").Color);
        // The red ink is checked against bounds and not an exact value, because the sampled colour
        // may blend with edge pixels.
        Assert.True(warning.Red > 150 && warning.Green < 90 && warning.Blue < 90, warning.ToString());
        // The blue box is a shape with its own fill, holding its text.
        var box = Assert.Single(layout.Blocks, b => b.BoxFill != 0);
        var boxFill = new SKColor(box.BoxFill);
        Assert.True(boxFill.Blue > 150 && boxFill.Red < 90, boxFill.ToString());
        Assert.Contains(box.Pieces!, p => p.Text == "Inside the box");

        // The background keeps the page without its text.
        using var background = SKBitmap.Decode(layout.BackgroundPng);
        Assert.Equal(1000, background.Width);
        // Counts pixels whose red channel is below 128 inside the black line's padded box; white
        // and the erased fill read above that, so any leftover glyph ink would raise the count.
        int dark = 0;
        for (int y = (int)black.Top; y < black.Bottom; y++)
            for (int x = (int)black.Left; x < black.Right; x++)
                if (background.GetPixel(x, y).Red < 128) dark++;
        Assert.Equal(0, dark);
    }

    [Fact]
    public void Build_TurnsOnlyASlantedStampOnLevelTextIntoAnImage()
    {
        // Three level lines are drawn at baselines 100, 160 and 220, and the stamp is added only
        // as a box that has no pixels behind it.
        using var bitmap = new SKBitmap(1000, 800, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var lines = new List<TextBlock>();
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            for (int i = 0; i < 3; i++)
                lines.Add(Line($"Düz satır {i}", Draw(canvas, $"Düz satır {i}", 100, 100 + i * 60, SKColors.Black)));
        }
        // A stamp line 300 long and 40 high, slanted by 30 degrees.
        lines.Add(new TextBlock
        {
            Text = "ONAYLANDI",
            BoxPoints = new[] { new SKPointI(500, 500), new SKPointI(760, 350), new SKPointI(780, 385), new SKPointI(520, 535) },
            Chars = "ONAYLANDI".Select(c => c.ToString()).ToArray(),
            CharScores = Enumerable.Repeat(0.98f, 9).ToArray(),
        });

        var layout = OcrPageBuilder.Build(new OcrResult { StrRes = string.Empty, TextBlocks = lines.ToArray() }, bitmap, new List<LayoutRegion>());

        // Only the slanted line becomes an image; the level lines must stay text.
        Assert.Single(layout.Blocks, b => b.Kind == OcrBlockKind.Image);
        var text = OcrLayoutAssembler.ToPlainText(layout.Blocks, "[img]");
        Assert.All(new[] { "Düz satır 0", "Düz satır 1", "Düz satır 2" }, line => Assert.Contains(line, text));
    }

    [Fact]
    public void Build_WithoutRegions_FindsARuledTable()
    {
        using var bitmap = new SKBitmap(1000, 800, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var lines = new List<TextBlock>();
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Four horizontal rules sit at y 100, 180, 260 and 340 across x 100–850, and four
            // vertical rules sit at x 100, 350, 600 and 850, giving a 3×3 grid of 250×80 cells.
            using var rule = new SKPaint { Color = SKColors.Black, StrokeWidth = 2 };
            for (int i = 0; i <= 3; i++)
            {
                canvas.DrawLine(100, 100 + i * 80, 850, 100 + i * 80, rule);
                canvas.DrawLine(100 + i * 250, 100, 100 + i * 250, 340, rule);
            }
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                {
                    var text = $"Hücre {r}{c}";
                    // Each cell's text starts 30 to the right of its left rule, on a baseline 50
                    // below its top rule, so every line falls inside exactly one cell.
                    lines.Add(Line(text, Draw(canvas, text, 130 + c * 250, 150 + r * 80, SKColors.Black)));
                }
        }

        var layout = OcrPageBuilder.Build(new OcrResult { StrRes = string.Empty, TextBlocks = lines.ToArray() }, bitmap, new List<LayoutRegion>());

        var table = Assert.Single(layout.Blocks, b => b.Kind == OcrBlockKind.Table);
        // Rows[1] must list the middle row's cells in column order, which shows that cells are
        // placed by both row and column.
        Assert.Equal(3, table.Rows!.Count);
        Assert.Equal(new[] { "Hücre 10", "Hücre 11", "Hücre 12" }, table.Rows[1]);
    }

    // --- Text fixer ---

    [Fact]
    public void TextFixer_MendsTurkishCapsOnlyOnTurkishPages()
    {
        // The first segment's Turkish letters make the page count as Turkish, and that is what
        // lets the caps fixes on the second segment apply.
        var turkish = OcrTextFixer.Fix(new List<OcrSegment>
        {
            new("Çalışma öğrencileri için güncel", 0, 0, 10, 10),
            new("ÇAĞRı MERKEZI", 0, 20, 10, 30),
            new("Madde M.4.2.7. 7. uygulanır", 0, 40, 10, 50),
        });
        Assert.Equal("ÇAĞRI MERKEZİ", turkish[1].Text);
        // A number split by a space after its dot is joined: "M.4.2.7. 7." becomes "M.4.2.7.7.".
        Assert.Equal("Madde M.4.2.7.7. uygulanır", turkish[2].Text);

        // With no Turkish letters, the same rules must not touch an English line, including the
        // lowercase i in "iOS".
        var english = OcrTextFixer.Fix(new List<OcrSegment> { new("CALL CENTERS IN iOS", 0, 0, 10, 10) });
        Assert.Equal("CALL CENTERS IN iOS", english[0].Text);
    }

    // --- PDF writers ---

    [Fact]
    public void WriteTextPdf_WrapsTextOntoA4PagesOf48Lines()
    {
        // A GUID in the file name lets parallel runs write without clashing, and finally removes
        // the file.
        var path = Path.Combine(Path.GetTempPath(), $"odak-ocr-{Guid.NewGuid():N}.pdf");
        try
        {
            var text = string.Join("\n", Enumerable.Range(1, 100).Select(i => $"Satır {i}"));
            OcrExport.WriteTextPdf(path, text, "Deneme");

            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            // With 48 lines per page, 100 lines fill 48 + 48 + 4, which makes three pages.
            Assert.Equal(3, pdf.NumberOfPages);
            Assert.Contains("1", pdf.GetPage(1).Text);
            // 595 points is the A4 width; precision 0 compares after rounding to whole points.
            Assert.Equal(595, pdf.GetPage(1).Width, 0);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// With PDF/A on, the requested 2.0 comes out as 1.7 in the header; with it off, the request is
    /// kept.
    /// </summary>
    [Theory]
    [InlineData(true, "1.7")]
    [InlineData(false, "2.0")]
    public void WritePdf_HeaderCarriesTheEffectiveVersion(bool pdfA, string expected)
    {
        var path = Path.Combine(Path.GetTempPath(), $"odak-ocr-{Guid.NewGuid():N}.pdf");
        try
        {
            var page = new OcrExportPage { Width = 794, Height = 1123 };
            page.Texts.Add(new OcrExportText { Text = "Merhaba", Left = 100, Top = 100, Width = 200, Size = 14 });
            OcrExport.WritePdf(path, new[] { page }, "Deneme", new PdfSaveOptions { PdfA = pdfA, Version = "2.0" });

            // The first 8 bytes are "%PDF-" plus a three-character version such as "1.7".
            var header = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 8);
            Assert.Equal("%PDF-" + expected, header);
        }
        finally { File.Delete(path); }
    }
}
