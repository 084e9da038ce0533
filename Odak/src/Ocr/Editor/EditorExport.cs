/*
 * Turns edited pages, each a DocPage paired with its WPF RichTextBox, into PDF export data or a
 * DOCX file. For PDF, each editor's flow document is split into words. Each word's on-screen
 * rectangle is found, and its natural width is measured with SkiaSharp to get a horizontal
 * stretch. The editor is then rendered again with every run's foreground transparent, which gives
 * a text-free background image. For DOCX, each page's blocks are mapped to WordprocessingML, the
 * frame image and floating objects are anchored on the page, and every page ends with its own
 * section. A thread-static fit scale, set per page during WriteDocx and reset afterwards, shrinks
 * vertical spacing, font sizes, row heights and pictures. A DocxContext carries the main part and
 * one drawing-id counter shared by every picture.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Odak.Models;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using WordParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using Inline = System.Windows.Documents.Inline;
using TextAlignment = System.Windows.TextAlignment;
using WordRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Bold = DocumentFormat.OpenXml.Wordprocessing.Bold;
using Italic = DocumentFormat.OpenXml.Wordprocessing.Italic;
using Underline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;

namespace Odak.Ocr.Editor;

/// <summary>Exports edited pages: a positioned text layer with a text-free background for PDF, and a DOCX document.</summary>
public static class EditorExport
{
    /// <summary>
    /// One DIP is 1/96 inch and one twip is 1/1440 inch, so a one-inch length of 96 DIP becomes
    /// 1440 twips.
    /// </summary>
    private const double TwipsPerDip = 15; // 1/20 pt per 1/96 in
    /// <summary>
    /// DrawingML uses 914400 EMU per inch, so 96 DIP (one inch) becomes 96 × 9525 = 914400 EMU.
    /// </summary>
    private const long EmuPerDip = 9525;

    /// <summary>
    /// Set per page by WriteDocx and cleared to 0 in its finally block. Being thread-static,
    /// exports running on different threads each keep their own value.
    /// </summary>
    [ThreadStatic] private static double _fit;
    /// <summary>
    /// Any value that is not positive, including the cleared 0 and NaN, reads as 1, so code outside
    /// WriteDocx is never scaled.
    /// </summary>
    private static double Fit => _fit is > 0 ? _fit : 1;
    /// <summary>
    /// Built once when the type initialises and reused for every object slot picture.
    /// </summary>
    private static readonly byte[] TransparentPixel = CreateTransparentPixel();

    /// <summary>Builds the OCR layer for PDF export.</summary>
    public static List<OcrExportPage> BuildPdfPages(IReadOnlyList<(DocPage Page, RichTextBox Editor)> pages, Odak.Models.PdfSaveOptions options)
    {
        var result = new List<OcrExportPage>();
        // One measurer serves every page, so typefaces loaded for earlier pages are reused.
        // Disposing it at the end releases them.
        using var measure = new SkiaMeasure();
        foreach (var (page, editor) in pages)
        {
            // Forces layout, so ActualHeight and the character rectangles used below match the
            // current content.
            editor.UpdateLayout();
            // The page grows to the editor's height when content overflows. For example, a page of
            // height 1123 with an editor 1200 high exports as 1200.
            double w = Math.Max(1, page.Width), h = Math.Max(page.Height, editor.ActualHeight);
            // A DPI of 96 means the width, height and text positions are all in DIP.
            var ep = new OcrExportPage { Width = (int)Math.Ceiling(w), Height = (int)Math.Ceiling(h), Dpi = 96 };
            // Text is gathered while runs still have their real foregrounds. RenderWithoutText
            // changes them only for its own render and then puts them back.
            ep.Texts.AddRange(CollectText(editor, measure));
            // The raster scale is the requested DPI over 96. At 300 DPI this is 3.125, so a
            // 794-DIP-wide page becomes 2482 pixels wide.
            ep.BackgroundPng = RenderWithoutText(editor, w, h, options.RasterDpi / 96.0);
            // Floating objects pass through with their own PNG, position, size, rotation and
            // flips, separate from the background image.
            foreach (var obj in page.Objects)
                ep.Objects.Add(new OcrExportObject { Png = obj.Png, X = obj.X, Y = obj.Y, W = obj.Width, H = obj.Height, Rotation = obj.Rotation, FlipX = obj.FlipX, FlipY = obj.FlipY });
            result.Add(ep);
        }
        return result;
    }

    /// <summary>
    /// A snapshot of a run's effective formatting, used by both the PDF text layer and DOCX runs.
    /// Color and Highlight come from BrushColor, where 0 means no usable solid colour. Descent is
    /// in DIP.
    /// </summary>
    private readonly record struct RunStyle(string Family, double Size, bool Bold, bool Italic, bool Underline, uint Color, uint Highlight, double Descent)
    {
        public static RunStyle Of(Run run)
        {
            // When the run reports no font family, the body font is used instead.
            var font = run.FontFamily ?? OcrFlowBuilder.BodyFont;
            // A family source can list fallbacks separated by commas, and only the first name is
            // kept. For example, "Times New Roman, Serif" becomes "Times New Roman".
            var name = font.Source.Split(',')[0].Trim();
            double size = run.FontSize;
            // Weights of 600 and above count as bold. Oblique is exported as italic.
            bool bold = run.FontWeight.ToOpenTypeWeight() >= 600, italic = run.FontStyle == FontStyles.Italic || run.FontStyle == FontStyles.Oblique, underline = false;
            DependencyObject d = run;
            // Underline may be set on an enclosing Span rather than on the run itself, so the walk
            // climbs Inline parents until it reaches a block. Only underline decorations count, so
            // strikethrough and overline are ignored.
            while (d is Inline inline) { if (inline.TextDecorations is { } td && td.Any(x => x.Location == TextDecorationLocation.Underline)) { underline = true; break; } d = inline.Parent; }
            // LineSpacing and Baseline are em fractions. With LineSpacing 1.15, Baseline 0.9 and
            // size 16, the descent is 0.25 × 16 = 4 DIP.
            double descent = (font.LineSpacing - font.Baseline) * size;
            return new RunStyle(name, size, bold, italic, underline, BrushColor(run.Foreground), BrushColor(run.Background), descent);
        }
    }

    /// <summary>
    /// Measures text widths with SkiaSharp, caching one typeface per family, weight and slant. If
    /// the family yields null, Arial is tried, and then the default typeface.
    /// </summary>
    private sealed class SkiaMeasure : IDisposable
    {
        private readonly Dictionary<(string, bool, bool), SKTypeface> _faces = [];
        public double Width(string text, string family, bool bold, bool italic, double size)
        {
            if (!_faces.TryGetValue((family, bold, italic), out var face))
                _faces[(family, bold, italic)] = face = SKTypeface.FromFamilyName(family, new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)) ?? SKTypeface.FromFamilyName("Arial", new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)) ?? SKTypeface.Default;
            // Only typefaces are cached; a font object at the requested size is created and
            // disposed on every call.
            using var font = new SKFont(face, (float)size);
            // The width comes back in the same units as size, which is DIP here, so it compares
            // directly with on-screen rectangles.
            return font.MeasureText(text);
        }
        /// <summary>
        /// Releases every cached typeface, so Width must not be called after disposal.
        /// </summary>
        public void Dispose() { foreach (var f in _faces.Values) f.Dispose(); }
    }

    /// <summary>Collects every visible word with its on-screen position and style.</summary>
    private static IEnumerable<OcrExportText> CollectText(RichTextBox editor, SkiaMeasure measure)
    {
        var doc = editor.Document;
        var list = new List<OcrExportText>();
        // Visits every context position from start to end. GetNextContextPosition returns null
        // past the end, which stops the loop.
        for (var cur = doc.ContentStart; cur is not null; cur = cur.GetNextContextPosition(LogicalDirection.Forward))
        {
            // Only positions followed directly by text are considered, so element starts and ends
            // are skipped.
            if (cur.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            // Text whose direct parent is not a Run has no RunStyle and is skipped.
            if (cur.Parent is not Run run) continue;
            // Because cur sits at the start of a text segment, this yields the whole text of that
            // segment.
            var text = cur.GetTextInRun(LogicalDirection.Forward);
            var style = RunStyle.Of(run);
            // A colour of 0 means a non-solid brush or one with alpha below 16, so that text is
            // left out of the text layer. Opaque black is 0xFF000000 and is kept.
            if (style.Color == 0) continue;
            // Splits on whitespace into half-open ranges. For example, "  ab cd" gives [2,4) "ab"
            // and [5,7) "cd".
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                // Reached when only whitespace remained; i equals the length here, so the loop
                // ends.
                if (i <= start) continue;
                AddWord(list, cur, start, i, text[start..i], style, measure);
            }
        }
        return list;
    }

    /// <summary>
    /// Emits a word once per visual line. A word broken across lines produces one piece per line,
    /// each with its own position and right edge.
    /// </summary>
    private static void AddWord(List<OcrExportText> list, TextPointer runStart, int start, int end, string word, RunStyle style, SkiaMeasure measure)
    {
        // The offset where the current piece begins.
        int line = start;
        var lineRect = Rect.Empty;
        // Runs one past the last character, so c == end can supply the trailing edge of the final
        // character.
        for (var c = start; c <= end; c++)
        {
            // Offsets are relative to the run's text start; inside one run, each character is one
            // symbol.
            var p = runStart.GetPositionAtOffset(c);
            if (p is null) return;
            // Inside the word, the forward rectangle is the leading edge of character c. At the
            // end, the backward rectangle is the trailing edge of the last character.
            var rect = p.GetCharacterRect(c == end ? LogicalDirection.Backward : LogicalDirection.Forward);
            // Positions without a laid-out rectangle are skipped.
            if (rect.IsEmpty) continue;
            // The first usable rectangle fixes the piece's left edge and line.
            if (lineRect.IsEmpty) { lineRect = rect; continue; }
            // A character whose top lies below the current line's bottom, with 1 DIP tolerance,
            // has wrapped onto a new line.
            bool lineBreak = c < end && rect.Top > lineRect.Bottom - 1;
            if (!lineBreak && c < end) continue;
            // At a wrap, the backward rectangle at c marks the end of the previous character on
            // the old line, which becomes the piece's right edge.
            var prev = lineBreak ? runStart.GetPositionAtOffset(c).GetCharacterRect(LogicalDirection.Backward) : rect;
            var right = lineBreak ? prev.Left : rect.Left;
            // For example, if "example" wraps after "exam", the first emit is "exam". Then line
            // becomes start + 4 with the rectangle of "p", and "ple" is emitted at c == end.
            Emit(list, word.Substring(line - start, c - line), lineRect, right, style, measure);
            line = c;
            lineRect = lineBreak ? rect : Rect.Empty;
        }
    }

    private static void Emit(List<OcrExportText> list, string text, Rect rect, double right, RunStyle style, SkiaMeasure measure)
    {
        if (text.Length == 0) return;
        // The on-screen width is kept at least 0.5 DIP.
        double width = Math.Max(0.5, right - rect.Left);
        double natural = measure.Width(text, style.Family, style.Bold, style.Italic, style.Size);
        // The stretch makes PDF text span the same width as on screen, limited to 0.6–1.6. For
        // example, 60 DIP on screen against a natural width of 50 gives 1.2.
        double scaleX = natural > 0.5 ? Math.Clamp(width / natural, 0.6, 1.6) : 1;
        // Width is stored unstretched (60 / 1.2 = 50 in the example). Top is moved up from the
        // rectangle bottom by the descent to sit on the baseline.
        list.Add(new OcrExportText { Text = text, Left = rect.Left, Top = rect.Bottom - style.Descent, Width = width / scaleX, Size = style.Size, Bold = style.Bold, Italic = style.Italic, Underline = style.Underline, FontFamily = style.Family, Color = style.Color, ScaleX = scaleX, LineHeight = style.Size * 1.2 });
    }

    /// <summary>Renders the editor with every run's text made transparent, keeping backgrounds, borders and pictures.</summary>
    private static byte[] RenderWithoutText(RichTextBox editor, double w, double h, double scale)
    {
        var doc = editor.Document;
        var hidden = new List<(Run Run, object Old)>();
        for (var p = doc.ContentStart; p is not null; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            // A run is met at several context positions, so each one is recorded only once.
            if (p.Parent is not Run run || hidden.Any(x => x.Run == run)) continue;
            // Only the local value is saved. It is UnsetValue when the colour is inherited or
            // styled, which lets the restore clear it rather than pin a copy.
            hidden.Add((run, run.ReadLocalValue(TextElement.ForegroundProperty)));
            // Transparent text still occupies its space, so the layout of backgrounds, borders and
            // pictures is unchanged.
            run.Foreground = Brushes.Transparent;
        }
        // The selection is remembered and then collapsed to the caret, so no selection highlight
        // appears in the background image.
        var caret = editor.CaretPosition; var anchor = editor.Selection.Start; var end = editor.Selection.End;
        editor.Selection.Select(caret, caret);
        try
        {
            // Layout is updated again so the transparent foregrounds take effect before rendering.
            editor.UpdateLayout();
            // Pixel dimensions are at least 1 in each direction.
            int pw = Math.Max(1, (int)Math.Ceiling(w * scale)), ph = Math.Max(1, (int)Math.Ceiling(h * scale));
            var render = new DrawingVisual();
            using (var dc = render.RenderOpen())
            {
                // A white base fills the whole page, so areas the editor does not paint come out
                // white rather than transparent.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                // The editor is drawn at its natural size from the top-left. Anything beyond w × h
                // falls outside the bitmap.
                dc.DrawRectangle(new VisualBrush(editor) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, editor.ActualWidth, editor.ActualHeight));
            }
            // A DPI of 96 × scale lets drawing in DIP fill exactly pw × ph pixels.
            var rtb = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(render);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
            using var stream = new MemoryStream(); png.Save(stream); return stream.ToArray();
        }
        finally
        {
            // Restores every run: a run without a previous local value is cleared, and any other
            // run gets its old value back. This happens even when rendering throws.
            foreach (var (run, old) in hidden)
            {
                if (old == DependencyProperty.UnsetValue) run.ClearValue(TextElement.ForegroundProperty);
                else run.SetValue(TextElement.ForegroundProperty, old);
            }
            editor.Selection.Select(anchor, end);
        }
    }

    /// <summary>
    /// Gives 0xFFRRGGBB for a solid brush with alpha of at least 16, and 0 otherwise. The alpha is
    /// dropped, so #80FF0000 becomes 0xFFFF0000.
    /// </summary>
    private static uint BrushColor(Brush? b)
    {
        if (b is not SolidColorBrush s || s.Color.A < 16) return 0;
        var c = s.Color; return 0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    }

    // ---------------------------------------------------------------------
    // DOCX
    // ---------------------------------------------------------------------

    public static void WriteDocx(string path, IReadOnlyList<(DocPage Page, RichTextBox Editor)> pages, string title)
    {
        // Creates the package at path. Disposal at the end of the method closes and writes it.
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());
        var body = main.Document.Body!;
        doc.PackageProperties.Title = title;
        doc.PackageProperties.Creator = "Odak";
        // Styles and settings parts are added before any body content.
        AddDefaults(main);

        // One context serves all pages, so drawing ids stay unique across the whole document.
        var ctx = new DocxContext(main);
        try
        {
            for (int p = 0; p < pages.Count; p++)
            {
                var (page, editor) = pages[p];
                var src = page.Document;
                // Fit is read by Spacing, Spacer, MakeRun, row heights, cell padding and pictures
                // while this page's blocks are converted.
                _fit = FitScale(page, editor);
                // The text width between the side margins, at least 50 DIP. It is used to share
                // auto table column widths and to cap block picture widths.
                double avail = Math.Max(50, page.Width - src.PagePadding.Left - src.PagePadding.Right);
                // Marks where this page's elements begin, so the frame and objects can be anchored
                // in the page's first paragraph.
                int start = body.ChildElements.Count;
                foreach (var block in src.Blocks)
                    AppendBlock(body, block, ctx, avail);
                // The frame goes in first. AppendObjects then finds the same first paragraph and
                // inserts its runs right after the paragraph properties, ahead of the frame run.
                AppendFrame(body, start, page, ctx);
                AppendObjects(body, start, page, ctx);
                // The page's last paragraph carries its section properties, which close the page.
                WordParagraph last;
                // The page's own last paragraph is reused. If the page ended with a table or added
                // nothing, a tiny paragraph is appended to carry the section instead.
                if (body.ChildElements.Count > start && body.LastChild is WordParagraph lastParagraph) last = lastParagraph;
                else { last = TinyParagraph(); body.AppendChild(last); }
                var sectPr = SectionFor(page);
                // Every page except the last keeps its section in its last paragraph's properties
                // with a next-page break. The final page's section becomes the body's last child.
                if (p < pages.Count - 1)
                {
                    sectPr.PrependChild(new SectionType { Val = SectionMarkValues.NextPage });
                    (last.GetFirstChild<ParagraphProperties>() ?? last.PrependChild(new ParagraphProperties()))
                        .AppendChild(sectPr);
                }
                else body.AppendChild(sectPr);
            }
            // With no pages, an empty paragraph keeps the body from being empty. No section is
            // written in that case.
            if (pages.Count == 0) body.AppendChild(new WordParagraph());
        }
        finally { _fit = 0; }
        main.Document.Save();
    }

    /// <summary>Default run and paragraph formatting, and Word 2013 compatibility mode.</summary>
    private static void AddDefaults(MainDocumentPart main)
    {
        // Defaults to Arial at 11 pt (22 half-points), Turkish language, no space before or after,
        // and single line spacing (240 with the Auto rule).
        var styles = main.AddNewPart<StyleDefinitionsPart>();
        styles.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial", EastAsia = "Arial" },
                    new FontSize { Val = "22" },
                    new FontSizeComplexScript { Val = "22" },
                    new Languages { Val = "tr-TR" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))));
        // Compatibility mode 15 is recorded in the settings part.
        var settings = main.AddNewPart<DocumentSettingsPart>();
        settings.Settings = new Settings(new Compatibility(
            new CompatibilitySetting { Name = CompatSettingNameValues.CompatibilityMode, Uri = "http://schemas.microsoft.com/office/word", Val = "15" }));
    }

    /// <summary>A paragraph of almost no height that only carries anchors or section properties.</summary>
    private static WordParagraph TinyParagraph() => new(new ParagraphProperties(
        new SpacingBetweenLines { Before = "0", After = "0", Line = "20", LineRule = LineSpacingRuleValues.Exact },
        new ParagraphMarkRunProperties(new FontSize { Val = "2" }, new FontSizeComplexScript { Val = "2" })));

    /// <summary>
    /// Returns the factor that shrinks content to fit the page height, never enlarging it. It
    /// returns 1 when there is no editor or nothing to measure.
    /// </summary>
    private static double FitScale(DocPage page, RichTextBox? editor)
    {
        if (editor is null) return 1;
        double savedMin = editor.MinHeight;
        editor.MinHeight = 0; // measure the content, not the page-high minimum
        try
        {
            editor.UpdateLayout();
            var m = page.Document.PagePadding;
            // Both heights exclude the top and bottom page padding.
            double content = editor.ActualHeight - m.Top - m.Bottom, target = page.Height - m.Top - m.Bottom;
            if (content <= 0 || target <= 0) return 1;
            // Keeps a 4% margin and stays within 0.5–1. For example, a target of 1000 and content
            // of 1200 gives 1000 / 1248 ≈ 0.80.
            return Math.Clamp(target / (content * 1.04), 0.5, 1);
        }
        finally { editor.MinHeight = savedMin; editor.UpdateLayout(); }
    }

    /// <summary>Anchors the page frame image behind the text, positioned on the page.</summary>
    private static void AppendFrame(Body body, int firstIndex, DocPage page, DocxContext ctx)
    {
        // Without FrameFits no frame is written; with it, FramePng is used.
        if (!page.FrameFits) return;
        WordParagraph first;
        // The anchor needs a paragraph at the page's first index. A tiny one is inserted when the
        // page starts with a table or has no elements.
        if (body.ChildElements.Count > firstIndex && body.ChildElements[firstIndex] is WordParagraph fp) first = fp;
        else
        {
            first = TinyParagraph();
            if (body.ChildElements.Count > firstIndex) body.InsertAt(first, firstIndex);
            else body.AppendChild(first);
        }

        // Each call adds its own image part, even when two pages share the same frame bytes.
        var imagePart = ctx.Main.AddImagePart(ImagePartType.Png);
        using (var stream = new MemoryStream(page.FramePng!)) imagePart.FeedData(stream);
        var rel = ctx.Main.GetIdOfPart(imagePart);
        uint id = ctx.DrawingId++;
        var fr = page.FrameRect;
        // The frame rectangle is converted from DIP to EMU for its extent and page offsets.
        long cx = (long)Math.Round(fr.Width * EmuPerDip), cy = (long)Math.Round(fr.Height * EmuPerDip);
        // Positioned relative to the page with no wrapping. BehindDoc with a relative height of 0
        // keeps the frame under the text and the objects.
        var anchor = new Anchor(
            new SimplePosition { X = 0, Y = 0 },
            new HorizontalPosition(new PositionOffset(((long)Math.Round(fr.X * EmuPerDip)).ToString(CultureInfo.InvariantCulture)))
                { RelativeFrom = HorizontalRelativePositionValues.Page },
            new VerticalPosition(new PositionOffset(((long)Math.Round(fr.Y * EmuPerDip)).ToString(CultureInfo.InvariantCulture)))
                { RelativeFrom = VerticalRelativePositionValues.Page },
            new Extent { Cx = cx, Cy = cy }, new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new WrapNone(),
            new DocProperties { Id = id, Name = $"Çerçeve {id}" },
            new NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            PictureGraphic(rel, id, cx, cy))
        {
            DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0,
            SimplePos = false, RelativeHeight = 0, BehindDoc = true, Locked = false, LayoutInCell = true, AllowOverlap = true,
        };
        // Paragraph properties must stay the first child, so the run goes right after them when
        // they exist.
        var run = new WordRun(new Drawing(anchor));
        var props = first.GetFirstChild<ParagraphProperties>();
        if (props is not null) first.InsertAfter(run, props);
        else first.PrependChild(run);
    }

    /// <summary>Anchors the page's floating objects as pictures in front of the text, positioned on the page.</summary>
    private static void AppendObjects(Body body, int firstIndex, DocPage page, DocxContext ctx)
    {
        // Pages without objects get no anchor paragraph from this method.
        if (page.Objects.Count == 0) return;
        WordParagraph first;
        if (body.ChildElements.Count > firstIndex && body.ChildElements[firstIndex] is WordParagraph fp) first = fp;
        else
        {
            first = TinyParagraph();
            if (body.ChildElements.Count > firstIndex) body.InsertAt(first, firstIndex);
            else body.AppendChild(first);
        }

        // The stacking value starts here and rises with each object, so later objects draw above
        // earlier ones. It starts over on every page.
        uint shapeId = 0x0F00_0000;
        var runs = new List<WordRun>();
        foreach (var obj in page.Objects)
        {
            // Objects with no image bytes or no positive size are skipped without using an id.
            if (obj.Png.Length == 0 || obj.Width <= 0 || obj.Height <= 0) continue;
            var imagePart = ctx.Main.AddImagePart(ImagePartType.Png);
            using (var stream = new MemoryStream(obj.Png)) imagePart.FeedData(stream);
            var rel = ctx.Main.GetIdOfPart(imagePart);
            uint id = ctx.DrawingId++;
            // Each extent is at least 1 EMU.
            long cx = Math.Max(1, (long)Math.Round(obj.Width * EmuPerDip)), cy = Math.Max(1, (long)Math.Round(obj.Height * EmuPerDip));
            var pic = PictureGraphic(rel, id, cx, cy);
            var xfrm = pic.Descendants<A.Transform2D>().First();
            // DrawingML measures rotation in 60000ths of a degree, so 90° becomes 5,400,000.
            if (obj.Rotation != 0) xfrm.Rotation = (int)Math.Round(obj.Rotation * 60000);
            if (obj.FlipX) xfrm.HorizontalFlip = true;
            if (obj.FlipY) xfrm.VerticalFlip = true;
            var anchor = new Anchor(
                new SimplePosition { X = 0, Y = 0 },
                new HorizontalPosition(new PositionOffset(((long)Math.Round(obj.X * EmuPerDip)).ToString(CultureInfo.InvariantCulture)))
                    { RelativeFrom = HorizontalRelativePositionValues.Page },
                new VerticalPosition(new PositionOffset(((long)Math.Round(obj.Y * EmuPerDip)).ToString(CultureInfo.InvariantCulture)))
                    { RelativeFrom = VerticalRelativePositionValues.Page },
                new Extent { Cx = cx, Cy = cy }, new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new WrapNone(),
                new DocProperties { Id = id, Name = $"Nesne {id}" },
                new NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = false }),
                pic)
            {
                DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0,
                SimplePos = false, RelativeHeight = shapeId++, BehindDoc = false, Locked = false, LayoutInCell = true, AllowOverlap = true,
            };
            runs.Add(new WordRun(new Drawing(anchor)));
        }
        // Keep the objects' order, right after the paragraph properties.
        var appendAfter = first.GetFirstChild<ParagraphProperties>() ?? (OpenXmlElement)first;
        foreach (var run in runs)
        {
            // Without paragraph properties, the first run is prepended and each later run follows
            // the one before it.
            if (appendAfter == first) first.PrependChild(run);
            else first.InsertAfter(run, appendAfter);
            appendAfter = run;
        }
    }

    /// <summary>The picture graphic of a drawing.</summary>
    private static A.Graphic PictureGraphic(string rel, uint id, long cx, long cy) => new(new A.GraphicData(
        new Pic.Picture(
            new Pic.NonVisualPictureProperties(new Pic.NonVisualDrawingProperties { Id = 0, Name = $"resim{id}.png" }, new Pic.NonVisualPictureDrawingProperties()),
            new Pic.BlipFill(new A.Blip { Embed = rel }, new A.Stretch(new A.FillRectangle())),
            new Pic.ShapeProperties(
                new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }))
    ) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });

    /// <summary>
    /// Page size and margins in twips. A 794 × 1123 DIP page becomes 11910 × 16845 twips. Landscape
    /// only sets the orient attribute; width and height are used as given.
    /// </summary>
    private static SectionProperties SectionFor(DocPage page)
    {
        var padding = page.Document.PagePadding;
        var size = new PageSize { Width = (uint)Math.Round(page.Width * TwipsPerDip), Height = (uint)Math.Round(page.Height * TwipsPerDip) };
        if (page.IsLandscape) size.Orient = PageOrientationValues.Landscape;
        return new SectionProperties(size, new PageMargin
        {
            Top = (int)Math.Round(padding.Top * TwipsPerDip), Bottom = (int)Math.Round(padding.Bottom * TwipsPerDip),
            Left = (uint)Math.Round(padding.Left * TwipsPerDip), Right = (uint)Math.Round(padding.Right * TwipsPerDip),
            Header = 0, Footer = 0, Gutter = 0,
        });
    }

    private static void AppendBlock(OpenXmlElement target, Block block, DocxContext ctx, double width)
    {
        switch (block)
        {
            case Paragraph para:
                target.AppendChild(ConvertParagraph(para, ctx, null));
                break;
            case System.Windows.Documents.Table table:
                // A table has no space-before setting, so a top margin over 1 DIP becomes an
                // exact-height spacer paragraph ahead of it.
                if (table.Margin.Top > 1) target.AppendChild(Spacer(table.Margin.Top));
                target.AppendChild(ConvertTable(table, ctx, width));
                break;
            case System.Windows.Documents.List list:
                // Numbering starts at the list's StartIndex. Only decimal and lower-latin markers
                // advance the counter.
                int n = list.StartIndex;
                foreach (var item in list.ListItems)
                {
                    // Lower-latin wraps every 26 items, so n = 1 gives "a)" and n = 27 gives "a)"
                    // again. None gives no marker, and every other style gives a bullet.
                    string marker = list.MarkerStyle switch { TextMarkerStyle.Decimal => $"{n++}.", TextMarkerStyle.LowerLatin => $"{(char)('a' + (n++ - 1) % 26)})", TextMarkerStyle.None => "", _ => "•" };
                    bool first = true;
                    foreach (var itemBlock in item.Blocks)
                    {
                        if (itemBlock is Paragraph p)
                        {
                            // Only an item's first block gets the marker. Later paragraphs in the
                            // same item get the same indentation without one.
                            var docxParagraph = ConvertParagraph(p, ctx, first ? marker : null);
                            var props = docxParagraph.GetFirstChild<ParagraphProperties>() ?? docxParagraph.PrependChild(new ParagraphProperties());
                            // Replaces the indentation set by ConvertParagraph. The left edge sums
                            // the list margin, list padding and paragraph margin, and a 360-twip
                            // hang lets the marker and its tab sit in the margin.
                            props.Indentation = new Indentation { Left = ((int)Math.Round((list.Margin.Left + list.Padding.Left + p.Margin.Left) * TwipsPerDip)).ToString(), Hanging = "360" };
                            target.AppendChild(docxParagraph);
                        }
                        else AppendBlock(target, itemBlock, ctx, width);
                        // Non-paragraph blocks in an item are converted recursively without list
                        // indentation, but they still use up the item's first position.
                        first = false;
                    }
                }
                break;
            case Section section:
                // Sections are flattened, and their blocks go straight into the target.
                foreach (var b in section.Blocks) AppendBlock(target, b, ctx, width);
                break;
            case BlockUIContainer { Child: { } } container:
                var run = ElementPicture(container.Child, ctx, width);
                // The paragraph keeps the container's vertical margins and left indent, and it is
                // appended even when no picture could be produced.
                var cp = new WordParagraph(new ParagraphProperties { SpacingBetweenLines = Spacing(container.Margin.Top, container.Margin.Bottom), Indentation = new Indentation { Left = ((int)Math.Round(container.Margin.Left * TwipsPerDip)).ToString() } });
                if (run is not null) cp.AppendChild(run);
                target.AppendChild(cp);
                break;
        }
    }

    /// <summary>
    /// An exact line height equal to the requested height, scaled by Fit, with a 20-twip (1 pt)
    /// minimum.
    /// </summary>
    private static WordParagraph Spacer(double heightDip) => new(new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0", Line = Math.Max(20, (int)Math.Round(heightDip * Fit * TwipsPerDip)).ToString(), LineRule = LineSpacingRuleValues.Exact }));

    /// <summary>
    /// Before and after spacing are scaled by Fit and clamped at 0 so negative margins never reach
    /// the document.
    /// </summary>
    private static SpacingBetweenLines Spacing(double before, double after) => new() { Before = Math.Max(0, (int)Math.Round(before * Fit * TwipsPerDip)).ToString(), After = Math.Max(0, (int)Math.Round(after * Fit * TwipsPerDip)).ToString() };

    private static WordParagraph ConvertParagraph(Paragraph p, DocxContext ctx, string? marker)
    {
        var spacing = Spacing(p.Margin.Top, p.Margin.Bottom);
        // A NaN LineHeight means automatic spacing and is left alone. BlockLineHeight maps to
        // exact spacing and anything else to at-least. For example, 18 DIP at a fit of 0.9 gives
        // 243 twips.
        if (!double.IsNaN(p.LineHeight) && p.LineHeight > 0) { spacing.Line = Math.Max(20, (int)Math.Round(p.LineHeight * Fit * TwipsPerDip)).ToString(); spacing.LineRule = p.LineStackingStrategy == LineStackingStrategy.BlockLineHeight ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.AtLeast; }
        var props = new ParagraphProperties(spacing);
        // Horizontal indents are written only when one exceeds 0.5 DIP, and unlike vertical
        // spacing they are not scaled by Fit.
        if (p.Margin.Left > 0.5 || p.Margin.Right > 0.5 || Math.Abs(p.TextIndent) > 0.5)
        {
            var indent = new Indentation { Left = ((int)Math.Round(p.Margin.Left * TwipsPerDip)).ToString(), Right = ((int)Math.Round(p.Margin.Right * TwipsPerDip)).ToString() };
            // A positive text indent becomes a first-line indent; a negative one becomes a hanging
            // indent of the same size.
            if (p.TextIndent > 0) indent.FirstLine = ((int)Math.Round(p.TextIndent * TwipsPerDip)).ToString();
            else if (p.TextIndent < 0) indent.Hanging = ((int)Math.Round(-p.TextIndent * TwipsPerDip)).ToString();
            props.Indentation = indent;
        }
        // Justify maps to both-sides alignment. Anything other than center and right falls back to
        // left.
        props.Justification = new Justification { Val = p.TextAlignment switch
        {
            TextAlignment.Center => JustificationValues.Center,
            TextAlignment.Right => JustificationValues.Right,
            TextAlignment.Justify => JustificationValues.Both,
            _ => JustificationValues.Left
        } };

        var para = new WordParagraph(props);
        if (!string.IsNullOrEmpty(marker))
        {
            WordRun markerRun;
            // The marker takes the formatting of the first run found, searching into spans, and is
            // followed by a tab. With no run it is plain text.
            if (FirstRun(p.Inlines) is not Run style)
                markerRun = new WordRun(new Text(marker + "\t") { Space = SpaceProcessingModeValues.Preserve });
            else
                markerRun = MakeRun(style, marker + "\t");
            para.AppendChild(markerRun);
        }
        AppendInlines(para, p.Inlines, ctx);
        return para;
    }

    /// <summary>
    /// Searches depth-first through spans for the first run. Other inline types are skipped.
    /// </summary>
    private static Run? FirstRun(InlineCollection inlines)
    {
        foreach (var i in inlines)
        {
            if (i is Run r) return r;
            if (i is Span s) { var nested = FirstRun(s.Inlines); if (nested is not null) return nested; }
        }
        return null;
    }

    private static void AppendInlines(WordParagraph para, InlineCollection inlines, DocxContext ctx)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Empty runs produce nothing.
                case Run { Text.Length: > 0 } r:
                    para.AppendChild(MakeRun(r, r.Text));
                    break;
                case Run:
                    break;
                case LineBreak:
                    para.AppendChild(new WordRun(new Break()));
                    break;
                // Spans are flattened. Their formatting still reaches the runs, because
                // RunStyle.Of reads each run's effective values and climbs parents for underline.
                case Span s:
                    AppendInlines(para, s.Inlines, ctx);
                    break;
                case InlineUIContainer { Child: { } } u:
                    // Inline pictures get no width limit, because the default maximum is used.
                    if (ElementPicture(u.Child, ctx) is { } run) para.AppendChild(run);
                    break;
                // Only pictures held in the anchored block's BlockUIContainers are kept; any text
                // inside it is not exported.
                case AnchoredBlock anchored:
                    foreach (var block in anchored.Blocks)
                        if (block is BlockUIContainer { Child: { } } container && ElementPicture(container.Child, ctx) is { } picture)
                            para.AppendChild(picture);
                    break;
            }
        }
    }

    private static WordRun MakeRun(Run run, string text)
    {
        var style = RunStyle.Of(run);
        // All four script slots use the same family.
        var props = new RunProperties(new RunFonts { Ascii = style.Family, HighAnsi = style.Family, ComplexScript = style.Family, EastAsia = style.Family });
        if (style.Bold) props.AppendChild(new Bold());
        if (style.Italic) props.AppendChild(new Italic());
        // Pure black, with RGB 0, is left out, which leaves the text at the document's default
        // colour.
        if (style.Color != 0 && (style.Color & 0xFFFFFF) != 0) props.AppendChild(new Color { Val = Hex(style.Color) });
        // For example, 16 DIP at a fit of 1 gives 16 × 0.75 × 2 = 24 half-points, which is 12 pt.
        string halfPoints = Math.Max(2, (int)Math.Round(style.Size * Fit * 0.75 * 2)).ToString(CultureInfo.InvariantCulture); // sz is in half-points; a dip is 0.75 pt.
        props.AppendChild(new FontSize { Val = halfPoints }); props.AppendChild(new FontSizeComplexScript { Val = halfPoints });
        if (style.Underline) props.AppendChild(new Underline { Val = UnderlineValues.Single });
        // The background colour is exported as a clear shading fill behind the run.
        if (style.Highlight != 0) props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Hex(style.Highlight) });
        var docxRun = new WordRun(props);
        // Line ends become breaks and tabs become tab characters, with empty segments adding no
        // text element. For example, "a\tb\nc" gives a, tab, b, break, c.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            if (lineIndex > 0) docxRun.AppendChild(new Break());
            var segments = lines[lineIndex].Split('\t');
            for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
            {
                if (segmentIndex > 0) docxRun.AppendChild(new TabChar());
                if (segments[segmentIndex].Length > 0)
                    docxRun.AppendChild(new Text(segments[segmentIndex]) { Space = SpaceProcessingModeValues.Preserve });
            }
        }
        return docxRun;
    }

    /// <summary>
    /// Negative lengths are clamped to 0 twips.
    /// </summary>
    private static string Twips(double dip) => Math.Max(0, (int)Math.Round(dip * TwipsPerDip)).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Drops the alpha byte, so 0xFF336699 becomes "336699".
    /// </summary>
    private static string Hex(uint c) => $"{c >> 16 & 0xFF:X2}{c >> 8 & 0xFF:X2}{c & 0xFF:X2}";

    // ---------------------------------------------------------------------
    // TABLES
    // ---------------------------------------------------------------------

    private static Table ConvertTable(System.Windows.Documents.Table t, DocxContext ctx, double avail)
    {
        // Rows from every row group, in document order.
        var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
        // The column count is the larger of the declared columns and the widest row, counting each
        // cell's span as at least 1. A table with no rows gets at least one column.
        int cols = Math.Max(t.Columns.Count, rows.Count == 0 ? 1 : rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))));
        var widths = new double[cols];
        for (int i = 0; i < cols; i++)
        {
            var w = i < t.Columns.Count ? t.Columns[i].Width : GridLength.Auto;
            // Only absolute widths are kept. Auto and star columns become 0 and are sized below.
            widths[i] = w.IsAbsolute ? w.Value : 0;
        }
        double fixedSum = widths.Sum(), autoCount = widths.Count(w => w <= 0);
        // The unfixed part of the width, capped at 2000 DIP, is split equally with at least 30 DIP
        // each. For example, an available 600 with 200 fixed and 2 auto columns gives 200 each.
        double auto = autoCount > 0 ? Math.Max(30, (Math.Min(avail, 2000) - fixedSum) / autoCount) : 0;
        for (int i = 0; i < cols; i++) if (widths[i] <= 0) widths[i] = auto;

        // A fixed layout with zero default cell margins, so each cell's padding comes only from
        // its own margins.
        var props = new TableProperties(
                new TableWidth { Width = ((int)Math.Round(widths.Sum() * TwipsPerDip)).ToString(), Type = TableWidthUnitValues.Dxa },
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableCellMarginDefault(
                    new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = 0, Type = TableWidthValues.Dxa },
                    new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin { Width = 0, Type = TableWidthValues.Dxa }));
        // WPF shifts the table with its Margin, which OOXML has no equivalent for other than a tblInd.
        if (t.Margin.Left > 0.5) props.TableIndentation = new TableIndentation { Width = (int)Math.Round(t.Margin.Left * TwipsPerDip), Type = TableWidthUnitValues.Dxa };
        var grid = new TableGrid();
        foreach (var width in widths) grid.AppendChild(new GridColumn { Width = ((int)Math.Round(width * TwipsPerDip)).ToString() });
        var table = new Table(props, grid);
        {
            // The first pass builds an occupancy map. Each cell takes the first free column in its
            // row and claims rows × columns slots, and its top-left slot is recorded as its owner.
            var spans = new Dictionary<(int, int), System.Windows.Documents.TableCell>();
            var ownerOf = new Dictionary<System.Windows.Documents.TableCell, (int Row, int Col)>();
            for (int ri = 0; ri < rows.Count; ri++)
            {
                int col = 0;
                foreach (var cell in rows[ri].Cells)
                {
                    while (col < cols && spans.ContainsKey((ri, col))) col++;
                    // A cell that finds no free column left in the row is dropped, along with the
                    // rest of that row's cells.
                    if (col >= cols) break;
                    ownerOf[cell] = (ri, col);
                    for (int r = 0; r < Math.Max(1, cell.RowSpan); r++)
                        for (int cIdx = 0; cIdx < Math.Max(1, cell.ColumnSpan); cIdx++)
                            spans[(ri + r, col + cIdx)] = cell;
                    // For example, if row 0 has cell A spanning two rows at column 0, then row 1's
                    // first cell lands at column 1.
                    col += Math.Max(1, cell.ColumnSpan);
                }
            }
            for (int ri = 0; ri < rows.Count; ri++)
            {
            var tr = new TableRow();
            int col = 0;
            while (col < cols)
            {
                // Slots no cell covers get an empty cell of that column's width.
                if (!spans.TryGetValue((ri, col), out var cell)) { tr.AppendChild(EmptyCell(widths[col])); col++; continue; }
                // The owner position decides between the cell's first appearance and a
                // continuation of a vertical merge.
                var (ownerRow, ownerCol) = ownerOf[cell];
                int span = Math.Max(1, cell.ColumnSpan);
                // The cell width is the sum of the grid columns it spans, counted from its owner
                // column.
                double width = widths.Skip(ownerCol).Take(span).Sum();
                // Rows below the owner continue the vertical merge. The owner row restarts it only
                // when the cell spans several rows.
                var tc = new TableCell(CellProperties(cell, width, span, ownerRow != ri ? MergedCellValues.Continue : cell.RowSpan > 1 ? MergedCellValues.Restart : null, rows[ri].Tag is double));
                // Only the owner row receives the cell's content; continuation cells stay empty
                // apart from the required paragraph.
                if (ownerRow == ri)
                    foreach (var block in cell.Blocks) AppendBlock(tc, block, ctx, width);
                // A cell must contain a paragraph and must not end with a table.
                if (!tc.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Any() && !tc.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().Any())
                    tc.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0" })));
                else if (tc.LastChild is DocumentFormat.OpenXml.Wordprocessing.Table)
                    tc.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
                tr.AppendChild(tc);
                // Skips past every column the cell spans.
                col = ownerCol + span;
            }
                // A row height kept in the row's Tag becomes a minimum row height.
                if (rows[ri].Tag is double rowHeight && rowHeight > 1)
                    tr.PrependChild(new TableRowProperties(new TableRowHeight { Val = (uint)Math.Round(rowHeight * Fit * TwipsPerDip), HeightType = HeightRuleValues.AtLeast }));
                // An at-least height is scaled by Fit and applied only above 1 DIP.
                table.AppendChild(tr);
            }
        }
        return table;
    }

    /// <summary>
    /// A cell must contain a paragraph, so an empty cell gets an empty one.
    /// </summary>
    private static TableCell EmptyCell(double width) => new(
        new TableCellProperties(new TableCellWidth { Width = ((int)Math.Round(width * TwipsPerDip)).ToString(), Type = TableWidthUnitValues.Dxa }),
        new WordParagraph());

    private static TableCellProperties CellProperties(System.Windows.Documents.TableCell cell, double width, int span, MergedCellValues? merge, bool rowHasHeight)
    {
        var tcPr = new TableCellProperties(new TableCellWidth { Width = ((int)Math.Round(width * TwipsPerDip)).ToString(), Type = TableWidthUnitValues.Dxa });
        if (span > 1) tcPr.AppendChild(new GridSpan { Val = span });
        if (merge is not null) tcPr.AppendChild(new VerticalMerge { Val = merge.Value });
        var pad = cell.Padding;
        // In rows with a fixed height the bottom padding is dropped. Thickness is a struct, so the
        // cell's own padding is not changed.
        if (rowHasHeight) pad.Bottom = 0;
        // Cell margins are written only when the total padding exceeds 0.5 DIP. Top and bottom are
        // scaled by Fit, left and right are not.
        if (pad.Left + pad.Top + pad.Right + pad.Bottom > 0.5)
            tcPr.AppendChild(new TableCellMargin(
                new TopMargin { Width = Twips(pad.Top * Fit), Type = TableWidthUnitValues.Dxa },
                new LeftMargin { Width = Twips(pad.Left), Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = Twips(pad.Bottom * Fit), Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = Twips(pad.Right), Type = TableWidthUnitValues.Dxa }));
        var borders = cell.BorderThickness;
        // Borders use the brush's colour, or black when it has none.
        string color = BrushColor(cell.BorderBrush) is var c && c != 0 ? Hex(c) : "000000";
        tcPr.TableCellBorders = new TableCellBorders(
            Border<TopBorder>(borders.Top, color), Border<LeftBorder>(borders.Left, color),
            Border<BottomBorder>(borders.Bottom, color), Border<RightBorder>(borders.Right, color));
        uint bg = BrushColor(cell.Background);
        // Shading is skipped for no background and for pure white.
        if (bg != 0 && (bg & 0xFFFFFF) != 0xFFFFFF)
            tcPr.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Hex(bg) };
        return tcPr;
    }

    /// <summary>A single border of the given thickness, or none when it is too thin.</summary>
    private static T Border<T>(double thickness, string color) where T : BorderType, new()
    {
        if (thickness <= 0.01) return new T { Val = BorderValues.Nil };
        // DIP becomes points (× 0.75) and then eighths, within 2–96. For example, 1 DIP gives 6.
        var size = (uint)Math.Clamp(Math.Round(thickness * 0.75 * 8), 2, 96); // border sizes are expressed in eighths of a point
        return new T { Val = BorderValues.Single, Size = size, Color = color, Space = 0 };
    }

    // ---------------------------------------------------------------------
    // PICTURES
    // ---------------------------------------------------------------------

    private static WordRun? ElementPicture(UIElement element, DocxContext ctx, double maxWidth = double.MaxValue)
    {
        byte[]? png; double w, h;
        // A slot keeps the place of a floating object that is exported separately; a transparent pixel keeps its size.
        if (element is FrameworkElement { Tag: OcrFlowBuilder.ObjectSlotTag } slot)
        {
            // An explicit Width or Height wins; otherwise the laid-out size is used.
            w = !double.IsNaN(slot.Width) ? slot.Width : slot.ActualWidth;
            h = !double.IsNaN(slot.Height) ? slot.Height : slot.ActualHeight;
            png = TransparentPixel;
        }
        else if (element is Image { Source: BitmapSource bitmap } image)
        {
            // A failed encode gives null, and then no picture is produced.
            png = EncodePng(bitmap);
            w = !double.IsNaN(image.Width) ? image.Width : image.ActualWidth;
            h = !double.IsNaN(image.Height) ? image.Height : image.ActualHeight;
            // An image without a usable layout size falls back to the bitmap's own DIP size.
            if (w <= 0 || h <= 0) { w = bitmap.Width; h = bitmap.Height; }
        }
        else if (element is FrameworkElement fe && fe.ActualWidth > 0 && fe.ActualHeight > 0)
        {
            (w, h) = (fe.ActualWidth, fe.ActualHeight);
            // Any other element with a laid-out size is rendered to a PNG.
            png = RenderElement(fe, w, h);
        }
        else return null;
        if (png is null || w <= 0 || h <= 0) return null;
        // The size is scaled by Fit and then limited to maxWidth while keeping the aspect ratio.
        // For example, 800 × 400 with a limit of 500 becomes 500 × 250.
        w *= Fit; h *= Fit;
        if (w > maxWidth && maxWidth > 0) { h *= maxWidth / w; w = maxWidth; }
        var part = ctx.Main.AddImagePart(ImagePartType.Png);
        using (var stream = new MemoryStream(png)) part.FeedData(stream);
        string rel = ctx.Main.GetIdOfPart(part);
        uint id = ctx.DrawingId++;
        long cx = (long)Math.Round(w * EmuPerDip), cy = (long)Math.Round(h * EmuPerDip);
        // An inline drawing, so the picture flows with the surrounding text.
        var inline = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new Extent { Cx = cx, Cy = cy },
            new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DocProperties { Id = id, Name = $"Resim {id}" },
            new NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(
                new Pic.Picture(
                    new Pic.NonVisualPictureProperties(new Pic.NonVisualDrawingProperties { Id = 0, Name = $"resim{id}.png" }, new Pic.NonVisualPictureDrawingProperties()),
                    new Pic.BlipFill(new A.Blip { Embed = rel }, new A.Stretch(new A.FillRectangle())),
                    new Pic.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }), new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }))
            ) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
        )
        { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 };
        return new WordRun(new Drawing(inline));
    }

    /// <summary>
    /// Encodes one fully transparent 1 × 1 pixel as a PNG.
    /// </summary>
    private static byte[] CreateTransparentPixel()
    {
        using var bitmap = new SKBitmap(1, 1, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        bitmap.SetPixel(0, 0, SKColors.Transparent);
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    private static byte[]? EncodePng(BitmapSource src)
    {
        // Any encoding failure gives null instead of an exception.
        try { var e = new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(src)); using var m = new MemoryStream(); e.Save(m); return m.ToArray(); }
        catch { return null; }
    }

    private static byte[]? RenderElement(FrameworkElement fe, double w, double h)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) dc.DrawRectangle(new VisualBrush(fe) { Stretch = Stretch.None }, null, new Rect(0, 0, w, h));
        // Renders at 192 DPI, twice the DIP size in pixels, so the picture stays sharp.
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(w * 2), (int)Math.Ceiling(h * 2), 192, 192, PixelFormats.Pbgra32);
        rtb.Render(dv);
        return EncodePng(rtb);
    }

    /// <summary>
    /// State shared by one DOCX export: the main part for image parts, and the next drawing id.
    /// </summary>
    private sealed class DocxContext
    {
        public readonly MainDocumentPart Main;
        /// <summary>
        /// Starts at 1 and rises with each picture, frame and object. It supplies their
        /// DocProperties ids and names.
        /// </summary>
        public uint DrawingId = 1;

        public DocxContext(MainDocumentPart main)
        {
            Main = main;
        }
    }
}
