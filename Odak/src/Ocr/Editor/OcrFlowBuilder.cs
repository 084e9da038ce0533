using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Odak.Models;

namespace Odak.Ocr.Editor;

/// <summary>
/// Builds the editor's flow documents. Plain text becomes one paragraph per block of text
/// separated by blank lines. An OCR page layout is rebuilt as flowing content: the page is cut
/// into bands stacked top to bottom and columns side by side, columns become the cells of a
/// one-row table, and the blocks inside each region flow as paragraphs, tables, boxes, rotated
/// text and image placeholders.
/// </summary>
public static class OcrFlowBuilder
{
    // A4 @ 96 dpi.
    public const double A4Width = 793.7;
    public const double A4Height = 1122.5;
    public const double DefaultMargin = 94.5;
    public const double DefaultFontSize = 14.6667;

    // Body font of the layout page being built; empty outside of FromLayout.
    [ThreadStatic]
    static FontFamily? _pageFont;

    static FontFamily PageFont => _pageFont ?? BodyFont;

    public static readonly FontFamily BodyFont = new("Arial");
    public static readonly FontFamily SerifFont = new("Times New Roman");

    public static FlowDocument CreateDocument(double width, Thickness margin)
    {
        var doc = new FlowDocument
        {
            PageWidth = width,
            PagePadding = margin,
            ColumnWidth = double.PositiveInfinity, // one column per page
            FontFamily = BodyFont,
            FontSize = DefaultFontSize,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            TextAlignment = TextAlignment.Left,   // paragraphs set their own alignment
        };
        // Paragraphs get no default margin; the spacing between blocks is set explicitly.
        var paragraphStyle = new Style(typeof(Paragraph));
        paragraphStyle.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        doc.Resources.Add(typeof(Paragraph), paragraphStyle);
        return doc;
    }

    /// <summary>An empty page of the setup's size with the default margin, or the setup's own margins when it has them.</summary>
    public static Models.DocPage CreateBlankPage(bool landscape = false, PageSetup? setup = null)
    {
        setup ??= PageSetup.Default;
        var (width, height) = setup.Size(landscape);
        var doc = CreateDocument(width, new Thickness(DefaultMargin));
        doc.Blocks.Add(new Paragraph());
        var blank = new Models.DocPage { Document = doc, Height = height, SourceLandscape = landscape };
        MarkBase(blank);
        if (setup.HasExplicitMargins)
        {
            doc.PagePadding = setup.Margin();
        }

        return blank;
    }

    /// <summary>Builds a page from an OCR editor page: from its layout when there is one, else from its text.</summary>
    public static Models.DocPage FromEditorPage(Models.OcrEditorPage p, PageSetup? setup = null)
    {
        setup ??= p.Setup ?? PageSetup.Default;
        // The source orientation is the shape of the layout, or the page's own flag without one.
        bool sourceLandscape = p.Layout != null
            ? A4Layout.IsLandscape(p.Layout.Width, p.Layout.Height)
            : p.Landscape;
        var page = p.Layout != null
            ? FromLayout(p.Layout, p.PageNumber, setup)
            : FromText(p.Text, p.PageNumber, setup.ResolveLandscape(sourceLandscape), setup);
        page.SourceFileName = p.SourceFileName;
        page.SourceLandscape = sourceLandscape;
        MarkBase(page);
        if (setup.HasExplicitMargins)
        {
            page.Document.PagePadding = setup.Margin();
        }

        return page;
    }

    static void MarkBase(Models.DocPage page)
    {
        page.BaseWidth = page.Width;
        page.BaseHeight = page.Height;
        page.BasePadding = page.Document.PagePadding;
    }

    /// <summary>
    /// Resizes a page for a new size or orientation. Explicit margins win; otherwise the
    /// change in width from the original page is split between the left and right margins,
    /// which never go below 18.
    /// </summary>
    public static void ApplySetup(Models.DocPage page, PageSetup setup)
    {
        if (page.BaseWidth <= 0)
        {
            MarkBase(page);
        }

        bool landscape = setup.ResolveLandscape(page.SourceLandscape);
        var (width, height) = setup.Size(landscape);
        Thickness margin;
        if (setup.HasExplicitMargins)
        {
            margin = setup.Margin();
        }
        else
        {
            var basePadding = page.BasePadding;
            double extra = (width - page.BaseWidth) / 2;
            margin = new Thickness(
                Math.Max(18, basePadding.Left + extra),
                basePadding.Top,
                Math.Max(18, basePadding.Right + extra),
                basePadding.Bottom);
        }

        page.Width = width;
        page.Height = height;
        page.Document.PagePadding = margin;
        ApplyFrame(page);
    }

    /// <summary>Creates a page from plain text.</summary>
    public static Models.DocPage FromText(string? text, int sourcePageNumber = 0, bool landscape = false, PageSetup? setup = null)
    {
        var (width, height) = (setup ?? PageSetup.Default).Size(landscape);
        var doc = CreateDocument(width, new Thickness(DefaultMargin));
        var body = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        if (body.Trim().Length > 0)
        {
            // A blank line starts a new paragraph; a single newline stays a line break.
            foreach (var para in System.Text.RegularExpressions.Regex.Split(body, @"\n[ \t]*\n"))
            {
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, DefaultFontSize * 0.6) };
                AddText(p.Inlines, para.Trim('\n'));
                doc.Blocks.Add(p);
            }
        }

        if (doc.Blocks.Count == 0)
        {
            doc.Blocks.Add(new Paragraph());
        }

        return new Models.DocPage { Document = doc, Height = height, SourcePageNumber = sourcePageNumber };
    }

    /// <summary>Rebuilds a page from its OCR layout as flowing content, in the layout's serif or sans serif body font.</summary>
    public static Models.DocPage FromLayout(OcrPageLayout layout, int sourcePageNumber = 0, PageSetup? setup = null)
    {
        _pageFont = layout.SerifFont ? SerifFont : BodyFont;
        try
        {
            return BuildFromLayout(layout, sourcePageNumber, setup ?? PageSetup.Default);
        }
        finally
        {
            _pageFont = null;
        }
    }

    static Models.DocPage BuildFromLayout(OcrPageLayout layout, int sourcePageNumber, PageSetup setup)
    {
        // Layout pixels to editor units.
        double k = 96.0 / (layout.Dpi > 0 ? layout.Dpi : 96);
        bool landscape = setup.ResolveLandscape(A4Layout.IsLandscape(layout.Width, layout.Height));
        var (width, height) = setup.Size(landscape);
        // Scale the content so it fits the page.
        double fit = Math.Min(width / (Math.Max(1, layout.Width) * k),
                              height / (Math.Max(1, layout.Height) * k));
        k *= fit;
        double contentWidth = Math.Max(1, layout.Width) * k;
        double contentHeight = Math.Max(1, layout.Height) * k;
        // The page scale is already in k; the top region starts at scale one.
        const double scaledFit = 1;
        // Only width can leave spare room once the height is the limiting side; half of it goes to
        // each side.
        double dx = Math.Max(0, (width - contentWidth) / 2);
        // Images with data also become page objects; every block that is neither background
        // nor overlay is reflowed.
        var frames = layout.Blocks
            .Where(b => !b.IsBackground && b.Kind == OcrBlockKind.Image && b.ImagePng is { Length: > 0 })
            .ToList();
        var items = layout.Blocks
            .Where(b => !b.IsBackground && !b.Overlay)
            .OrderBy(b => b.Order)
            .ToList();
        var margin = DetectMargin(items, contentWidth, contentHeight, k);
        // Spare width on the sides goes to the margins, so the content stays centered.
        if (dx > 0)
        {
            margin = new Thickness(margin.Left + dx, margin.Top, margin.Right + dx, margin.Bottom);
        }

        var doc = CreateDocument(width, margin);
        doc.FontFamily = PageFont;
        double avail = Math.Max(1, width - margin.Left - margin.Right);
        // The scan's background, sampled for the fill of table cells.
        var background = layout.BackgroundPng != null ? LoadBitmap(layout.BackgroundPng) : null;
        var ctx = new FlowContext
        {
            K = k,
            Margin = margin,
            Body = BodySize(items, k),
            Background = background,
            BgScale = background != null ? background.PixelWidth / (double)Math.Max(1, layout.Width) : 1,
            Unit = LayoutUnit(items),
        };
        double cursor = margin.Top;
        // The region's left edge is given in layout pixels, so the centering offset is taken out
        // before dividing by k.
        AppendRegion(doc.Blocks, items, (margin.Left - dx) / k, avail, scaledFit, ref cursor, TopLevelMaxGap, ctx, 0);
        if (doc.Blocks.Count == 0)
        {
            doc.Blocks.Add(new Paragraph());
        }

        var page = new Models.DocPage
        {
            Document = doc,
            Height = height,
            SourcePageNumber = sourcePageNumber,
            FramePng = layout.FramePng,
            FrameRect = layout.FramePng != null ? new Rect(dx, 0, contentWidth, contentHeight) : Rect.Empty,
            FlowAnchors = ctx.Anchors,
        };
        // Largest first, so smaller objects lie on top of the ones they overlap.
        foreach (var f in frames.OrderByDescending(b => (b.Right - b.Left) * (b.Bottom - b.Top)))
        {
            double w = Math.Max(1, (f.Right - f.Left) * k), h = Math.Max(1, (f.Bottom - f.Top) * k);
            page.Objects.Add(new PageObject
            {
                Png = f.ImagePng,
                X = dx + f.Left * k, Y = f.Top * k,
                Width = w, Height = h,
                OriginalWidth = w, OriginalHeight = h,
                Kind = f.Label,
            });
        }

        ApplyFrame(page);
        return page;
    }

    /// <summary>Paints the page background with its frame image placed in the frame rectangle,
    /// or white when there is none or it does not fit the page.</summary>
    public static void ApplyFrame(Models.DocPage page)
    {
        var frame = page.FrameFits ? LoadBitmap(page.FramePng) : null;
        if (frame == null)
        {
            page.Document.Background = Brushes.White;
            return;
        }

        var brush = new ImageBrush(frame)
        {
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = page.FrameRect,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
        };
        brush.Freeze();
        page.Document.Background = brush;
    }

    /// <summary>Layout unit: the median line height of the blocks that are not images, 20 when there is none.</summary>
    static float LayoutUnit(List<OcrBlock> blocks)
    {
        var heights = blocks
            .Where(b => b.Kind != OcrBlockKind.Image && b.LineHeight > 0)
            .Select(b => b.LineHeight).OrderBy(h => h).ToList();
        return heights.Count > 0 ? heights[heights.Count / 2] : 20f;
    }

    // Largest vertical gap kept above a flowed block.
    const double TopLevelMaxGap = 400;
    const double ColumnMaxGap = 400;

    // Tags the rotated text containers.
    public const string VerticalTextTag = "odak-vertical-text";

    // Tags the empty placeholder that keeps room in the flow for a page object.
    public const string ObjectSlotTag = "odak-object-slot";
    const int MaxLayoutDepth = 16;

    static void AppendRegion(
        BlockCollection target, List<OcrBlock> items, double regionLeft, double regionWidth, double fit,
        ref double cursor, double maxGap, FlowContext ctx, int depth)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Depth is capped so deeply nested splits end as a leaf instead of recursing without
        // bound; a single block is always a leaf.
        if (items.Count > 1 && depth < MaxLayoutDepth)
        {
            // Bands stacked top to bottom (with neighbouring bands that both hold columns joined)
            // and columns side by side. Columns are taken unless the bands say otherwise.
            var columnBands = MergeColumnBands(SplitAxis(items, vertical: true, ctx.Unit), ctx.Unit);
            var columns = SplitAxis(items, vertical: false, ctx.Unit);
            // A column split wins when there are no bands to compete with, or when the median band
            // is tall enough to be read as columns.
            if (columns.Count > 1 && (columnBands.Count < 2 || PreferColumns(columnBands, ctx.Unit)))
            {
                var table = CreateColumnTable(columns, regionLeft, regionWidth, fit, ctx, depth);
                double columnTop = items.Min(i => i.Top) * ctx.K;
                // The table's top gap is measured from the cursor to its highest block and capped
                // at maxGap; only the left margin of the table is kept.
                table.Margin = new Thickness(table.Margin.Left,
                    Math.Clamp((columnTop - cursor) * fit, 0, maxGap), 0, 0);
                target.Add(table);
                // The cursor never moves back up, even when the columns end above it.
                cursor = Math.Max(cursor, items.Max(i => i.Bottom) * ctx.K);
                return;
            }

            if (columnBands.Count > 1)
            {
                // No column split, but the content falls into bands: lay out each band in turn.
                // Where neither axis divides the content, it is a leaf.
                foreach (var band in columnBands)
                {
                    AppendRegion(target, band, regionLeft, regionWidth, fit, ref cursor, maxGap, ctx, depth + 1);
                }

                return;
            }
        }

        AppendLeaf(target, items, regionLeft, regionWidth, fit, ref cursor, maxGap, ctx);
    }

    /// <summary>Cuts the blocks into strips along one axis, splitting where no block spans the gap:
    /// vertically into bands stacked top to bottom, horizontally into columns side by side.</summary>
    static List<List<OcrBlock>> SplitAxis(List<OcrBlock> items, bool vertical, float unit)
    {
        var sorted = vertical
            ? items.OrderBy(b => b.Top).ThenBy(b => b.Left).ToList()
            : items.OrderBy(b => b.Left).ThenBy(b => b.Top).ToList();
        var groups = new List<List<OcrBlock>>();
        List<OcrBlock>? current = null;
        float currentEnd = 0, currentExtent = 0;
        foreach (var b in sorted)
        {
            float start = vertical ? b.Top : b.Left;
            float end = vertical ? b.Bottom : b.Right;
            float extent = Math.Max(1, end - start);
            if (current != null)
            {
                // The slack is the lesser of half a unit and three tenths of the smaller extent,
                // so a block that only just touches the strip does not join it.
                float slack = Math.Min(unit * 0.5f,
                    Math.Min(extent, currentExtent) * 0.3f);
                // The items are sorted by start, so a block that starts before the strip's
                // furthest end, less the slack, overlaps it and joins it.
                if (start < currentEnd - slack)
                {
                    current.Add(b);
                    // The strip's end only grows; its extent follows the block that set the new
                    // end and so drives the next slack.
                    if (end > currentEnd)
                    {
                        currentEnd = end;
                        currentExtent = extent;
                    }

                    continue;
                }
            }

            current = new List<OcrBlock> { b };
            groups.Add(current);
            currentEnd = end;
            currentExtent = extent;
        }

        return groups;
    }

    /// <summary>Joins neighbouring bands that both hold columns when, together, they still
    /// split into columns.</summary>
    static List<List<OcrBlock>> MergeColumnBands(List<List<OcrBlock>> bands, float unit)
    {
        if (bands.Count < 2)
        {
            return bands;
        }

        var merged = new List<List<OcrBlock>> { bands[0] };
        for (int i = 1; i < bands.Count; i++)
        {
            var last = merged[^1];
            var next = bands[i];
            if (IsColumnBand(last, unit) && IsColumnBand(next, unit))
            {
                var both = last.Concat(next).ToList();
                // Two column bands are joined only when the joined set still splits into columns,
                // so their gutters line up.
                if (SplitAxis(both, vertical: false, unit).Count > 1)
                {
                    merged[^1] = both;
                    continue;
                }
            }

            merged.Add(next);
        }

        return merged;
    }

    /// <summary>
    /// A column band is at least three units tall and splits into more than one column on its own.
    /// </summary>
    static bool IsColumnBand(List<OcrBlock> band, float unit) =>
        band.Max(b => b.Bottom) - band.Min(b => b.Top) >= unit * 3
        && SplitAxis(band, vertical: false, unit).Count > 1;

    /// <summary>Whether the median band is at least three units high: tall bands mean the page
    /// is better read as columns.
    /// </summary>
    static bool PreferColumns(List<List<OcrBlock>> bands, float unit)
    {
        var spans = bands.Select(g => g.Max(b => b.Bottom) - g.Min(b => b.Top)).OrderBy(h => h).ToList();
        // With bands of 10, 40 and 90 and a unit of 20, the median 40 is under 60, so bands win.
        return spans[spans.Count / 2] >= unit * 3;
    }

    static Table CreateColumnTable(
        List<List<OcrBlock>> columns, double regionLeft, double regionWidth, double fit, FlowContext ctx, int depth)
    {
        double k = ctx.K;
        // Boundaries between adjacent slices are the midlines of the empty space
        // between them; the outer edges are the slices' outermost extents.
        double left = columns[0].Min(b => b.Left);
        double right = columns[^1].Max(b => b.Right);
        double pxWidth = Math.Max(1, (right - left) * k * fit);
        // The shift is the table's offset from the region's left edge, never negative.
        double shift = Math.Max(0, (left - regionLeft) * k * fit);
        if (shift + pxWidth > regionWidth)
        {
            shift = Math.Max(0, regionWidth - pxWidth);
        }

        // A table wider than the region shrinks its inner scale by the same ratio, e.g. 600 units
        // into 400 gives two thirds of fit.
        double scale = pxWidth > regionWidth ? fit * regionWidth / pxWidth : fit;
        double localK = k * scale;
        var xs = new double[columns.Count + 1];
        xs[0] = left;
        for (int i = 1; i < columns.Count; i++)
        {
            // Two columns ending at 300 and starting at 340 are divided at 320.
            xs[i] = (columns[i - 1].Max(b => b.Right) + columns[i].Min(b => b.Left)) / 2;
        }

        xs[^1] = right;
        var table = new Table
        {
            CellSpacing = 0,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(shift, 0, 0, 0)
        };
        var row = new TableRow();
        // Each column's cursor starts at the top of the whole slice, in editor units without the
        // fit.
        double slotTop = columns.Min(c => c.Min(b => b.Top)) * k;
        double used = 0;
        for (int c = 0; c < columns.Count; c++)
        {
            double colWidth = Math.Max(1, (xs[c + 1] - xs[c]) * localK);
            if (c == columns.Count - 1)
            {
                // The last column takes what is left, so the band's right edge lands on the
                // region's right edge.
                colWidth += Math.Max(0, regionWidth - shift - used - colWidth);
            }

            used += colWidth;
            table.Columns.Add(new TableColumn { Width = new GridLength(colWidth) });
            var cell = new TableCell
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
            };
            // Every column starts its own cursor at the top of the slice, so its first block
            // keeps only its own gap below that top.
            double columnCursor = slotTop;
            AppendRegion(cell.Blocks, columns[c], xs[c], colWidth, scale, ref columnCursor, ColumnMaxGap, ctx, depth + 1);
            if (cell.Blocks.Count == 0)
            {
                cell.Blocks.Add(new Paragraph());
            }

            row.Cells.Add(cell);
        }

        var rowGroup = new TableRowGroup();
        rowGroup.Rows.Add(row);
        table.RowGroups.Add(rowGroup);
        return table;
    }

    static void AppendLeaf(
        BlockCollection target, List<OcrBlock> items, double regionLeft, double regionWidth, double fit,
        ref double cursor, double maxGap, FlowContext ctx)
    {
        // Top to bottom; each block's top margin is its gap below what came before, capped.
        double s = ctx.K * fit;
        var ordered = items.OrderBy(b => b.Top).ThenBy(b => b.Order).ToList();

        // An image beside text floats inside the text block it hugs. Images beside text that
        // found no such host stay out of the flow; the page objects show them.
        var floated = new HashSet<OcrBlock>();
        var floats = AssignFloats(ordered, floated);
        // Images with data that share rows with text but found no host are left out of the flow;
        // the page objects still draw them.
        var unhosted = new HashSet<OcrBlock>(ordered.Where(i =>
            i.Kind == OcrBlockKind.Image
            && i.ImagePng is { Length: > 0 }
            && !floated.Contains(i)
            && ordered.Any(t => t.Kind != OcrBlockKind.Image
                && Math.Min(i.Bottom, t.Bottom) - Math.Max(i.Top, t.Top) > Math.Min(4f, (t.Bottom - t.Top) * 0.3f))));
        foreach (var item in ordered)
        {
            if (floated.Contains(item) || unhosted.Contains(item))
            {
                continue;
            }

            var block = CreateFlowBlock(item, s, regionLeft, regionWidth, fit, ctx);
            if (block == null)
            {
                continue;
            }

            float start = item.Top, end = item.Bottom;
            // A host paragraph's extent grows to cover its floating images, so the cursor clears
            // them.
            if (block is Paragraph host && floats.TryGetValue(item, out var owned))
            {
                foreach (var image in owned)
                {
                    AddFloater(host, image, item, s, regionLeft, regionWidth);
                    start = Math.Min(start, image.Top);
                    end = Math.Max(end, image.Bottom);
                }
            }

            // The gap is the block's distance below the cursor, scaled and clamped between 0 and
            // maxGap.
            double gap = Math.Clamp((start * ctx.K - cursor) * fit, 0, maxGap);
            block.Margin = new Thickness(block.Margin.Left, gap, 0, 0);
            target.Add(block);
            // Only plain text paragraphs without floats become anchors; their positions are kept
            // in editor units.
            if (block is Paragraph && item.Kind != OcrBlockKind.Image && !floats.ContainsKey(item))
            {
                ctx.Anchors.Add(new Models.FlowAnchor(block, item.Top * ctx.K, item.Bottom * ctx.K));
            }

            cursor = Math.Max(cursor, end * ctx.K);
        }
    }

    /// <summary>For each image, the text block it floats in: of the text blocks it hugs at the
    /// left or right edge and is clearly narrower than, the one it overlaps most vertically.
    /// </summary>
    static Dictionary<OcrBlock, List<OcrBlock>> AssignFloats(List<OcrBlock> ordered, HashSet<OcrBlock> floated)
    {
        var result = new Dictionary<OcrBlock, List<OcrBlock>>();
        foreach (var image in ordered.Where(b => b.Kind == OcrBlockKind.Image && b.ImagePng is { Length: > 0 }))
        {
            OcrBlock? host = null;
            double bestOverlap = 0;
            foreach (var t in ordered)
            {
                // Tables, images, rotated text and blank blocks never host a float.
                if (t.Kind is OcrBlockKind.Image or OcrBlockKind.Table
                    || IsVertical(t) || string.IsNullOrWhiteSpace(t.Text))
                {
                    continue;
                }

                double width = t.Right - t.Left;
                double overlap = Math.Min(image.Bottom, t.Bottom) - Math.Max(image.Top, t.Top);
                if (overlap <= 0 || Math.Min(image.Right, t.Right) - Math.Max(image.Left, t.Left) <= 0
                    || image.Right - image.Left >= width * 0.7)
                {
                    continue;
                }

                // The image has to sit at the text's left or right edge.
                bool left = image.Left <= t.Left + width * 0.15;
                bool right = image.Right >= t.Right - width * 0.15;
                // Of several hosts, the one with the most vertical overlap wins; a tie keeps the
                // first.
                if ((left || right) && overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    host = t;
                }
            }

            if (host != null)
            {
                floated.Add(image);
                if (!result.TryGetValue(host, out var list))
                {
                    result[host] = list = new List<OcrBlock>();
                }

                list.Add(image);
            }
        }

        return result;
    }

    static Block? CreateFlowBlock(
        OcrBlock item, double s, double regionLeft, double regionWidth, double fit, FlowContext ctx)
    {
        // A block with a fill becomes a box before it is tested for rotated text.
        return item.Kind switch
        {
            OcrBlockKind.Table => CreateTable(item, s, ctx.Margin, regionWidth, ctx.Body * fit, ctx.Background,
                ctx.BgScale, regionLeft),
            OcrBlockKind.Image => CreateImage(item, s, regionLeft, regionWidth),
            _ => item.BoxFill != 0
                ? CreateShapeBox(item, s, ctx.Margin, regionLeft, regionWidth, ctx.Body * fit)
                : IsVertical(item)
                    ? CreateVerticalText(item, s, regionLeft, regionWidth, ctx.Body * fit)
                    : CreateParagraph(item, s, ctx.Margin, regionWidth, ctx.Body * fit, regionLeft),
        };
    }

    /// <summary>A filled or outlined box as a one-cell table: the cell takes the box's fill and
    /// stroke, and its padding puts the text where it sat inside the box.
    /// </summary>
    static Block? CreateShapeBox(
        OcrBlock b, double k, Thickness margin, double regionLeft, double regionWidth, double body)
    {
        // A box wider than its region is scaled down to fit, never up.
        double fit = Math.Min(1, regionWidth / Math.Max(1, (b.Right - b.Left) * k));
        double scale = k * fit;
        double pxWidth = (b.Right - b.Left) * scale;
        double pxHeight = (b.Bottom - b.Top) * scale;
        var ink = b.Pieces?.Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        // The text's own extent comes from the pieces with text; without them the box itself is
        // used.
        double inkLeft = ink is { Count: > 0 } ? ink.Min(p => p.Left) : b.Left;
        double inkRight = ink is { Count: > 0 } ? ink.Max(p => p.Right) : b.Right;
        double inkTop = ink is { Count: > 0 } ? ink.Min(p => p.Top) : b.Top;
        double inkBottom = ink is { Count: > 0 } ? ink.Max(p => p.Bottom) : b.Bottom;
        // A box without a stroke has no border width, and its padding is not reduced for one.
        double stroke = b.BoxStroke != 0 ? Math.Max(1, 1.5 * fit) : 0;
        double cellLeft = Math.Max(2, (inkLeft - b.Left) * scale - stroke);
        double cellRight = Math.Max(2, (b.Right - inkRight) * scale - stroke);
        double cellTop = Math.Max(2, (inkTop - b.Top) * scale - stroke);
        double boxCenter = (b.Left + b.Right) / 2, inkCenter = (inkLeft + inkRight) / 2;
        // Text centered in its box stays centered: equal side padding and centered alignment.
        bool centered = Math.Abs(boxCenter - inkCenter) < (b.Right - b.Left) * 0.08;
        if (centered)
        {
            cellLeft = cellRight = Math.Min(cellLeft, cellRight);
        }

        double contentWidth = Math.Max(10, pxWidth - cellLeft - cellRight - 2 * stroke);
        // The ink's left edge is passed as the column's left, so the paragraph gets no inner
        // offset of its own.
        var para = CreateParagraph(b, scale, margin, contentWidth, body * fit, inkLeft);
        if (para == null)
        {
            return null;
        }

        // The cell padding places the text; the paragraph needs no margin of its own.
        para.Margin = new Thickness(0);
        if (centered)
        {
            para.TextAlignment = TextAlignment.Center;
        }

        double textHeight = Math.Max(para.FontSize * 1.2, (inkBottom - inkTop) * scale);
        // The bottom padding makes the cell as tall as the box was, at least 2.
        double bottomPad = Math.Max(2, pxHeight - cellTop - textHeight - 2 * stroke);
        var cell = new TableCell(para)
        {
            Background = InkBrush(b.BoxFill) ?? Brushes.Transparent,
            Padding = new Thickness(cellLeft, cellTop, cellRight, bottomPad),
            BorderThickness = new Thickness(stroke),
            BorderBrush = b.BoxStroke != 0 ? InkBrush(b.BoxStroke) : InkBrush(b.BoxFill) ?? Brushes.Transparent,
        };
        var table = new Table { CellSpacing = 0 };
        double left = Math.Clamp((b.Left - regionLeft) * k, 0, Math.Max(0, regionWidth - pxWidth));
        table.Margin = new Thickness(left, 0, 0, 0);
        table.Columns.Add(new TableColumn { Width = new GridLength(pxWidth) });
        // The row's tag holds the box's height in editor units.
        var row = new TableRow { Tag = pxHeight };
        row.Cells.Add(cell);
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>A text block whose pieces are all rotated.
    /// </summary>
    static bool IsVertical(OcrBlock b) => b.Kind is not OcrBlockKind.Image and not OcrBlockKind.Table
        && b.Pieces is { Count: > 0 } pieces && pieces.All(p => p.Rotation != 0);

    /// <summary>Page margins from the extent of the blocks, each clamped between 18 and a
    /// quarter of the width at the sides or a fifth of the height at top and bottom. Without
    /// blocks, the default margin, smaller on small pages.
    /// </summary>
    static Thickness DetectMargin(List<OcrBlock> blocks, double width, double height, double k)
    {
        var inked = blocks.Where(b => b.Right > b.Left && b.Bottom > b.Top).ToList();
        if (inked.Count == 0)
        {
            // Without blocks the margin is at most the default, and 12% of the smaller side on
            // small pages, e.g. 60 on a 500 wide page.
            return new Thickness(Math.Min(DefaultMargin, Math.Min(width, height) * 0.12));
        }

        double left = inked.Min(b => b.Left) * k;
        double top = inked.Min(b => b.Top) * k;
        double right = width - inked.Max(b => b.Right) * k;
        double bottom = height - inked.Max(b => b.Bottom) * k;
        double maxSide = Math.Max(18, width * 0.25);
        double maxVertical = Math.Max(18, height * 0.2);
        return new Thickness(
            Math.Clamp(left, 18, maxSide),
            Math.Clamp(top, 18, maxVertical),
            Math.Clamp(right, 18, maxSide),
            Math.Clamp(bottom, 18, maxVertical));
    }

    static double SizeFromLine(float lineHeightPx, double k)
    {
        if (lineHeightPx <= 0)
        {
            return 0;
        }

        // A line is about 1.3 times the font size; the size is rounded to half a point.
        return Math.Round(Math.Clamp(lineHeightPx * k / 1.3, 8, 96) * 0.75 * 2) / 2 / 0.75;
    }

    /// <summary>Body size: the median size of the text blocks, each weighted by its number of
    /// pieces; the default size when there is none.
    /// </summary>
    static double BodySize(List<OcrBlock> blocks, double k)
    {
        var sizes = blocks
            .Where(b => b.Kind == OcrBlockKind.Text && b.LineHeight > 0)
            .SelectMany(b => Enumerable.Repeat(SizeFromLine(b.LineHeight, k), Math.Max(1, b.Pieces?.Count ?? 1)))
            .OrderBy(s => s)
            .ToList();
        return sizes.Count > 0 ? sizes[sizes.Count / 2] : DefaultFontSize;
    }

    /// <summary>
    /// Alignment codes: 1 centered, 2 right, 3 justified; anything else is left.
    /// </summary>
    static TextAlignment AlignOf(int align) => align switch
    {
        1 => TextAlignment.Center,
        2 => TextAlignment.Right,
        3 => TextAlignment.Justify,
        _ => TextAlignment.Left,
    };

    static double BlockSize(OcrBlock b, double k, double body)
    {
        double measured = SizeFromLine(b.LineHeight, k);
        if (measured <= 0)
        {
            return body;
        }

        if (b.Kind is OcrBlockKind.Heading or OcrBlockKind.Caption)
        {
            // Headings and captions are never smaller than the body.
            return Math.Max(measured, body);
        }

        // Sizes within a quarter of the body size snap to it; clearly different ones stay.
        return Math.Abs(measured - body) <= body * 0.25 ? body : measured;
    }

    /// <summary>A text block as a paragraph: size, weight, alignment and line spacing from the
    /// layout, set in from the column's left edge (or from the page margin when no column is
    /// given). Null when it holds no text.
    /// </summary>
    static Paragraph? CreateParagraph(
        OcrBlock b, double k, Thickness margin, double avail, double body, double? columnLeft = null)
    {
        var p = new Paragraph
        {
            FontSize = BlockSize(b, k, body),
            TextAlignment = AlignOf(b.Align),
        };
        if (b.Kind is OcrBlockKind.Heading or OcrBlockKind.Caption)
        {
            p.FontWeight = FontWeights.Bold;
        }

        if (b.LinePitch > 0 && (b.Lines?.Count ?? 0) > 1)
        {
            // The measured line pitch, clamped between 1.1 and 1.8 times the font size.
            // A single line has no pitch to go by.
            p.LineHeight = Math.Clamp(b.LinePitch * k, p.FontSize * 1.1, p.FontSize * 1.8);
            p.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }

        // Left aligned and justified text keeps its offset from the column's left edge.
        bool justified = b.Align == 3 && b.Pieces is { Count: > 0 };
        double start = b.Align is 0 or 3
            ? Math.Clamp((b.Left - (columnLeft ?? 0)) * k - (columnLeft == null ? margin.Left : 0), 0, avail * 0.6)
            : 0;
        p.Margin = new Thickness(start, 0, 0, 0);
        if (justified)
        {
            // Justified text keeps its width through the right margin and its lines are joined
            // into one flow; a first line set in from the rest becomes the indent.
            double colWidth = Math.Max(10, (b.Right - b.Left) * k);
            // Inside a column, the right margin is at least 0.8 of the font size.
            double minRight = columnLeft != null ? p.FontSize * 0.8 : 0;
            p.Margin = new Thickness(start, 0, Math.Max(minRight, avail - start - colWidth), 0);
            // The first line is the lowest row number among the pieces.
            var first = b.Pieces!.Where(x => x.Row == b.Pieces!.Min(y => y.Row)).ToList();
            if (first.Count > 0)
            {
                double indent = (first.Min(x => x.Left) - b.Left) * k;
                // A first line set in by more than half the font size becomes the indent, up to
                // 40% of the width.
                if (indent > p.FontSize * 0.5)
                {
                    p.TextIndent = Math.Min(indent, colWidth * 0.4);
                }
            }

            AddPieces(p.Inlines, b, reflow: true);
            if (p.Inlines.Count <= 0)
            {
                return null;
            }

            return p;
        }

        if (b.Pieces is { Count: > 0 })
        {
            AddPieces(p.Inlines, b);
        }
        else
        {
            AddText(p.Inlines, b.Text);
        }

        FitToWidth(p, avail - start);
        if (p.Inlines.Count <= 0)
        {
            return null;
        }

        return p;
    }

    static void AddPieces(InlineCollection inlines, OcrBlock b, bool reflow = false)
    {
        var pieces = b.Pieces!.Where(x => !string.IsNullOrWhiteSpace(x.Text)).ToList();
        if (pieces.Count == 0)
        {
            return;
        }

        // Without a measured line height, the median piece height stands in.
        float lineH = b.LineHeight > 0 ? b.LineHeight
            : pieces.Select(x => x.Bottom - x.Top).OrderBy(x => x).ElementAt(pieces.Count / 2);
        var buffer = new InlineBuffer();
        OcrTextPiece? prev = null;
        foreach (var row in pieces.GroupBy(x => x.Row).OrderBy(g => g.Key))
        {
            foreach (var piece in row.OrderBy(x => x.Left))
            {
                var text = piece.Text.Trim();
                if (prev != null)
                {
                    if (piece.Row != prev.Row)
                    {
                        if (!reflow)
                        {
                            buffer.Break();
                        }
                        else if (text.Length > 0 && char.IsLower(text[0]) && buffer.TrimTrailingHyphen())
                        {
                            // A word hyphenated across the line break is joined again.
                        }
                        else
                        {
                            buffer.Space();
                        }
                    }
                    else if (NeedsSpace(prev.Text.Trim(), text, piece.Left - prev.Right, lineH))
                    {
                        buffer.Space();
                    }
                }

                buffer.Text(text, piece.Bold, piece.Color, piece.Italic);
                prev = piece;
            }
        }

        buffer.WriteTo(inlines);
    }

    static bool NeedsSpace(string prev, string next, float gap, float lineH)
    {
        if (prev.Length == 0 || next.Length == 0)
        {
            return false;
        }

        // A gap wider than most of a line height is always a space.
        if (gap > lineH * 0.8f)
        {
            return true;
        }

        // No space before closing punctuation or after an opening bracket, unless the gap is wide.
        if (".,;:!?)]}%".IndexOf(next[0]) >= 0 || "([{".IndexOf(prev[^1]) >= 0)
        {
            return false;
        }

        // Adjacent CJK characters are joined without a space.
        return !IsCjk(prev[^1]) || !IsCjk(next[0]);
    }

    static bool IsCjk(char c) => c is >= '\u2E80' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF'
        or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>Shrinks the font, down to 60% at most, when the widest line of the paragraph
    /// is wider than the space it has.
    /// </summary>
    static void FitToWidth(Paragraph p, double width)
    {
        if (width <= 1)
        {
            return;
        }

        double widest = WidestLine(p);
        // Paragraphs that already fit are left as they are; width at or below 1 skips the check.
        if (widest <= width)
        {
            return;
        }

        // A shade under the limit, so the line does fit.
        p.FontSize *= Math.Max(0.6, width * 0.98 / widest);
    }

    static double WidestLine(Paragraph p)
    {
        double widest = 0, line = 0;
        foreach (var inline in p.Inlines)
        {
            if (inline is LineBreak)
            {
                widest = Math.Max(widest, line);
                line = 0;
            }
            else if (inline is Run r && r.Text.Length > 0)
            {
                // Each run is measured in the page font with its own weight and style, at the
                // paragraph's font size.
                line += new FormattedText(r.Text, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(PageFont, r.FontStyle, r.FontWeight, FontStretches.Normal),
                    p.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
            }
        }

        return Math.Max(widest, line);
    }

    static void AddText(InlineCollection inlines, string? text)
    {
        var norm = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < norm.Length; i++)
        {
            if (i > 0)
            {
                inlines.Add(new LineBreak());
            }

            if (norm[i].Length > 0)
            {
                inlines.Add(new Run(norm[i]));
            }
        }
    }

    static Table? CreateTable(OcrBlock b, double k, Thickness margin, double avail, double body, BitmapSource? background, double bgScale, double? columnLeft = null)
    {
        if (b.Rows == null || b.Rows.Count == 0)
        {
            return null;
        }

        if (b.Cells is { Count: > 0 })
        {
            return CreateGridTable(b, k, margin, avail, body, background, bgScale, columnLeft);
        }

        int rows = b.Rows.Count;
        // The column count is the larger of the given widths and the longest row.
        int cols = Math.Max(b.ColumnWidths?.Count ?? 0, b.Rows.Max(r => r.Count));
        if (cols == 0)
        {
            return null;
        }

        var widths = new double[cols];
        for (int c = 0; c < cols; c++)
        {
            widths[c] = (b.ColumnWidths != null && c < b.ColumnWidths.Count && b.ColumnWidths[c] > 0)
                ? b.ColumnWidths[c]
                : Math.Max(1f, b.Right - b.Left) / cols;
        }

        var xs = new double[cols + 1];
        xs[0] = b.Left;
        for (int c = 0; c < cols; c++)
        {
            xs[c + 1] = xs[c] + widths[c];
        }

        var ys = new double[rows + 1];
        ys[0] = b.Top;
        for (int r = 0; r < rows; r++)
        {
            double h = (b.RowHeights != null && r < b.RowHeights.Count && b.RowHeights[r] > 0)
                ? b.RowHeights[r]
                : Math.Max(1f, b.Bottom - b.Top) / rows;
            ys[r + 1] = ys[r] + h;
        }

        double totalWidth = widths.Sum() * k;
        double fit = totalWidth > avail ? avail / totalWidth : 1;
        double localK = k * fit;
        double fontSize = BlockSize(b, k, body) * fit;
        var table = new Table { CellSpacing = 0, FontSize = fontSize };
        // Inside a column the offset is from its left edge, else from the page margin; either way
        // the table stays within the free width.
        double shift = Math.Clamp((columnLeft is { } cl ? (b.Left - cl) * k
            : b.Left * k - margin.Left), 0, Math.Max(0, avail - totalWidth * fit));
        table.Margin = new Thickness(shift, 0, 0, 0);
        foreach (double w in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w * localK) });
        }

        var borders = DetectBorders(b, widths, rows, k);
        var pieces = (b.Pieces ?? new List<OcrTextPiece>()).Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        float lineH = b.LineHeight > 0 ? b.LineHeight : 20f;
        var rowGroup = new TableRowGroup();
        for (int r = 0; r < rows; r++)
        {
            var row = new TableRow { Tag = (ys[r + 1] - ys[r]) * localK };
            for (int c = 0; c < cols; c++)
            {
                var cell = new TableCell
                {
                    Padding = new Thickness(0),
                    BorderBrush = borders.BrushFor(r, c, 1, 1, rows, cols),
                    BorderThickness = borders.Cell(r, c, rows, cols),
                };
                var inCell = pieces.Where(p => p.Row == r && p.Col == c).ToList();
                if (inCell.Count > 0)
                {
                    AddCellPieces(cell.Blocks, inCell, lineH, (float)xs[c], (float)ys[r],
                        (float)(xs[c + 1] - xs[c]), localK, fontSize);
                }
                else
                {
                    var cellText = c < b.Rows[r].Count ? b.Rows[r][c] : string.Empty;
                    var p = new Paragraph { FontSize = fontSize, Margin = new Thickness(0) };
                    AddText(p.Inlines, cellText);
                    cell.Blocks.Add(p);
                }

                // Cell backgrounds are listed row by row, so a cell's index is r * cols + c.
                int index = r * cols + c;
                if (b.CellBackgrounds != null && index < b.CellBackgrounds.Count && b.CellBackgrounds[index] is { } bg)
                {
                    cell.Background = ColorBrush(bg);
                }
                else if (background != null)
                {
                    // Without a given color, the cell's fill is sampled from the scan.
                    var fill = CellBrush(background, bgScale, xs, ys, r, c, rows, cols);
                    if (fill != null)
                    {
                        cell.Background = fill;
                    }
                }

                row.Cells.Add(cell);
            }

            rowGroup.Rows.Add(row);
        }

        table.RowGroups.Add(rowGroup);

        return table;
    }

    static Table? CreateGridTable(OcrBlock b, double k, Thickness margin, double avail, double body,
        BitmapSource? background, double bgScale, double? columnLeft)
    {
        int rows = b.RowHeights?.Count ?? 0, cols = b.ColumnWidths?.Count ?? 0;
        if (rows == 0 || cols == 0)
        {
            return null;
        }

        var widths = b.ColumnWidths!.Select(w => (double)Math.Max(1f, w)).ToArray();
        var xs = new double[cols + 1];
        xs[0] = b.Left;
        for (int c = 0; c < cols; c++)
        {
            xs[c + 1] = xs[c] + widths[c];
        }

        var ys = new double[rows + 1];
        ys[0] = b.Top;
        for (int r = 0; r < rows; r++)
        {
            ys[r + 1] = ys[r] + Math.Max(1f, b.RowHeights![r]);
        }

        double totalWidth = widths.Sum() * k;
        double fit = totalWidth > avail ? avail / totalWidth : 1;
        double localK = k * fit;
        double fontSize = BlockSize(b, k, body) * fit;
        var table = new Table { CellSpacing = 0, FontSize = fontSize };
        table.Margin = new Thickness(Math.Clamp(columnLeft is { } cl ? (b.Left - cl) * k
            : b.Left * k - margin.Left, 0, Math.Max(0, avail - totalWidth * fit)), 0, 0, 0);
        foreach (double w in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w * localK) });
        }

        var borders = DetectBorders(b, widths, rows, k);
        var pieces = (b.Pieces ?? new List<OcrTextPiece>()).Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        var rowGroup = new TableRowGroup();
        var rowElements = new TableRow[rows];
        for (int r = 0; r < rows; r++)
        {
            rowElements[r] = new TableRow { Tag = (ys[r + 1] - ys[r]) * localK };
            rowGroup.Rows.Add(rowElements[r]);
        }

        // Cells in reading order, each added to the row it starts in; spans, borders and fill
        // come from the cell itself.
        foreach (var spec in b.Cells!.OrderBy(x => x.Row).ThenBy(x => x.Col))
        {
            // Rows, columns and spans are clamped into the grid, so stray cell data cannot index
            // past it.
            int r0 = Math.Clamp(spec.Row, 0, rows - 1), c0 = Math.Clamp(spec.Col, 0, cols - 1);
            int rs = Math.Clamp(spec.RowSpan, 1, rows - r0), cs = Math.Clamp(spec.ColSpan, 1, cols - c0);
            double cellWidth = (xs[c0 + cs] - xs[c0]) * localK;
            double cellHeight = (ys[r0 + rs] - ys[r0]) * localK;
            var cell = new TableCell
            {
                RowSpan = rs,
                ColumnSpan = cs,
                Padding = new Thickness(0),
                BorderBrush = borders.BrushFor(r0, c0, rs, cs, rows, cols),
            };
            cell.BorderThickness = new Thickness(
                Enumerable.Range(r0, rs).Any(r => borders.V[r, c0]) ? borders.Width : 0,
                Enumerable.Range(c0, cs).Any(c => borders.H[r0, c]) ? borders.Width : 0,
                c0 + cs == cols && Enumerable.Range(r0, rs).Any(r => borders.V[r, cols]) ? borders.Width : 0,
                r0 + rs == rows && Enumerable.Range(c0, cs).Any(c => borders.H[rows, c]) ? borders.Width : 0);
            // Pieces are matched to the cell's unclamped row and column.
            var inCell = pieces.Where(p => p.Row == spec.Row && p.Col == spec.Col).ToList();
            var line = inCell.Where(x => x.Rotation == 0).ToList();
            var writing = inCell.Where(x => x.Rotation != 0).ToList();
            double contentHeight = 0;
            if (line.Count > 0)
            {
                float lineH = MedianPieceHeight(line);
                AddCellPieces(cell.Blocks, line, lineH, (float)xs[c0], (float)ys[r0],
                    (float)(xs[c0 + cs] - xs[c0]), localK, CellFontSize(lineH, localK, fontSize));
                // The content height is the height the content already takes, measured from the cell's
                // top.
                contentHeight = (line.Max(p => p.Bottom) - ys[r0]) * localK;
            }

            if (writing.Count > 0)
            {
                double top = line.Count > 0 ? line.Max(p => p.Bottom) : ys[r0];
                var block = CreateCellVerticalText(writing, xs[c0], top, cellWidth, localK, fontSize);
                if (block != null)
                {
                    cell.Blocks.Add(block);
                    contentHeight = Math.Max(contentHeight, (writing.Max(p => p.Bottom) - ys[r0]) * localK);
                }
            }

            if (cell.Blocks.Count == 0)
            {
                var text = spec.Row < b.Rows!.Count && spec.Col < b.Rows[spec.Row].Count
                    ? b.Rows[spec.Row][spec.Col] : string.Empty;
                var p = new Paragraph { Margin = new Thickness(0) };
                if (text.Length > 0)
                {
                    p.FontSize = fontSize;
                    AddText(p.Inlines, text);
                    contentHeight = fontSize * 1.2; // no piece positions: count one line
                }
                else
                {
                    // An empty cell takes up a single unit of height, so the row height alone decides.
                    p.FontSize = 1;
                    p.LineHeight = 1;
                    p.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    contentHeight = 1;
                }

                cell.Blocks.Add(p);
            }

            if (rs == 1)
            {
                // The bottom padding makes up the rest of the row's height; cells that span rows
                // get none.
                cell.Padding = new Thickness(0, 0, 0, Math.Max(0, cellHeight - contentHeight));
            }

            if (spec.BackgroundColor is { } fill)
            {
                cell.Background = ColorBrush(fill);
            }
            else if (background != null)
            {
                // The cell's own edges are passed as a one by one grid, so the sampler uses the
                // span's whole area.
                var brush = CellBrush(background, bgScale, [xs[c0], xs[c0 + cs]], [ys[r0], ys[r0 + rs]], 0, 0, 1, 1);
                if (brush != null)
                {
                    cell.Background = brush;
                }
            }

            rowElements[r0].Cells.Add(cell);
        }

        table.RowGroups.Add(rowGroup);
        return table;
    }

    static Brush ColorBrush(uint color)
    {
        // The color is read as ARGB, alpha in the top byte.
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
        brush.Freeze();
        return brush;
    }

    static float MedianPieceHeight(List<OcrTextPiece> pieces)
    {
        var heights = pieces.Select(p => p.Bottom - p.Top).Where(v => v > 0).OrderBy(v => v).ToList();
        return heights.Count > 0 ? heights[heights.Count / 2] : 20f;
    }

    static double CellFontSize(float lineH, double scale, double size)
    {
        double measured = SizeFromLine(lineH, scale);
        // Within 20% of the table's size the cell keeps it; further off it stays between 0.6 and
        // 2.2 times that size.
        return measured <= 0 || Math.Abs(measured - size) <= size * 0.2
            ? size : Math.Clamp(measured, size * 0.6, size * 2.2);
    }

    /// <summary>Rotated text inside a table cell. Pieces that overlap horizontally form one line;
    /// lines and the pieces in them are ordered by the direction of the rotation, and the
    /// result is set as rotated text below the given top.
    /// </summary>
    static BlockUIContainer? CreateCellVerticalText(List<OcrTextPiece> pieces, double cellLeft, double cellTop,
        double cellWidth, double scale, double size)
    {
        // More counterclockwise pieces, or a tie, make the text read counterclockwise.
        bool ccw = pieces.Count(p => p.Rotation < 0) >= pieces.Count(p => p.Rotation > 0);
        var groups = new List<List<OcrTextPiece>>();
        foreach (var piece in pieces.OrderBy(p => p.Left))
        {
            var line = groups.FirstOrDefault(c =>
            {
                float l = c.Min(p => p.Left), r = c.Max(p => p.Right);
                // A piece joins a line when it overlaps it horizontally by at least half of the
                // narrower of the two.
                return Math.Min(r, piece.Right) - Math.Max(l, piece.Left)
                    >= Math.Min(r - l, piece.Right - piece.Left) * 0.5f;
            });
            if (line != null)
            {
                line.Add(piece);
            }
            else
            {
                groups.Add(new List<OcrTextPiece> { piece });
            }
        }

        // Counterclockwise lines run left to right with pieces bottom up; clockwise lines run
        // right to left with pieces top down.
        var lines = groups.OrderBy(c => ccw ? c.Min(p => p.Left) : -c.Min(p => p.Left))
            .Select(c => string.Join(" ", (ccw
                ? c.OrderByDescending(p => p.Bottom) : c.OrderBy(p => p.Top)).Select(p => p.Text.Trim())))
            .Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        // On rotated text a piece's width is its line height.
        var heights = pieces.Select(p => p.Right - p.Left).Where(v => v > 0).OrderBy(v => v).ToList();
        var block = new OcrBlock
        {
            Kind = OcrBlockKind.Text,
            Left = pieces.Min(p => p.Left), Top = pieces.Min(p => p.Top),
            Right = pieces.Max(p => p.Right), Bottom = pieces.Max(p => p.Bottom),
            Lines = lines,
            LineHeight = heights.Count > 0 ? heights[heights.Count / 2] : 0,
            Pieces = pieces,
        };
        var container = CreateVerticalText(block, scale, cellLeft, cellWidth, size);
        if (container != null)
        {
            container.Margin = new Thickness(0, Math.Max(0, (block.Top - cellTop) * scale), 0, 0);
        }

        return container;
    }

    /// <summary>The text of a table cell, one paragraph per line of pieces, each placed at its
    /// measured distance below the previous one and indented to where it started.
    /// </summary>
    static void AddCellPieces(BlockCollection blocks, List<OcrTextPiece> pieces, float lineH,
        float cellLeft, float cellTop, float cellWidth, double scale, double fontSize)
    {
        // Lines are grouped by the vertical centers of the pieces rather than their tops.
        var placed = new List<List<OcrTextPiece>>();
        foreach (var p in pieces.OrderBy(p => p.Top).ThenBy(p => p.Left))
        {
            float mid = (p.Top + p.Bottom) / 2;
            var place = placed.Count > 0 ? placed[^1] : null;
            // A piece joins the last line when its center is within 3 px, or 45% of a line height
            // if more, of that line's mean center.
            if (place != null && Math.Abs(mid - place.Average(x => (x.Top + x.Bottom) / 2))
                <= Math.Max(3, lineH * 0.45f))
            {
                place.Add(p);
            }
            else
            {
                placed.Add(new List<OcrTextPiece> { p });
            }
        }

        // Line pitch: the measured line height, but never tighter than 1.15 times the font size.
        double pitch = Math.Max(lineH * scale, fontSize * 1.15);
        float cur = cellTop;
        foreach (var place in placed)
        {
            var sorted = place.OrderBy(p => p.Left).ToList();
            if (sorted.Count == 0)
            {
                continue;
            }

            var set = new Paragraph { FontSize = fontSize, TextAlignment = TextAlignment.Left };
            float placeTop = sorted.Min(p => p.Top);
            float placeBottom = sorted.Max(p => p.Bottom);
            // The line starts where its first piece started in the cell.
            double indent = Math.Clamp((sorted.Min(p => p.Left) - cellLeft) * scale,
                0, Math.Max(0, cellWidth * scale - fontSize));
            set.TextIndent = indent;
            // The top margin is the distance below the bottom of the previous line, in layout
            // pixels scaled.
            set.Margin = new Thickness(0, Math.Max(0f, placeTop - cur) * scale, 0, 0);
            set.LineHeight = pitch;
            set.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            var buffer = new InlineBuffer();
            OcrTextPiece? prev = null;
            foreach (var piece in sorted)
            {
                if (prev != null && NeedsSpace(prev.Text.Trim(), piece.Text.Trim(),
                    piece.Left - prev.Right, lineH))
                {
                    buffer.Space();
                }

                buffer.Text(piece.Text.Trim(), piece.Bold, piece.Color, piece.Italic);
                prev = piece;
            }

            // A line that would run past the cell's right edge moves left; a line wider than
            // the cell itself is also shrunk to fit.
            buffer.WriteTo(set.Inlines);
            double avail = Math.Max(1, cellWidth * scale - 2);
            double widest = WidestLine(set);
            if (indent + widest > avail)
            {
                set.TextIndent = Math.Max(0, avail - widest);
                if (widest > avail)
                {
                    set.FontSize *= Math.Max(0.6, avail * 0.98 / widest);
                }
            }

            blocks.Add(set);
            cur = Math.Max(cur, placeBottom);
        }
    }

    static Brush? CellBrush(BitmapSource background, double bgScale, double[] xs, double[] ys, int row, int col, int rows, int cols)
    {
        double w = xs[col + 1] - xs[col], h = ys[row + 1] - ys[row];
        if (w <= 2 || h <= 2)
        {
            return null;
        }

        // Sampling keeps off the cell's edges by 4 px or 15% of the side, whichever is less, so
        // the rules are not sampled.
        double dx = Math.Min(4, w * 0.15), dy = Math.Min(4, h * 0.15);
        int x0 = Math.Clamp((int)Math.Floor((xs[col] + dx) * bgScale), 0, background.PixelWidth - 1);
        // The sample box is at least one pixel wide and high and inside the bitmap.
        int x1 = Math.Clamp((int)Math.Ceiling((xs[col + 1] - dx) * bgScale), x0 + 1, background.PixelWidth);
        int y0 = Math.Clamp((int)Math.Floor((ys[row] + dy) * bgScale), 0, background.PixelHeight - 1);
        int y1 = Math.Clamp((int)Math.Ceiling((ys[row + 1] - dy) * bgScale), y0 + 1, background.PixelHeight);
        // Samples a 5 by 5 grid inside the cell and takes the mean of the most common color.
        BitmapSource source = new FormatConvertedBitmap(background, PixelFormats.Bgra32, null, 0);
        source.Freeze();
        var votes = new Dictionary<int, (int N, long B, long G, long R)>();
        var px = new byte[4];
        for (int j = 0; j < 5; j++)
        {
            int y = y0 + (int)((y1 - y0 - 1) * (j + 0.5) / 5.0);
            for (int i = 0; i < 5; i++)
            {
                int x = x0 + (int)((x1 - x0 - 1) * (i + 0.5) / 5.0);
                source.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
                byte r = px[2], g = px[1], b = px[0];
                // Colors vote in buckets of 4 bits per channel, so small noise lands in the same
                // bucket.
                int key = (r >> 4 << 8) | (g >> 4 << 4) | (b >> 4);
                votes.TryGetValue(key, out var v);
                votes[key] = (v.N + 1, v.B + b, v.G + g, v.R + r);
            }
        }

        // Twenty-five samples are always taken, so there is always a winner; a tie goes to the
        // first bucket filled.
        var dominant = votes.Values.OrderByDescending(v => v.N).First();
        int n = Math.Max(1, dominant.N);
        var mean = new SolidColorBrush(Color.FromRgb((byte)(dominant.R / n), (byte)(dominant.G / n), (byte)(dominant.B / n)));
        mean.Freeze();
        return mean;
    }

    // Length of the overlap of two intervals.
    static double Overlap(double a1, double a2, double b1, double b2) => Math.Max(0, Math.Min(a2, b2) - Math.Max(a1, b1));

    /// <summary>Which grid edges of a table are ruled, in which color and how thick, from the
    /// rule lines found in it: an edge is ruled where lines near it cover at least 60% of it.
    /// </summary>
    static TableBorders DetectBorders(OcrBlock b, double[] pxWidths, int rows, double k)
    {
        int cols = pxWidths.Length;
        var result = new TableBorders { H = new bool[rows + 1, cols], V = new bool[rows, cols + 1], HC = new uint[rows + 1, cols], VC = new uint[rows, cols + 1] };
        var xs = new double[cols + 1];
        xs[0] = b.Left;
        for (int j = 0; j < cols; j++)
        {
            xs[j + 1] = xs[j] + pxWidths[j];
        }

        var ys = new double[rows + 1];
        ys[0] = b.Top;
        for (int i = 0; i < rows; i++)
        {
            double height = b.RowHeights is { Count: > 0 } && i < b.RowHeights.Count && b.RowHeights[i] > 0 ? b.RowHeights[i] : Math.Max(1f, b.Bottom - b.Top) / rows;
            ys[i + 1] = ys[i] + height;
        }

        var rules = (b.RuleLines ?? new List<Models.OcrRuleLine>()).Where(l => !l.Edge).ToList();

        // Without rule lines, a table marked as ruled gets every edge.
        if (rules.Count == 0)
        {
            // The all-edges fallback applies only when the table has no rule lines at all, not
            // when all of them are edges.
            if (b.Ruled && b.RuleLines is not { Count: > 0 })
            {
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c < cols; c++)
                        result.H[r, c] = true;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c <= cols; c++)
                        result.V[r, c] = true;
            }

            return result;
        }

        var horizontal = rules.Where(l => l.X2 - l.X1 >= l.Y2 - l.Y1).ToList();
        var vertical = rules.Where(l => l.Y2 - l.Y1 > l.X2 - l.X1).ToList();
        for (int r = 0; r <= rows; r++)
        {
            // A rule counts for a row edge within 45% of the smaller adjacent row height, at least
            // 6 px.
            double tol = Math.Max(6, Math.Min(r > 0 ? ys[r] - ys[r - 1] : double.MaxValue,
                r < rows ? ys[r + 1] - ys[r] : double.MaxValue) * 0.45);
            // Lines near the edge must together cover 60% of the cell's side; the color is
            // that of the line covering most of it.
            for (int c = 0; c < cols; c++)
            {
                double cw = (xs[c + 1] - xs[c]) * 0.6;
                var cover = horizontal.Where(l => Math.Abs((l.Y1 + l.Y2) / 2 - ys[r]) <= tol)
                    .Select(l => (l, v: Overlap(l.X1, l.X2, xs[c], xs[c + 1]))).Where(x => x.v > 0).ToList();
                result.H[r, c] = cover.Sum(x => x.v) >= cw;
                if (result.H[r, c])
                {
                    result.HC[r, c] = cover.MaxBy(x => x.v).l.Color;
                }
            }
        }

        for (int c = 0; c <= cols; c++)
        {
            // A rule counts for a column edge within 30% of the smaller adjacent column width, at
            // least 6 px.
            double tol = Math.Max(6, Math.Min(c > 0 ? xs[c] - xs[c - 1] : double.MaxValue,
                c < cols ? xs[c + 1] - xs[c] : double.MaxValue) * 0.3);
            for (int r = 0; r < rows; r++)
            {
                double ch = (ys[r + 1] - ys[r]) * 0.6;
                var cover = vertical.Where(l => Math.Abs((l.X1 + l.X2) / 2 - xs[c]) <= tol)
                    .Select(l => (l, v: Overlap(l.Y1, l.Y2, ys[r], ys[r + 1]))).Where(x => x.v > 0).ToList();
                result.V[r, c] = cover.Sum(x => x.v) >= ch;
                if (result.V[r, c])
                {
                    result.VC[r, c] = cover.MaxBy(x => x.v).l.Color;
                }
            }
        }

        // The thickness of a rule is its short side; the median of all is scaled and held between
        // 0.75 and 3.
        var thicknesses = horizontal.Select(l => (double)(l.Y2 - l.Y1)).Concat(vertical.Select(l => (double)(l.X2 - l.X1)))
            .Where(t => t > 0).OrderBy(t => t).ToList();
        if (thicknesses.Count > 0)
        {
            result.Width = Math.Clamp(thicknesses[thicknesses.Count / 2] * k, 0.75, 3.0);
        }

        // Colors are ordered by luma weights 299, 587 and 114, so the median is the middle
        // brightness.
        var inked = rules.Select(l => l.Color).Where(c => c != 0).OrderBy(c => (c >> 16 & 255) * 299 + (c >> 8 & 255) * 587 + (c & 255) * 114).ToList();
        if (inked.Count > 0)
        {
            uint median = inked[inked.Count / 2];
            var brush = new SolidColorBrush(Color.FromRgb((byte)(median >> 16), (byte)(median >> 8), (byte)median));
            brush.Freeze();
            result.Brush = brush;
        }

        return result;
    }

    /// <summary>An image as an empty slot of its size in the flow, scaled down to the available
    /// width; the page object draws the image itself. Centered when it sat in the middle of
    /// the region, else at its own offset.
    /// </summary>
    static BlockUIContainer? CreateImage(OcrBlock b, double k, double regionLeft, double avail)
    {
        if (b.ImagePng == null || b.ImagePng.Length == 0)
        {
            return null;
        }

        double pxWidth = Math.Max(1, (b.Right - b.Left) * k);
        double pxHeight = Math.Max(1, (b.Bottom - b.Top) * k);
        // A too wide image is scaled down keeping its aspect ratio.
        if (pxWidth > avail)
        {
            pxHeight *= avail / pxWidth;
            pxWidth = avail;
        }

        var slot = ObjectSlot(pxWidth, pxHeight);

        double positionLeft = (b.Left - regionLeft) * k;
        double centered = (avail - pxWidth) / 2;
        // An image counts as centered when its offset is within 8% of the width of the centered
        // position.
        if (centered > 1 && Math.Abs(positionLeft - centered) < avail * 0.08)
        {
            slot.HorizontalAlignment = HorizontalAlignment.Center;
        }
        else
        {
            slot.HorizontalAlignment = HorizontalAlignment.Left;
            slot.Margin = new Thickness(Math.Clamp(positionLeft, 0, Math.Max(0, avail - pxWidth)), 0, 0, 0);
        }

        return new BlockUIContainer(slot);
    }

    /// <summary>Rotated text as one rotated, unwrapped text block, scaled down into the box the
    /// text had on the page.
    /// </summary>
    static BlockUIContainer? CreateVerticalText(OcrBlock b, double k, double regionLeft, double avail, double body)
    {
        var pieces = b.Pieces!.Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        var lines = (b.Lines ?? new List<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (lines.Count == 0)
        {
            lines = pieces.Select(p => p.Text.Trim()).ToList();
        }

        if (lines.Count == 0)
        {
            return null;
        }

        double width = Math.Min(avail, Math.Max(1, (b.Right - b.Left) * k));
        double height = Math.Max(1, (b.Bottom - b.Top) * k);
        // A tie between directions turns the text by -90 degrees.
        int rotation = pieces.Count(p => p.Rotation < 0) >= pieces.Count(p => p.Rotation > 0) ? -90 : 90;
        var text = new TextBlock
        {
            Text = string.Join("\n", lines),
            FontFamily = PageFont,
            FontSize = BlockSize(b, k, body),
            TextWrapping = TextWrapping.NoWrap,
            Tag = VerticalTextTag,
            LayoutTransform = new RotateTransform(rotation),
        };
        // The text takes the most common piece color; zero or no pieces leave the default.
        var ink = InkBrush(pieces.Count > 0
            ? pieces.GroupBy(p => p.Color).OrderByDescending(g => g.Count()).First().Key
            : 0);
        if (ink != null)
        {
            text.Foreground = ink;
        }

        var viewbox = new Viewbox
        {
            Child = text,
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        viewbox.Margin = new Thickness(Math.Clamp((b.Left - regionLeft) * k, 0, Math.Max(0, avail - width)), 0, 0, 0);
        return new BlockUIContainer(viewbox);
    }

    /// <summary>Floats an image slot at the start of the text it sits beside, on the side where
    /// it was, at most 60% of the available width. A float on the left lets the paragraph start
    /// at the image's left edge.
    /// </summary>
    static void AddFloater(Paragraph host, OcrBlock image, OcrBlock text, double k, double regionLeft, double avail)
    {
        if (image.ImagePng == null || image.ImagePng.Length == 0)
        {
            return;
        }

        double pxWidth = Math.Max(1, (image.Right - image.Left) * k);
        double pxHeight = Math.Max(1, (image.Bottom - image.Top) * k);
        double max = avail * 0.6;
        if (pxWidth > max)
        {
            pxHeight *= max / pxWidth;
            pxWidth = max;
        }

        var slot = ObjectSlot(pxWidth, pxHeight);
        // The side is chosen by comparing the image's center with the text's center.
        bool left = (image.Left + image.Right) / 2 < (text.Left + text.Right) / 2;
        var floater = new Floater(new BlockUIContainer(slot))
        {
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Width = pxWidth,
            Padding = new Thickness(0),
            Margin = left ? new Thickness(0, 0, 8, 4) : new Thickness(8, 0, 0, 4),
        };
        if (left)
        {
            // A left float pulls the paragraph's left margin out to the image's edge, never
            // further in.
            double start = Math.Clamp((Math.Min(image.Left, text.Left) - regionLeft) * k, 0, avail * 0.6);
            host.Margin = new Thickness(Math.Min(host.Margin.Left, start), host.Margin.Top,
                host.Margin.Right, host.Margin.Bottom);
        }

        if (host.Inlines.FirstInline != null)
        {
            // The floater goes before the first inline so it starts the paragraph.
            host.Inlines.InsertBefore(host.Inlines.FirstInline, floater);
        }
        else
        {
            host.Inlines.Add(floater);
        }
    }

    static Border ObjectSlot(double w, double h) => new()
    {
        Width = w, Height = h,
        Background = null, IsHitTestVisible = false, Focusable = false,
        Tag = ObjectSlotTag,
    };

    /// <summary>Loads a document image through a file in the temp folder named after a hash of
    /// its content, written once; falls back to decoding it in memory.
    /// </summary>
    public static BitmapImage? LoadDocumentImage(byte[] data)
    {
        try
        {
            string folder = Path.Combine(App.TempFolderPath, "editor-images");
            Directory.CreateDirectory(folder);
            // The file name is the SHA-1 of the bytes, so equal images share one file and it is
            // written only once.
            string file = Path.Combine(folder, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(data)) + ".png");
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file, data);
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // keeps the file unlocked
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Any failure on the file path falls back to decoding in memory.
            return LoadBitmap(data);
        }
    }

    /// <summary>A decoded bitmap that stays usable after the stream it came from is gone.
    /// A bitmap loaded from a stream dies with the stream unless cached.
    /// </summary>
    public static BitmapImage? LoadBitmap(byte[] data)
    {
        try
        {
            var bitmap = new BitmapImage();
            using var stream = new MemoryStream(data);
            bitmap.BeginInit();
            // OnLoad decodes at once, so the bitmap survives the stream being disposed.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>An opaque brush for an RGB color; zero means no color.
    /// </summary>
    static Brush? InkBrush(uint argb)
    {
        // Zero means no color, so pure black with no alpha byte cannot be asked for.
        if (argb == 0)
        {
            return null;
        }

        var brush = new SolidColorBrush(Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }

    sealed class FlowContext
    {
        public double K;
        public Thickness Margin;
        public double Body;
        public BitmapSource? Background;
        public double BgScale;
        public float Unit;
        public List<Models.FlowAnchor> Anchors = new();
    }

    sealed class TableBorders
    {
        public bool[,] H = null!;
        public bool[,] V = null!;
        public uint[,] HC = null!;
        public uint[,] VC = null!;
        public Brush Brush = Brushes.Black;
        public double Width = 0.75;
        readonly Dictionary<int, Brush> _brushes = new();

        /// <summary>The most common rule color around a cell, colors grouped at 4 bits per
        /// channel; the table's brush when the cell has no colored edge.</summary>
        public Brush BrushFor(int r0, int c0, int rs, int cs, int rows, int cols)
        {
            var colors = new List<uint>();
            for (int r = r0; r < r0 + rs; r++)
            {
                if (V[r, c0])
                {
                    colors.Add(VC[r, c0]);
                }

                if (c0 + cs == cols && V[r, cols])
                {
                    colors.Add(VC[r, cols]);
                }
            }

            for (int c = c0; c < c0 + cs; c++)
            {
                if (H[r0, c])
                {
                    colors.Add(HC[r0, c]);
                }

                if (r0 + rs == rows && H[rows, c])
                {
                    colors.Add(HC[rows, c]);
                }
            }

            // Uncolored edges are ignored; colors are grouped at 4 bits per channel, and each
            // group's brush is cached.
            var common = colors.Where(x => x != 0).GroupBy(Key).OrderByDescending(g => g.Count()).FirstOrDefault();
            if (common == null)
            {
                return Brush;
            }

            if (_brushes.TryGetValue(common.Key, out var cached))
            {
                return cached;
            }

            // The brush takes the exact color of the first edge in the winning group.
            uint color = common.First();
            var brush = new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color));
            brush.Freeze();
            _brushes[common.Key] = brush;
            return brush;
        }

        static int Key(uint c) => (int)(((c >> 20) & 15) << 8 | ((c >> 12) & 15) << 4 | ((c >> 4) & 15));

        /// <summary>
        /// Each cell draws its left and top edges; the right and bottom edges are drawn only by the
        /// last column and row, so shared edges are not doubled.
        /// </summary>
        public Thickness Cell(int r, int c, int rows, int cols) => new(
            V[r, c] ? Width : 0,
            H[r, c] ? Width : 0,
            c == cols - 1 && V[r, cols] ? Width : 0,
            r == rows - 1 && H[rows, c] ? Width : 0);
    }

    /// <summary>Collects text into runs of equal formatting, with line breaks between them.</summary>
    sealed class InlineBuffer
    {
        readonly List<(StringBuilder Text, bool Bold, uint Color, bool IsBreak, bool Italic)> _items = new();

        public void Text(string text, bool bold, uint color, bool italic = false)
        {
            if (text.Length == 0)
            {
                return;
            }

            if (_items.Count > 0)
            {
                var last = _items[^1];
                // Text with the same formatting as the last run is appended to it, so a paragraph
                // has as few runs as it can.
                if (!last.IsBreak && last.Bold == bold && last.Color == color && last.Italic == italic)
                {
                    last.Text.Append(text);
                    return;
                }
            }

            _items.Add((new StringBuilder(text), bold, color, false, italic));
        }

        /// <summary>Drops a hyphen that ends the text after a letter; whether there was one.</summary>
        public bool TrimTrailingHyphen()
        {
            if (_items.Count == 0 || _items[^1].IsBreak)
            {
                return false;
            }

            var text = _items[^1].Text;
            int end = text.Length;
            // Trailing spaces are skipped before looking for the hyphen, so a space added earlier
            // does not hide it.
            while (end > 0 && text[end - 1] == ' ')
            {
                end--;
            }

            // Soft hyphen and hyphen characters count as well as the minus sign, but only after a
            // letter.
            if (end < 2
                || (text[end - 1] != '-' && text[end - 1] != '\u00AD' && text[end - 1] != '\u2010')
                || !char.IsLetter(text[end - 2]))
            {
                return false;
            }

            text.Length = end - 1;
            return true;
        }

        public void Space()
        {
            // No space is added at the start or right after a break.
            if (_items.Count == 0 || _items[^1].IsBreak)
            {
                return;
            }

            _items[^1].Text.Append(' ');
        }

        public void Break()
        {
            _items.Add((new StringBuilder(), false, 0u, true, false));
        }

        public void WriteTo(InlineCollection inlines)
        {
            foreach (var item in _items)
            {
                if (item.IsBreak)
                {
                    inlines.Add(new LineBreak());
                }
                else if (item.Text.Length != 0)
                {
                    var run = new Run(item.Text.ToString());
                    if (item.Bold)
                    {
                        run.FontWeight = FontWeights.Bold;
                    }

                    if (item.Italic)
                    {
                        run.FontStyle = FontStyles.Italic;
                    }

                    var ink = InkBrush(item.Color);
                    if (ink != null)
                    {
                        run.Foreground = ink;
                    }

                    inlines.Add(run);
                }
            }
        }
    }
}
