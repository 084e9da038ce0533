/*
 * Turns OCR text segments and detected layout regions for one page into an ordered list of output
 * blocks. Assemble marks container images as background, orders regions for reading, drops regions
 * lying inside ruled grid tables and sets rotated text aside. It then assigns each remaining
 * segment to a shape, a small or header/footer image, the best-overlapping text or table region,
 * another image, or the orphan list. Each region's segments become text, image, shape or table
 * blocks: multi-column text is split into per-column blocks, and tables are built from drawn rules
 * or whitespace gaps. Orphan and rotated segments are clustered, inserted by top edge, and block
 * Order is assigned last; ToPlainText flattens the result.
 */
using System.Text;
using Odak.Models;

namespace Odak.Ocr.Layout;

public static class OcrLayoutAssembler
{
    /// <summary>
    /// Labels whose rows BuildParagraph joins into one flowing paragraph, with spaces and hyphen
    /// joins; every other label keeps one output line per row. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ReflowLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "text", "abstract", "doc_title", "paragraph_title", "figure_title", "table_title", "chart_title",
        "footnote", "vision_footnote", "reference_content", "aside_text"
    };

    /// <summary>
    /// Label for blocks built from segments no region claimed. VerticalLabel marks blocks built
    /// from rotated text and ShapeLabel marks blocks built from shape regions.
    /// </summary>
    private const string OrphanLabel = "orphan";
    public const string VerticalLabel = "vertical_text";
    public const string ShapeLabel = "shape";

    /// <summary>
    /// Page size is optional: with width or height zero the page area is zero, which disables both
    /// the container-image test and the small-logo size test. tableRules is called at most once per
    /// foreground table region, and its result is reused for grid filtering and for building that
    /// table.
    /// </summary>
    public static List<OcrBlock> Assemble(
        List<OcrSegment> segments,
        List<LayoutRegion> regions,
        Func<LayoutRegion, TableRules?>? tableRules = null,
        int pageWidth = 0,
        int pageHeight = 0)
    {
        // Casting before multiplying keeps the product in float, so a large page size does not
        // overflow int arithmetic.
        var pageArea = (float)pageWidth * pageHeight;
        // Container detection runs before ordering because it replaces regions with background
        // copies, and ordering ranks background regions last.
        var ordered = OrderRegions(MarkContainerImages(regions, pageArea));
        var tables = new Dictionary<LayoutRegion, TableRules?>();
        if (tableRules != null)
        {
            foreach (var region in ordered.Where(x => !x.Background && MapKind(x.Label) == OcrBlockKind.Table))
                tables[region] = tableRules(region);
        }
        // A table counts as a grid when its rules supply at least one vertical and at least two
        // horizontal lines. Foreground regions mostly inside such a grid are removed, so that text
        // in its cells stays with the table instead of forming separate blocks.
        var gridTables = tables
            .Where(kv => kv.Value is { Vertical.Count: > 0, Horizontal.Count: > 1 })
            .Select(kv => kv.Key)
            .ToList();
        if (gridTables.Count > 0)
        {
            ordered = ordered
                .Where(x => !IsInsideGrid(x, gridTables))
                .ToList();
        }

        // 旋转文本（如侧边栏）走竖排输出，不参与区域归属
        var vertical = new List<OcrSegment>();
        var kept = new List<OcrSegment>(segments.Count);
        foreach (var segment in segments)
        {
            // A rotated segment goes to the vertical list only when it is neither at least half
            // inside a table nor 60% inside an image region. Rotated text in tables or pictures
            // therefore stays with them.
            if (segment.Rotation != 0 && !InsideTable(segment, ordered) && FindImageRegion(segment, ordered) < 0)
                vertical.Add(segment);
            else
                kept.Add(segment);
        }
        segments = kept;

        // buckets[i] holds the segments owned by ordered[i]. The indices must stay aligned with
        // ordered, so ordered is not changed after this point.
        var buckets = new List<OcrSegment>[ordered.Count];
        for (var i = 0; i < buckets.Length; i++) buckets[i] = new List<OcrSegment>();
        var orphans = new List<OcrSegment>();

        foreach (var segment in segments)
        {
            // Assignment priority: a shape region first, then a logo-like image, then the best
            // text or table region, then any image region, and otherwise the orphan list.
            var shape = FindShapeRegion(segment, ordered);
            if (shape >= 0)
            {
                buckets[shape].Add(segment);
                continue;
            }
            var imageRegion = FindImageRegion(segment, ordered);
            if (imageRegion >= 0 && IsLogoImage(ordered[imageRegion], pageArea))
            {
                buckets[imageRegion].Add(segment);
                continue;
            }
            // ratio is the fraction of the segment's area inside the region. A region wins when
            // its ratio beats the best so far by more than 0.05, or lies within 0.05 and the
            // region is smaller, so nested regions prefer the tighter one. Example: 0.9 for a
            // 10000-area region, then 0.88 for a 2000-area region, picks the second, because 0.02
            // is within 0.05 and its area is smaller.
            var owner = -1;
            var ownerRatio = 0f;
            var ownerArea = float.MaxValue;
            // The area is clamped to at least 1 so that a zero-size segment never divides by zero.
            var segArea = Math.Max(1f, segment.Width * segment.Height);
            for (var i = 0; i < ordered.Count; i++)
            {
                var region = ordered[i];
                if (region.Background || MapKind(region.Label) == OcrBlockKind.Image || IsShape(region))
                    continue;

                var w = Math.Min(segment.Right, region.Right) - Math.Max(segment.Left, region.Left);
                var h = Math.Min(segment.Bottom, region.Bottom) - Math.Max(segment.Top, region.Top);
                if (w <= 0 || h <= 0)
                    continue;

                var ratio = w * h / segArea;
                if (ratio > ownerRatio + 0.05f || (Math.Abs(ratio - ownerRatio) <= 0.05f && region.Area < ownerArea))
                {
                    owner = i;
                    ownerRatio = ratio;
                    ownerArea = region.Area;
                }
            }

            // A segment with less than half of its area in its best region is unowned. It then
            // falls back to an image region at the 60% threshold, or becomes an orphan.
            if (owner >= 0 && ownerRatio >= 0.5f)
                buckets[owner].Add(segment);
            else
            {
                var im = FindImageRegion(segment, ordered);
                if (im >= 0)
                    buckets[im].Add(segment);
                else
                    orphans.Add(segment);
            }
        }

        var blocks = new List<OcrBlock>();
        for (var r = 0; r < ordered.Count; r++)
        {
            var region = ordered[r];
            var kind = MapKind(region.Label);
            var block = new OcrBlock
            {
                Kind = kind,
                Label = region.Label,
                Left = region.Left,
                Top = region.Top,
                Right = region.Right,
                Bottom = region.Bottom,
                IsBackground = region.Background,
            };
            // Shape regions bypass the kind-based handling below. BuildShapeBlock may return null,
            // and then the shape produces no block.
            if (IsShape(region))
            {
                var shape = BuildShapeBlock(region, buckets[r]);
                if (shape != null) blocks.Add(shape);
                continue;
            }
            if (kind == OcrBlockKind.Image)
            {
                var segs = buckets[r];
                if (segs.Count > 0)
                {
                    // When segments cover more than 35% of a non-logo image region, the region is
                    // treated as a misdetected image and its segments become orphans laid out as
                    // text. In that case a chart region yields no block, while other labels still
                    // emit an image block without text. Otherwise the image keeps its own text as
                    // rows joined by newlines.
                    if (TextCoverage(segs, region) > 0.35f && !IsLogoImage(region, pageArea))
                    {
                        // 版心内的大片文字是误检的图像区域，文字照常排版
                        orphans.AddRange(segs);
                        if (region.Label == "chart")
                            continue;
                    }
                    else
                    {
                        block.Text = string.Join("\n", GroupRows(segs)
                            .Select(JoinRow)
                            .Where(l => l.Length > 0));
                    }
                }
                // Image blocks are added even when they hold no segments at all.
                blocks.Add(block);
                continue;
            }
            var segsText = buckets[r];
            if (segsText.Count == 0)
                continue;

            // LineHeight is the upper median segment height of the whole region. LinePitch is the
            // average distance between successive row tops.
            block.LineHeight = MedianHeight(segsText);
            var rows = GroupRows(segsText);
            block.LinePitch = LinePitch(rows);
            if (kind != OcrBlockKind.Table)
            {
                // Columns come from gutters shared by many rows. More than one column gives one
                // block per column, each with its own bounds, lines and pitch. Alignment for each
                // column is measured against the region-wide line height.
                var columns = BuildReadingColumns(segsText, block.LineHeight);
                if (columns.Count > 1)
                {
                    foreach (var column in columns)
                    {
                        var colSegs = column.SelectMany(row => row).ToList();
                        if (colSegs.Count == 0)
                            continue;

                        blocks.Add(new OcrBlock
                        {
                            Kind = kind,
                            Label = region.Label,
                            Left = colSegs.Min(s => s.Left),
                            Top = colSegs.Min(s => s.Top),
                            Right = colSegs.Max(s => s.Right),
                            Bottom = colSegs.Max(s => s.Bottom),
                            Text = BuildParagraph(
                                new List<List<List<OcrSegment>>> { column },
                                ReflowLabels.Contains(region.Label)),
                            Lines = column
                                .Select(JoinRow)
                                .Where(line => line.Length > 0)
                                .ToList(),
                            LineHeight = MedianHeight(colSegs),
                            LinePitch = LinePitch(column),
                            Align = DetectAlign(column, block.LineHeight),
                            Pieces = ToPieces(column),
                        });
                    }
                    continue;
                }

                // Only one column was found here, so flat holds every row of the region, top to
                // bottom.
                var flat = columns.SelectMany(c => c).ToList();
                // 表头行与续行行高悬殊时按行高分段成段——排 PDF 时才能区分标题与正文字号
                if (kind is OcrBlockKind.Heading or OcrBlockKind.Title && flat.Count > 1)
                {
                    var bands = SplitRowsBySize(flat);
                    if (bands.Count > 1)
                    {
                        foreach (var band in bands)
                        {
                            var seg = band.SelectMany(row => row).ToList();
                            var segLineH = MedianHeight(seg);
                            // A band with a single row has no alignment of its own, so it takes
                            // the alignment computed over all rows of the heading.
                            blocks.Add(new OcrBlock
                            {
                                Kind = kind,
                                Label = region.Label,
                                Left = seg.Min(s => s.Left),
                                Top = seg.Min(s => s.Top),
                                Right = seg.Max(s => s.Right),
                                Bottom = seg.Max(s => s.Bottom),
                                Text = BuildParagraph(new() { band }, ReflowLabels.Contains(region.Label)),
                                Lines = band.Select(JoinRow).Where(l => l.Length > 0).ToList(),
                                LineHeight = segLineH,
                                LinePitch = LinePitch(band),
                                Align = band.Count > 1 ? DetectAlign(band, segLineH) : DetectAlign(flat, block.LineHeight),
                                Pieces = ToPieces(band),
                            });
                        }
                        continue;
                    }
                }
                // When some rows break into side-by-side cells, as in label and value layouts,
                // each group and column becomes its own block. Otherwise the region stays a single
                // block.
                var columnGroups = SplitColumnGroups(flat, block.LineHeight);
                if (HasColumnBands(columnGroups))
                {
                    EmitGroups(blocks, columnGroups, kind, region.Label, ReflowLabels.Contains(region.Label), block.LineHeight);
                    continue;
                }
                block.Lines = flat.Select(JoinRow).Where(l => l.Length > 0).ToList();
                block.Align = DetectAlign(flat, block.LineHeight);
                block.Pieces = ToPieces(flat);
                // The block's bounds shrink to the text actually found, not to the detected region
                // box.
                block.Left = segsText.Min(s => s.Left);
                block.Top = segsText.Min(s => s.Top);
                block.Right = segsText.Max(s => s.Right);
                block.Bottom = segsText.Max(s => s.Bottom);
                block.Text = BuildParagraph(columns, ReflowLabels.Contains(region.Label));
            }
            else
            {
                // A missing entry leaves ruleSet null. BuildTable then skips the lattice path and
                // relies only on whitespace gaps.
                tables.TryGetValue(region, out var ruleSet);
                var table = BuildTable(segsText, region, ruleSet);
                if (table.Rows.Count == 0)
                    continue;

                block.Rows = table.Rows;
                block.ColumnWidths = table.Widths;
                block.RowHeights = table.Heights;
                block.Ruled = table.Ruled;
                block.RuleLines = ruleSet?.Lines;
                block.Cells = table.Cells;
                block.Pieces = table.Pieces;
                block.Left = table.Left;
                block.Top = table.Top;
                block.Right = table.Right;
                block.Bottom = table.Bottom;
            }

            // Non-table blocks with blank text are dropped. A table block only reaches this point
            // when it has at least one row.
            if (kind != OcrBlockKind.Table && string.IsNullOrWhiteSpace(block.Text))
                continue;

            blocks.Add(block);
        }

        // Orphans are inserted before rotated blocks, and both insert by top edge. Order is
        // therefore the final position in the list.
        InsertOrphans(blocks, orphans);
        InsertVertical(blocks, vertical);
        for (var i = 0; i < blocks.Count; i++)
            blocks[i].Order = i;
        return blocks;
    }

    /// <summary>
    /// Skips overlay blocks, prints the placeholder for images, prints each table row as
    /// pipe-separated cells, and otherwise prints the block text. Each printed block is followed by
    /// a blank line, and the trailing whitespace is trimmed at the end. A table block without Rows
    /// falls through to its Text.
    /// </summary>
    public static string ToPlainText(IReadOnlyList<OcrBlock> blocks, string imagePlaceholder)
    {
        var sb = new StringBuilder();
        foreach (var block in blocks)
        {
            if (block.Overlay)
                continue;
            if (block.Kind == OcrBlockKind.Image)
                sb.AppendLine(imagePlaceholder);
            else if (block.Kind == OcrBlockKind.Table && block.Rows is { } rows)
            {
                foreach (var row in rows)
                    sb.AppendLine("| " + string.Join(" | ", row) + " |");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(block.Text))
                    continue;
                sb.AppendLine(block.Text);
            }

            sb.AppendLine();
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// When every region carries a non-negative detector Order, that order wins, with Top as the
    /// tiebreaker. Otherwise a two-column split is tried first, then plain top-to-bottom,
    /// left-to-right order.
    /// </summary>
    private static List<LayoutRegion> OrderRegions(List<LayoutRegion> regions)
    {
        if (regions.Count == 0)
            return new List<LayoutRegion>();

        if (regions.All(r => r.Order >= 0))
            return regions.OrderBy(r => r.Order).ThenBy(r => r.Top).ToList();

        if (TryOrderColumns(regions, out var columns))
            return columns;

        return regions.OrderBy(r => r.Top).ThenBy(r => r.Left).ToList();
    }

    /// <summary>
    /// Looks for one vertical gutter among foreground regions other than headers and footers, using
    /// the widest gap between their sorted horizontal centers. The gap is accepted only after the
    /// balance and height checks below.
    /// </summary>
    private static bool TryOrderColumns(List<LayoutRegion> regions, out List<LayoutRegion> ordered)
    {
        ordered = new List<LayoutRegion>();
        var candidates = regions
            .Where(r => !r.Background && MapKind(r.Label) != OcrBlockKind.Header && MapKind(r.Label) != OcrBlockKind.Footer)
            .ToList();
        if (candidates.Count < 4)
            return false;

        var centers = candidates.Select(r => (r.Left + r.Right) / 2).OrderBy(x => x).ToList();
        var widest = -1;
        var widestGap = 0f;
        for (var i = 1; i < centers.Count; i++)
        {
            var gap = centers[i] - centers[i - 1];
            if (gap > widestGap)
            {
                widestGap = gap;
                widest = i;
            }
        }

        var width = candidates.Max(r => r.Right) - candidates.Min(r => r.Left);
        var needed = Math.Max(24f, width * 0.12f);
        // Rejects a gap that leaves a single center on either side. The gap must be at least 24
        // units or 12% of the content width; for example, content 600 wide needs a gap of 72.
        if (widest <= 1 || widest >= centers.Count - 1 || widestGap < needed)
            return false;

        var cut = (centers[widest - 1] + centers[widest]) / 2;
        var left = candidates.Where(r => (r.Left + r.Right) / 2 < cut).ToList();
        var right = candidates.Where(r => (r.Left + r.Right) / 2 >= cut).ToList();
        // Each side needs at least two regions and at least two non-image regions, and no
        // candidate may straddle the cut.
        if (left.Count < 2 || right.Count < 2
            || left.Count(r => MapKind(r.Label) != OcrBlockKind.Image) < 2
            || right.Count(r => MapKind(r.Label) != OcrBlockKind.Image) < 2
            || candidates.Any(r => r.Left < cut && r.Right > cut))
            return false;

        var top = candidates.Min(r => r.Top);
        var bottom = candidates.Max(r => r.Bottom);
        // Each column must cover at least 30% of the content height, so a short sidebar does not
        // count as a column.
        var allowance = Math.Max(1f, bottom - top) * 0.3f;
        if (left.Max(r => r.Bottom) - left.Min(r => r.Top) < allowance
            || right.Max(r => r.Bottom) - right.Min(r => r.Top) < allowance)
            return false;

        var leftSet = left.ToHashSet();
        var rightSet = right.ToHashSet();
        // The left column comes first, then the right. Background regions and the headers and
        // footers left out of the candidates go last. Within each group, regions are sorted by
        // top, then left.
        ordered = regions
            .OrderBy(r => r.Background ? 2 : leftSet.Contains(r) ? 0 : rightSet.Contains(r) ? 1 : 2)
            .ThenBy(r => r.Top)
            .ThenBy(r => r.Left)
            .ToList();
        return true;
    }

    /// <summary>
    /// Intersection area of a segment and a region, or 0 when they do not overlap on both axes.
    /// </summary>
    private static float Overlap(OcrSegment s, LayoutRegion r)
    {
        var w = Math.Min(s.Right, r.Right) - Math.Max(s.Left, r.Left);
        var h = Math.Min(s.Bottom, r.Bottom) - Math.Max(s.Top, r.Top);
        return w > 0 && h > 0 ? w * h : 0f;
    }

    /// <summary>
    /// True when at least half of the segment's area lies in some foreground table region.
    /// </summary>
    private static bool InsideTable(OcrSegment s, List<LayoutRegion> regions)
    {
        var a = Math.Max(1f, s.Width * s.Height);
        foreach (var r in regions)
        {
            if (r.Background || MapKind(r.Label) != OcrBlockKind.Table)
                continue;

            if (Overlap(s, r) / a >= 0.5f)
                return true;
        }

        return false;
    }

    private static bool IsShape(LayoutRegion r) => !r.Background && string.Equals(r.Label, ShapeLabel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires 60% of the segment inside the shape. Among the qualifying shapes the smallest wins,
    /// so nested shapes claim their own text.
    /// </summary>
    private static int FindShapeRegion(OcrSegment s, List<LayoutRegion> regions)
    {
        var a = Math.Max(1f, s.Width * s.Height);
        var best = -1;
        var bestArea = float.MaxValue;
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            if (!IsShape(r) || Overlap(s, r) / a < 0.6f) continue;
            if (r.Area < bestArea)
            {
                best = i;
                bestArea = r.Area;
            }
        }
        return best;
    }

    /// <summary>
    /// A shape without text becomes an image block that keeps the shape label. A shape with text
    /// becomes a text block carrying the region's fill and stroke. It returns null when all of the
    /// text is blank, and the shape then disappears.
    /// </summary>
    private static OcrBlock? BuildShapeBlock(LayoutRegion r, List<OcrSegment> segs)
    {
        var block = new OcrBlock { Label = ShapeLabel, Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
        if (segs.Count == 0)
        {
            block.Kind = OcrBlockKind.Image;
            return block;
        }
        var rows = GroupRows(segs);
        block.Kind = OcrBlockKind.Text;
        block.BoxFill = r.Fill;
        block.BoxStroke = r.Stroke;
        block.LineHeight = MedianHeight(segs);
        block.LinePitch = LinePitch(rows);
        block.Lines = rows.Select(JoinRow).Where(l => l.Length > 0).ToList();
        block.Align = DetectAlign(rows, block.LineHeight);
        block.Pieces = ToPieces(rows);
        block.Text = string.Join("\n", block.Lines);
        return string.IsNullOrWhiteSpace(block.Text) ? null : block;
    }

    /// <summary>
    /// The threshold starts at 0.6 and rises to each accepted ratio. The result is the image region
    /// holding the largest share of the segment; on equal ratios the later region wins.
    /// </summary>
    private static int FindImageRegion(OcrSegment s, List<LayoutRegion> regions)
    {
        var segArea = Math.Max(1f, s.Width * s.Height);
        var best = -1;
        var bestRatio = 0.6f;
        for (var i = 0; i < regions.Count; i++)
        {
            var region = regions[i];
            if (region.Background || MapKind(region.Label) != OcrBlockKind.Image)
                continue;
            var ratio = Overlap(s, region) / segArea;
            if (ratio < bestRatio)
                continue;

            best = i;
            bestRatio = ratio;
        }

        return best;
    }

    /// <summary>
    /// 图章、页眉页脚图与小图：其中的文字归图像本身，不拆成正文。
    /// </summary>
    private static bool IsLogoImage(LayoutRegion r, float pageArea)
    {
        if (r.Background || MapKind(r.Label) != OcrBlockKind.Image)
            return false;

        var label = r.Label.ToLowerInvariant();
        if (label is "header_image" or "footer_image" or "seal")
            return true;
        // Otherwise an image counts when it covers at most 12% of the page. With an unknown page
        // area of 0, only the three special labels qualify.
        return pageArea > 0 && r.Area <= pageArea * 0.12f;
    }

    /// <summary>
    /// 版面检测常把一整块容器也框成图像区域。
    /// 把包含多个其它区域的大图像、以及被更大图像包住的图像标为背景。
    /// </summary>
    private static List<LayoutRegion> MarkContainerImages(List<LayoutRegion> regions, float pageArea)
    {
        // result starts as the input list itself. Replaced regions are new background copies, so
        // the input regions are never modified.
        List<LayoutRegion> result = regions;

        // 容器块检测：区域面积 ≥ 50% 页面且包含 ≥ 2 个其他区域 → 标为背景
        if (pageArea > 0 && regions.Count >= 3)
        {
            result = regions.Select(r =>
            {
                if (r.Background || MapKind(r.Label) != OcrBlockKind.Image)
                    return r;
                // Example: on a 1000 by 1000 page, an image of area 500,000 or more that holds at
                // least 80% of each of two other foreground regions becomes background.
                if (r.Area < pageArea * 0.5f)
                    return r;
                var contained = regions.Count(o =>
                    !ReferenceEquals(o, r) && !o.Background && Contains(r, o, 0.8f));
                if (contained < 2)
                    return r;
                return AsBackground(r);
            }).ToList();
        }

        // 图像套图像：被更大的前景图像包住的内层图像标为背景
        var foregroundImages = result.Where(r => !r.Background && MapKind(r.Label) == OcrBlockKind.Image).ToList();
        if (foregroundImages.Count < 2)
            return result;

        return result.Select(r =>
        {
            if (r.Background || MapKind(r.Label) != OcrBlockKind.Image)
                return r;
            // An inner image becomes background when another foreground image is more than 5%
            // larger and holds at least 80% of it. The outer candidates come from the result of
            // the first pass, so an image already marked as a container cannot claim others here.
            var enclosedByLargerImage = foregroundImages.Any(outer =>
                !ReferenceEquals(outer, r) && outer.Area > r.Area * 1.05f && Contains(outer, r, 0.8f));
            return enclosedByLargerImage ? AsBackground(r) : r;
        }).ToList();
    }

    /// <summary>
    /// Builds a new region with the same fields and Background set, rather than changing the shared
    /// object. Later dictionaries and sets are keyed by these returned objects.
    /// </summary>
    private static LayoutRegion AsBackground(LayoutRegion region)
    {
        return new LayoutRegion
        {
            Label = region.Label,
            Score = region.Score,
            Left = region.Left,
            Top = region.Top,
            Right = region.Right,
            Bottom = region.Bottom,
            Order = region.Order,
            Background = true,
            Fill = region.Fill,
            Stroke = region.Stroke,
        };
    }

    /// <summary>
    /// True when the intersection is at least ratio times the inner area. An inner region with zero
    /// area never counts as contained.
    /// </summary>
    private static bool Contains(LayoutRegion outer, LayoutRegion inner, float ratio)
    {
        var w = Math.Min(inner.Right, outer.Right) - Math.Max(inner.Left, outer.Left);
        var h = Math.Min(inner.Bottom, outer.Bottom) - Math.Max(inner.Top, outer.Top);
        return w > 0 && h > 0 && inner.Area > 0 && w * h >= inner.Area * ratio;
    }

    /// <summary>
    /// Tables and images are never removed. Only other foreground regions with at least 80% of
    /// their area inside a grid table are.
    /// </summary>
    private static bool IsInsideGrid(LayoutRegion r, List<LayoutRegion> grids)
    {
        if (r.Background || MapKind(r.Label) is OcrBlockKind.Table or OcrBlockKind.Image)
            return false;

        foreach (var grid in grids)
        {
            var w = Math.Min(r.Right, grid.Right) - Math.Max(r.Left, grid.Left);
            var h = Math.Min(r.Bottom, grid.Bottom) - Math.Max(r.Top, grid.Top);
            if (w > 0 && h > 0 && w * h >= r.Area * 0.8f)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The sum of segment overlaps divided by the region area, with the area at least 1.
    /// Overlapping segments are counted twice, so the value can exceed 1.
    /// </summary>
    private static float TextCoverage(List<OcrSegment> segs, LayoutRegion r) => segs.Sum(s => Overlap(s, r)) / Math.Max(1f, r.Area);

    /// <summary>
    /// Any label not listed, such as text, abstract, footnote, orphan or shape, maps to Text.
    /// Matching ignores case.
    /// </summary>
    private static OcrBlockKind MapKind(string label)
    {
        return label.ToLowerInvariant() switch
        {
            "doc_title" => OcrBlockKind.Title,
            "paragraph_title" => OcrBlockKind.Heading,
            "table_title" or "chart_title" or "figure_caption" or "table_caption" or "figure_title" => OcrBlockKind.Caption,
            "table" => OcrBlockKind.Table,
            "image" or "chart" or "figure" or "header_image" or "footer_image" or "seal" => OcrBlockKind.Image,
            "header" => OcrBlockKind.Header,
            "footer" or "number" => OcrBlockKind.Footer,
            _ => OcrBlockKind.Text,
        };
    }

    /// <summary>
    /// Each piece keeps its row index within the given rows. Col is -1 because flowing text has no
    /// table column. Segments whose trimmed text is empty are skipped.
    /// </summary>
    private static List<OcrTextPiece> ToPieces(List<List<OcrSegment>> rows)
    {
        var pieces = new List<OcrTextPiece>();
        for (var i = 0; i < rows.Count; i++)
        {
            foreach (var segment in rows[i])
            {
                var text = segment.Text.Trim();
                if (text.Length == 0)
                    continue;

                pieces.Add(new OcrTextPiece
                {
                    Text = text,
                    Left = segment.Left,
                    Top = segment.Top,
                    Right = segment.Right,
                    Bottom = segment.Bottom,
                    Row = i,
                    Col = -1,
                    Score = segment.Score,
                    Rotation = segment.Rotation,
                });
            }
        }

        return pieces;
    }

    /// <summary>
    /// Example: row tops at 100, 130 and 166 give (166 - 100) / 2 = 33. Fewer than two rows returns
    /// 0.
    /// </summary>
    private static float LinePitch(List<List<OcrSegment>> rows)
    {
        if (rows.Count < 2)
            return 0;

        var firstTop = rows[0].Min(s => s.Top);
        var lastTop = rows[^1].Min(s => s.Top);
        return (lastTop - firstTop) / (rows.Count - 1);
    }

    /// <summary>
    /// Returns 0 for left, 1 for centered, 2 for right and 3 for justified. The tolerance is half
    /// the line height, but at least 4. A single row is reported as left.
    /// </summary>
    private static int DetectAlign(List<List<OcrSegment>> rows, float lineHeight)
    {
        if (rows.Count < 2)
            return 0;

        var tolerance = Math.Max(4f, lineHeight * 0.5f);
        var lefts = rows.Select(r => r.Min(s => s.Left)).ToList();
        var rights = rows.Select(r => r.Max(s => s.Right)).ToList();
        var centers = lefts.Zip(rights, (l, r) => (l + r) / 2).ToList();

        // 两端对齐：首行以外左缘齐（首行可缩进）、末行以外右缘齐，且行宽远大于行高
        if (rows.Count >= 2)
        {
            var tail = lefts.Skip(1).ToList();
            var heads = rights.Take(rows.Count - 1).ToList();
            var span = rights.Max() - lefts.Min();
            var tailAligned = tail.Max() - tail.Min() <= tolerance && lefts[0] >= tail.Min() - tolerance;
            var headsAligned = heads.Max() - heads.Min() <= tolerance * 1.5f;
            var wide = span > lineHeight * 15;
            var headsReachRight = heads.Min() >= rights.Max() - tolerance * 1.5f;
            // Justified requires all of these: the rows after the first share a left edge and the
            // first row does not start left of them; the rows before the last share a right edge
            // that reaches the block's right side; and the span exceeds 15 line heights. With
            // exactly two rows, the first row's center also must not lie a full tolerance or more
            // left of the second's.
            if (tailAligned && headsAligned && wide && headsReachRight && (rows.Count >= 3 || centers[0] - centers[1] > -tolerance))
                return 3;
        }
        // Left edges are checked before centers and right edges, so rows that align on every edge
        // are reported as left.
        if (lefts.Max() - lefts.Min() <= tolerance)
            return 0;
        if (centers.Max() - centers.Min() <= tolerance)
            return 1;
        if (rights.Max() - rights.Min() <= tolerance)
            return 2;

        // 三行及以上时按中线或右缘的偏差明显小于左缘来判定居中或右齐
        if (rows.Count >= 3)
        {
            var leftDeviation = Deviation(lefts);
            var centerDeviation = Deviation(centers);
            var rightDeviation = Deviation(rights);
            if (centerDeviation < leftDeviation * 0.5f && centerDeviation <= rightDeviation)
                return 1;
            if (rightDeviation < leftDeviation * 0.5f && rightDeviation < centerDeviation)
                return 2;
        }
        return 0;
    }

    /// <summary>
    /// Uses the upper median when the count is even. The input must not be empty.
    /// </summary>
    private static float Deviation(List<float> values)
    {
        var median = values.OrderBy(v => v).ElementAt(values.Count / 2);
        return values.Sum(v => Math.Abs(v - median));
    }

    /// <summary>
    /// Starts a new band whenever a row's median height differs from the band's first row by more
    /// than a factor of 1.3. Example: heights 30, 31 and 18 give bands [30, 31] and [18], since 30
    /// / 18 is about 1.67. A row of zero height always starts a new band.
    /// </summary>
    private static List<List<List<OcrSegment>>> SplitRowsBySize(List<List<OcrSegment>> rows)
    {
        var bands = new List<List<List<OcrSegment>>>();
        List<List<OcrSegment>>? band = null;
        var bandHeight = 0f;
        foreach (var row in rows)
        {
            var height = MedianHeight(row);
            if (band == null || height <= 0 || bandHeight <= 0
                || Math.Max(height, bandHeight) / Math.Min(height, bandHeight) > 1.3f)
            {
                band = new List<List<OcrSegment>>();
                bands.Add(band);
                bandHeight = height;
            }
            band.Add(row);
        }
        return bands;
    }

    /// <summary>
    /// Upper median of the positive heights, or 0 when there are none.
    /// </summary>
    private static float MedianHeight(List<OcrSegment> segs)
    {
        var heights = segs.Select(s => s.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        return heights.Count > 0 ? heights[heights.Count / 2] : 0;
    }

    /// <summary>
    /// Segments, taken in order of their tops, join the first row whose vertical span overlaps them
    /// by at least half the smaller of the two heights, and that row's span then grows. Example:
    /// for a row spanning 100 to 120, a segment from 112 to 132 overlaps by 8, which is below 10,
    /// so it starts a new row. Rows come out top-down, each sorted left to right.
    /// </summary>
    private static List<List<OcrSegment>> GroupRows(List<OcrSegment> segs)
    {
        var rows = new List<(List<OcrSegment> Segs, float Top, float Bottom)>();
        foreach (var s in segs.OrderBy(x => x.Top))
        {
            var placed = -1;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var overlap = Math.Min(s.Bottom, row.Bottom) - Math.Max(s.Top, row.Top);
                var need = Math.Min(s.Height, row.Bottom - row.Top);
                if (need > 0 && overlap >= need * 0.5f)
                {
                    placed = i;
                    break;
                }
            }

            if (placed >= 0)
            {
                var row = rows[placed];
                row.Segs.Add(s);
                rows[placed] = (row.Segs, Math.Min(row.Top, s.Top), Math.Max(row.Bottom, s.Bottom));
            }
            else
                rows.Add((new List<OcrSegment> { s }, s.Top, s.Bottom));
        }

        return rows.OrderBy(r => r.Top).Select(r => r.Segs.OrderBy(x => x.Left).ToList()).ToList();
    }

    /// <summary>
    /// 把正文版面重排成按阅读顺序的栏。
    /// 论文版面的两栏是不同的坐标簇，按顶边单排输出会导致左右栏行交替。
    /// </summary>
    private static List<List<List<OcrSegment>>> BuildReadingColumns(List<OcrSegment> segs, float lineH)
    {
        // With fewer than three rows, or when no cut is accepted, the text stays one column made
        // of its rows.
        var rows = GroupRows(segs);
        if (rows.Count < 3)
            return new() { rows };

        // Cut candidates come from gaps repeated across rows. A cut is kept only when no segment
        // crosses it and enough rows show a wide gap there.
        var cuts = InferColumnCuts(rows, lineH)
            .Where(x => HasWideGutter(rows, x, lineH))
            .OrderBy(x => x)
            .ToList();
        if (cuts.Count == 0)
            return new() { rows };

        var left = segs.Min(s => s.Left);
        var bounds = new List<float> { left };
        bounds.AddRange(cuts);
        bounds.Add(segs.Max(s => s.Right));

        var columns = new List<List<OcrSegment>>();
        for (var i = 0; i < bounds.Count - 1; i++)
        {
            // Segments are split between consecutive bounds by their horizontal centers. If any
            // column gets fewer than two segments or only one row, the whole split is abandoned
            // and the original rows are returned.
            var col = segs.Where(s =>
            {
                var center = s.CenterX;
                return center >= bounds[i] && center < bounds[i + 1];
            }).ToList();
            if (col.Count < 2 || GroupRows(col).Count < 2)
                return new() { rows };
            columns.Add(col);
        }

        return columns.Select(GroupRows).ToList();
    }

    /// <summary>
    /// Rejects a cut that any segment crosses. It then counts the rows that have text on both sides
    /// with a gap of at least 18 units or 1.1 line heights. At least 30% of the rows, and never
    /// fewer than 3, must qualify; for example, 20 rows need 6.
    /// </summary>
    private static bool HasWideGutter(List<List<OcrSegment>> rows, float cut, float lineH)
    {
        if (rows.SelectMany(row => row).Any(s => s.Left < cut && s.Right > cut))
            return false;

        var wide = Math.Max(18f, lineH * 1.1f);
        var needed = Math.Max(3, (int)Math.Ceiling(rows.Count * 0.3));
        var count = 0;
        foreach (var row in rows)
        {
            var leftEnd = row.Where(s => s.Right <= cut).ToList();
            var rightStart = row.Where(s => s.Left >= cut).ToList();
            if (leftEnd.Count == 0 || rightStart.Count == 0)
                continue;

            if (rightStart.Min(s => s.Left) - leftEnd.Max(s => s.Right) >= wide)
                count++;
        }

        return count >= needed;
    }

    /// <summary>
    /// Matches a segment made only of an ASCII or a full-width colon.
    /// </summary>
    private static bool IsColonSegment(OcrSegment s)
    {
        var t = s.Text.Trim();
        return t == ":" || t == "：";
    }

    private static float RowHeight(List<OcrSegment> row)
    {
        // 冒号片段的框高与正文不一致，取中位行高时先排除它们
        var heights = row.Where(s => !IsColonSegment(s)).Select(s => s.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        // If the row holds only colon segments, their heights are used after all. The result is 0
        // when no height is positive.
        if (heights.Count == 0)
            heights = row.Select(s => s.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        return heights.Count > 0 ? heights[heights.Count / 2] : 0;
    }

    /// <summary>行内的留白区间（页面坐标）。</summary>
    private static List<(float Start, float End)> RowGaps(List<OcrSegment> row, float lineH)
    {
        var gaps = new List<(float, float)>();
        if (row.Count < 2)
            return gaps;

        // A gap counts when it is at least 14 units or 0.8 line heights wide. A narrower gap of at
        // least 8 units or 0.45 line heights also counts when the right-hand segment has a
        // positive SplitGap. With lineH 20 the thresholds are 16 and 9.
        var splitGap = Math.Max(14f, lineH * 0.8f);
        var segGap = Math.Max(8f, lineH * 0.45f);
        var sorted = row.OrderBy(s => s.Left).ToList();
        for (var i = 0; i + 1 < sorted.Count; i++)
        {
            var start = sorted[i].Right;
            var end = sorted[i + 1].Left;
            if (end - start >= splitGap || (sorted[i + 1].SplitGap > 0 && end - start >= segGap))
                gaps.Add((start, end));
        }

        return gaps;
    }

    /// <summary>多行共有的竖向留白：所有片段投影后的空隙里，有任一行在该处有行内留白的，取空隙中点为切线。</summary>
    private static List<float> BandCuts(List<List<OcrSegment>> rows, float lineH)
    {
        // Merges every segment span from all the rows into covered intervals, so the holes between
        // them are places where no row has text.
        var spans = rows.SelectMany(r => r).Select(s => (s.Left, s.Right)).OrderBy(x => x.Left).ToList();
        var merged = new List<(float, float)>();
        foreach (var s in spans)
        {
            if (merged.Count > 0 && s.Left <= merged[^1].Item2)
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, s.Right));
            else
                merged.Add(s);
        }

        var gaps = rows.Select(r => RowGaps(r, RowHeight(r) > 0 ? RowHeight(r) : lineH)).ToList();
        var cuts = new List<float>();
        for (var i = 0; i + 1 < merged.Count; i++)
        {
            var gs = merged[i].Item2;
            var ge = merged[i + 1].Item1;
            if (ge - gs < 3f)
                continue;

            // A hole at least 3 units wide becomes a cut only when some row has an in-row gap
            // covering it, within half a unit on each side. The cut sits at the hole's midpoint.
            if (!gaps.Any(g => g.Any(x => x.Start <= gs + 0.5f && x.End >= ge - 0.5f)))
                continue;

            cuts.Add((gs + ge) / 2);
        }

        return cuts;
    }

    /// <summary>
    /// Number of cuts lying left of the segment's center; a center beyond every cut gets
    /// cuts.Count.
    /// </summary>
    private static int ColumnOf(OcrSegment s, List<float> cuts)
    {
        var col = 0;
        while (col < cuts.Count && s.CenterX > cuts[col])
            col++;
        return col;
    }

    /// <summary>
    /// Walks the rows top-down, building runs of plain rows and bands of gapped rows that share
    /// column cuts. A plain run becomes a single-column group, and a band is split by its cuts into
    /// per-column row lists. The groups follow the row order.
    /// </summary>
    private static List<RowGroup> SplitColumnGroups(List<List<OcrSegment>> rows, float lineH)
    {
        var groups = new List<RowGroup>();
        var plain = new List<List<OcrSegment>>();
        List<List<OcrSegment>>? band = null;
        var cuts = new List<float>();

        // Closes the current plain run. plain is replaced rather than cleared, because the new
        // group keeps the old list.
        void FlushPlain()
        {
            if (plain.Count > 0)
            {
                var single = new RowGroup();
                single.Columns.Add(plain);
                groups.Add(single);
                plain = new List<List<OcrSegment>>();
            }
        }

        // Splits each band row into cells with ColumnOf. A column receives a row only where that
        // row has text in it, and columns left empty are removed.
        void FlushBand()
        {
            if (band == null)
                return;
            var split = new RowGroup();
            for (var i = 0; i <= cuts.Count; i++)
                split.Columns.Add(new List<List<OcrSegment>>());
            foreach (var src in band)
            {
                var cells = new List<OcrSegment>?[cuts.Count + 1];
                foreach (var s in src)
                    (cells[ColumnOf(s, cuts)] ??= new List<OcrSegment>()).Add(s);

                for (var c = 0; c < cells.Length; c++)
                    if (cells[c] != null)
                        split.Columns[c].Add(cells[c]!.OrderBy(s => s.Left).ToList());
            }
            split.Columns.RemoveAll(col => col.Count == 0);
            groups.Add(split);
            band = null;
        }

        foreach (var row in rows)
        {
            var rowH = RowHeight(row);
            if (rowH <= 0)
                rowH = lineH;

            var hasGap = RowGaps(row, rowH).Count > 0;
            if (band != null)
            {
                var last = band[^1];
                var lastBottom = last.Max(s => s.Bottom);
                var lastH = RowHeight(band[^1]);
                // A row may extend the band only when its vertical gap to the band's last row is
                // at most 0.75 of the larger row height, and the two heights differ by at most a
                // factor of 1.5. Example: heights 20 and 24 allow a gap of 18.
                if (row.Min(s => s.Top) - lastBottom <= Math.Max(rowH, lastH) * 0.75f
                    && Math.Max(rowH, lastH) <= Math.Min(rowH, lastH) * 1.5f)
                {
                    var trial = new List<List<OcrSegment>>(band) { row };
                    var newCuts = BandCuts(trial, lineH);
                    var tol = Math.Max(10f, Math.Max(rowH, lastH) * 0.9f);
                    // Every existing cut must reappear, within at least 10 units or 0.9 row
                    // heights, among the cuts recomputed with the new row, and the row must fit
                    // the band's columns. Band and cuts are then replaced together.
                    var matches = cuts.All(c => newCuts.Any(n => Math.Abs(n - c) <= tol));
                    if (matches && FitsBand(band, row, newCuts, rowH))
                    {
                        band = trial;
                        cuts = newCuts;
                        continue;
                    }
                }
                // Otherwise the band is closed, and the same row is then tested below as a
                // possible start of a new band.
                FlushBand();
            }

            // A row with an in-row gap that also yields a cut starts a new band. The pending plain
            // run is flushed first so that groups stay in row order.
            if (hasGap)
            {
                var rowCuts = BandCuts(new() { row }, lineH);
                if (rowCuts.Count > 0)
                {
                    FlushPlain();
                    band = new() { row };
                    cuts = rowCuts;
                    continue;
                }
            }

            plain.Add(row);
        }
        // At most one of the two is pending here: starting a band flushes the plain run, and a row
        // is only added to plain after any open band has been flushed.
        FlushBand();
        FlushPlain();
        return groups;
    }

    /// <summary>行是否仍属于分栏带：跨栏的行直接收下；只落在一栏的行，其左缘须贴近该栏在带内各行起点的中位值。</summary>
    private static bool FitsBand(List<List<OcrSegment>> band, List<OcrSegment> row, List<float> cuts, float rowH)
    {
        // Rows are sorted left to right, so the first segment's column serves as the row's home
        // column.
        var col = ColumnOf(row[0], cuts);
        var spansColumns = row.Any(s => ColumnOf(s, cuts) != col);
        if (spansColumns)
            return true;

        var starts = band.Select(r => r.Where(s => ColumnOf(s, cuts) == col)
            .Select(s => s.Left).DefaultIfEmpty(float.NaN).Min()).Where(x => !float.IsNaN(x)).OrderBy(x => x).ToList();
        // No band row has text in that column, so the row does not fit.
        if (starts.Count == 0)
            return false;

        // rep is the upper median of the band rows' starting lefts in that column. The row's left
        // edge must lie within 8 units or 0.8 row heights of it.
        var rep = starts[starts.Count / 2];
        return Math.Abs(row.Min(s => s.Left) - rep) <= Math.Max(8f, rowH * 0.8f);
    }

    /// <summary>
    /// leftAligned forces alignment 0, as used for the cells of side-by-side columns. The bounds
    /// are the union of all segments, so at least one segment is needed, because Min and Max throw
    /// on an empty sequence.
    /// </summary>
    private static OcrBlock MakeTextBlock(OcrBlockKind kind, string label, List<List<OcrSegment>> rows, float lineH, bool reflow, bool leftAligned)
    {
        var all = rows.SelectMany(r => r).ToList();
        return new OcrBlock
        {
            Kind = kind,
            Label = label,
            Left = all.Min(s => s.Left),
            Top = all.Min(s => s.Top),
            Right = all.Max(s => s.Right),
            Bottom = all.Max(s => s.Bottom),
            Text = BuildParagraph(new() { rows }, reflow),
            Lines = rows.Select(JoinRow).Where(l => l.Length > 0).ToList(),
            LineHeight = lineH,
            LinePitch = LinePitch(rows),
            Align = leftAligned || rows.Count < 2 ? 0 : DetectAlign(rows, lineH),
            Pieces = ToPieces(rows),
        };
    }

    private static bool HasColumnBands(List<RowGroup> groups) => groups.Any(g => g.Columns.Count > 1);

    /// <summary>
    /// A single-column group becomes one block with its own median height, the requested reflow and
    /// detected alignment. A multi-column group becomes one left-aligned, non-reflowed block per
    /// column. A column made only of colons takes the group's median height without colons, so it
    /// is sized like the text beside it.
    /// </summary>
    private static void EmitGroups(List<OcrBlock> blocks, List<RowGroup> groups, OcrBlockKind kind, string label, bool reflow, float lineH)
    {
        foreach (var group in groups)
        {
            if (group.Columns.Count == 1)
            {
                var column = group.Columns[0];
                var colHeight = MedianHeight(column.SelectMany(r => r).ToList());
                var block = MakeTextBlock(kind, label, column, colHeight > 0 ? colHeight : lineH, reflow, false);
                if (!string.IsNullOrWhiteSpace(block.Text))
                    blocks.Add(block);
                continue;
            }
            var groupLineH = MedianHeight(group.Columns.SelectMany(c => c).SelectMany(r => r).Where(s => !IsColonSegment(s)).ToList());
            if (groupLineH <= 0)
                groupLineH = lineH;
            foreach (var column in group.Columns)
            {
                var colSegs = column.SelectMany(r => r).ToList();
                var colHeight = colSegs.All(IsColonSegment) ? groupLineH : MedianHeight(colSegs);
                var block = MakeTextBlock(kind, label, column, colHeight > 0 ? colHeight : groupLineH, false, true);
                if (!string.IsNullOrWhiteSpace(block.Text))
                    blocks.Add(block);
            }
        }
    }

    /// <summary>
    /// Trims each segment's text, skips the blank ones and joins the rest with single spaces.
    /// </summary>
    private static string JoinRow(List<OcrSegment> row)
    {
        return string.Join(" ", row.Select(s => s.Text.Trim()).Where(t => t.Length > 0));
    }

    /// <summary>
    /// A newline separates columns. Without reflow, each row starts a new line. With reflow, rows
    /// are joined by a space, except that a trailing hyphen followed by a lowercase start is
    /// removed and the words are merged. Example: "infor-" then "mation" gives "information", while
    /// "X-" then "Ray" gives "X- Ray".
    /// </summary>
    private static string BuildParagraph(List<List<List<OcrSegment>>> columns, bool reflow)
    {
        var sb = new StringBuilder();
        foreach (var column in columns)
        {
            // Once a column ends with a newline, the next row starts there without any joining.
            if (sb.Length > 0)
                sb.Append('\n');

            foreach (var row in column)
            {
                var line = JoinRow(row);
                if (line.Length == 0)
                    continue;

                if (sb.Length == 0 || sb[^1] == '\n')
                {
                    sb.Append(line);
                    continue;
                }

                if (!reflow)
                    sb.Append('\n').Append(line);
                else
                {
                    if (sb[^1] == '-' && char.IsLower(line[0]))
                        sb.Length--;
                    else
                        sb.Append(' ');
                    sb.Append(line);
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Tries a lattice built from drawn rules first. Otherwise it builds a grid from drawn rule
    /// positions and whitespace gaps, with bounds taken as the union of the region and its text.
    /// The caller passes at least one segment.
    /// </summary>
    private static TableResult BuildTable(List<OcrSegment> segs, LayoutRegion region, TableRules? rules)
    {
        var lattice = BuildLatticeTable(segs, region, rules);
        if (lattice != null)
            return lattice;

        var result = new TableResult();
        result.Left = Math.Min(region.Left, segs.Min(s => s.Left));
        result.Right = Math.Max(region.Right, segs.Max(s => s.Right));
        result.Top = Math.Min(region.Top, segs.Min(s => s.Top));
        result.Bottom = Math.Max(region.Bottom, segs.Max(s => s.Bottom));

        var lineH = MedianHeight(segs);
        // Falls back to a line height of 20 when no segment has a positive height.
        if (lineH <= 0)
            lineH = 20;

        var rows = GroupRows(segs);
        List<float>? rowBounds = null;
        // Drawn rules within half a line height of the table edges are treated as borders and
        // ignored. Any remaining interior rule marks the table as ruled.
        var drawnV = rules?.Vertical.Where(x => x > result.Left + lineH * 0.5f && x < result.Right - lineH * 0.5f).ToList() ?? new List<float>();
        var drawnH = rules?.Horizontal.Where(y => y > result.Top + lineH * 0.5f && y < result.Bottom - lineH * 0.5f).OrderBy(y => y).ToList() ?? new List<float>();
        if (drawnV.Count > 0 || drawnH.Count > 0)
            result.Ruled = true;
        // Whenever interior horizontal rules exist, they become the row boundaries. Otherwise rows
        // come from grouping the text.
        if (drawnH.Count > 0 && (result.Ruled || drawnH.Count >= rows.Count - 1))
            rowBounds = drawnH;

        // 通栏行（表头说明等）不参与留白切列，随后整行合并成一格
        var spanSegs = new HashSet<OcrSegment>();
        var body = rows;
        var spanning = rows.Where(row => IsSpanningRow(row, result.Left, result.Right, lineH)).ToList();
        // Spanning rows are set aside only when at least two ordinary rows remain, so a table made
        // mostly of wide rows still gets its columns from gaps.
        if (spanning.Count > 0 && rows.Count - spanning.Count >= 2)
        {
            foreach (var row in spanning)
                spanSegs.UnionWith(row);

            body = rows.Where(row => !spanning.Contains(row)).ToList();
        }

        // Column cuts combine drawn verticals with whitespace gaps in the body rows.
        // MergeColumnCuts then drops cuts near the edges and merges near-duplicates.
        var gapCuts = GapCuts(body.SelectMany(row => row).ToList(), result.Left, result.Right, body.Count, lineH);
        var cuts = MergeColumnCuts(drawnV.Concat(gapCuts), result.Left, result.Right, lineH);
        // Without any columns a spanning row is just an ordinary row, so the set is emptied and no
        // full-width cell is produced.
        if (cuts.Count == 0)
            spanSegs.Clear();
        var flat = SplitSegmentsAtColumnCuts(segs.Where(x => !spanSegs.Contains(x)).ToList(), cuts, lineH);
        flat.AddRange(spanSegs);
        var rowEdges = new List<float> { result.Top };
        List<List<OcrSegment>> rowsAll;
        // Each segment goes to the row whose rule bounds contain its vertical middle. A band
        // between two rules can be empty and still yields a table row.
        if (rowBounds != null)
        {
            rowEdges.AddRange(rowBounds);
            rowsAll = new List<List<OcrSegment>>();
            for (var i = 0; i <= rowBounds.Count; i++)
                rowsAll.Add(new List<OcrSegment>());

            foreach (var segment in flat)
            {
                var middle = (segment.Top + segment.Bottom) / 2;
                var row = 0;
                while (row < rowBounds.Count && middle > rowBounds[row])
                    row++;
                rowsAll[row].Add(segment);
            }
        }
        else
        {
            rowsAll = GroupRows(flat);
            for (var r = 1; r < rowsAll.Count; r++)
                rowEdges.Add((rowsAll[r - 1].Max(s => s.Bottom) + rowsAll[r].Min(s => s.Top)) / 2f);
        }

        rowEdges.Add(result.Bottom);

        // Example: with left 0, cuts at 120 and 300 and right 400, the widths are 120, 180 and
        // 100.
        var columns = cuts.Count + 1;
        var previous = result.Left;
        foreach (var cut in cuts)
        {
            result.Widths.Add(Math.Max(1, cut - previous));
            previous = cut;
        }

        result.Widths.Add(Math.Max(1, result.Right - previous));

        // 通栏行记为跨全部列的单元格
        var spanRows = new List<int>();

        for (var rIdx = 0; rIdx < rowsAll.Count; rIdx++)
        {
            var row = rowsAll[rIdx];
            var cells = new List<OcrSegment>[columns];
            for (var c = 0; c < columns; c++)
                cells[c] = new List<OcrSegment>();

            // A row counts as spanning only when every one of its segments came from the spanning
            // set. All its text then goes into column 0, and it later gets a cell whose ColSpan
            // covers every column.
            var isSpanRow = spanSegs.Count > 0 && rowsAll[rIdx].Count > 0 && rowsAll[rIdx].All(spanSegs.Contains);
            if (isSpanRow)
                spanRows.Add(rIdx);

            foreach (var segment in row)
            {
                var col = 0;
                if (!isSpanRow)
                {
                    while (col < cuts.Count && segment.CenterX > cuts[col])
                        col++;
                }

                cells[col].Add(segment);
                var text = segment.Text.Trim();
                if (text.Length == 0)
                    continue;

                result.Pieces.Add(new OcrTextPiece
                {
                    Text = text,
                    Left = segment.Left,
                    Top = segment.Top,
                    Right = segment.Right,
                    Bottom = segment.Bottom,
                    Row = rIdx,
                    Col = col,
                    Score = segment.Score,
                    Rotation = segment.Rotation,
                });
            }

            // A cell's text joins its rows with spaces. Empty cells give empty strings, so every
            // row has exactly one entry per column.
            result.Rows.Add(cells.Select(cs => cs.Count > 0
                ? string.Join(" ", GroupRows(cs).Select(JoinRow))
                : string.Empty).ToList());
            result.Heights.Add(Math.Max(1, rowEdges[rIdx + 1] - rowEdges[rIdx]));
        }

        // A cell list is produced only when a spanning row exists; otherwise Cells stays null.
        if (spanRows.Count > 0)
        {
            result.Cells = new List<OcrTableCell>();
            for (var r = 0; r < rowsAll.Count; r++)
            {
                if (spanRows.Contains(r))
                {
                    result.Cells.Add(new OcrTableCell { Row = r, Col = 0, ColSpan = columns });
                    continue;
                }

                for (var c = 0; c < columns; c++)
                    result.Cells.Add(new OcrTableCell { Row = r, Col = c });
            }
        }

        return result;
    }

    /// <summary>覆盖表宽六成以上、片段之间没有大留白的行视为通栏行。</summary>
    private static bool IsSpanningRow(List<OcrSegment> row, float left, float right, float lineH)
    {
        if (row.Count == 0)
            return false;

        var width = Math.Max(1f, right - left);
        var minLeft = row.Min(x => x.Left);
        if (row.Max(x => x.Right) - minLeft < width * 0.6f)
            return false;
        var sorted = row.OrderBy(x => x.Left).ToList();
        // reach tracks the farthest right edge seen so far. A gap of more than 1.2 line heights
        // between it and the next segment marks separate cells, so the row is not spanning.
        var reach = sorted[0].Right;
        for (var i = 1; i < sorted.Count; i++)
        {
            if (sorted[i].Left - reach > lineH * 1.2f)
                return false;
            reach = Math.Max(reach, sorted[i].Right);
        }
        return true;
    }

    /// <summary>
    /// Running average position of clustered rule lines, together with the merged extents they
    /// cover along their own direction.
    /// </summary>
    private sealed class LineCluster
    {
        public float Sum;
        public int Count;
        public float Pos => Sum / Count;
        public List<(float S, float E)> Spans = new();
    }

    /// <summary>
    /// One or more side-by-side columns, each a list of rows of segments.
    /// </summary>
    private sealed class RowGroup
    {
        public List<List<List<OcrSegment>>> Columns = new();
    }

    /// <summary>
    /// Result shared by the whitespace and lattice table builders. Cells may be null; Rows, Widths,
    /// Heights and Pieces start out empty.
    /// </summary>
    private sealed class TableResult
    {
        public bool Ruled;
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
        public List<OcrTableCell>? Cells;
        public List<List<string>> Rows = new();
        public List<float> Widths = new();
        public List<float> Heights = new();
        public List<OcrTextPiece> Pieces = new();
    }

    /// <summary>
    /// Lines sorted by position join the last cluster while they lie within tol of its current
    /// average. Each cluster's spans are then merged where they overlap or lie within tol of each
    /// other. Example with tol 6: at 100, 102 and 110, 102 joins the first cluster (average 101),
    /// and 110 is 9 away, so it starts a new cluster.
    /// </summary>
    private static List<LineCluster> ClusterLines(IEnumerable<(float Pos, float Start, float End)> lines, float tol)
    {
        var clusters = new List<LineCluster>();
        foreach (var line in lines.OrderBy(x => x.Pos))
        {
            var last = clusters.Count > 0 ? clusters[^1] : null;
            if (last == null || line.Pos - last.Pos > tol)
            {
                last = new LineCluster();
                clusters.Add(last);
            }
            last.Sum += line.Pos;
            last.Count++;
            last.Spans.Add((line.Start, line.End));
        }
        foreach (var c in clusters)
        {
            var merged = new List<(float, float)>();
            foreach (var (start, end) in c.Spans.OrderBy(x => x.S))
            {
                if (merged.Count > 0 && start <= merged[^1].Item2 + tol)
                    merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, end));
                else
                    merged.Add((start, end));
            }
            c.Spans = merged;
        }
        return clusters;
    }

    /// <summary>
    /// Total length of the spans clipped to the range a to b. An empty span list gives 0.
    /// </summary>
    private static float Covered(List<(float S, float E)> spans, float a, float b)
    {
        float covered = 0;
        foreach (var (start, end) in spans)
            covered += Math.Max(0, Math.Min(b, end) - Math.Max(a, start));
        return covered;
    }

    /// <summary>
    /// Removes a line when its gap to the next line is under minSize and contains no text center.
    /// The right line of the pair goes, unless it is the last line, in which case the left one
    /// does. spans is kept index-aligned with pos, and at least two lines always remain.
    /// </summary>
    private static void PruneThinBands(List<float> pos, List<List<(float S, float E)>> spans, List<float> centers, float minSize)
    {
        var i = 0;
        while (i + 1 < pos.Count && pos.Count > 2)
        {
            var a = pos[i];
            var b = pos[i + 1];
            if (b - a < minSize && !centers.Any(c => c >= a && c < b))
            {
                var k = i + 1 < pos.Count - 1 ? i + 1 : i;
                pos.RemoveAt(k);
                spans.RemoveAt(k);
            }
            else
                i++;
        }
    }

    /// <summary>线是否穿过文字片段；片段边缘留白（默认竖线 15%、横线 5%）内的不算。</summary>
    private static bool CrossesText((float Pos, float A, float B) line, List<OcrSegment> segs, bool vertical, float? marginFraction = null)
    {
        foreach (var s in segs)
        {
            var from = vertical ? s.Left : s.Top;
            var to = vertical ? s.Right : s.Bottom;
            var margin = (to - from) * (marginFraction ?? (vertical ? 0.15f : 0.05f));
            if (line.Pos <= from + margin || line.Pos >= to - margin)
                continue;

            var from2 = vertical ? s.Top : s.Left;
            var to2 = vertical ? s.Bottom : s.Right;
            // Beyond the margin, the line must also run along at least half of the segment's
            // height for a vertical line, or 30% of its width for a horizontal one, to count as
            // crossing it.
            if (Math.Min(to2, line.B) - Math.Max(from2, line.A) >= (to2 - from2) * (vertical ? 0.5f : 0.3f))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Requires at least four rule lines and some text. It returns null whenever no cell grid can
    /// be formed, which lets BuildTable fall back to gap-based columns.
    /// </summary>
    private static TableResult? BuildLatticeTable(List<OcrSegment> segs, LayoutRegion region, TableRules? rules)
    {
        if (rules == null || rules.Lines.Count < 4 || segs.Count == 0)
            return null;

        // Only unrotated segments set the line height and the crossing tests, so rotated text
        // inside cells cannot reject a rule.
        var flat = segs.Where(s => s.Rotation == 0).ToList();
        var lineH = MedianHeight(flat.Count > 0 ? flat : segs);
        if (lineH <= 0)
            lineH = 20;

        // tol merges nearby rules and pad admits rules lying just outside the region. longRule
        // (eight line heights or 60% of the region width) gives long horizontal lines a wider 30%
        // text margin.
        var tol = Math.Max(3, lineH * 0.3f);
        var pad = Math.Max(12, lineH);
        var longRule = Math.Max(lineH * 8, (region.Right - region.Left) * 0.6f);

        // Horizontal rules are lines at least as wide as they are tall, reduced to (y, x1, x2).
        // Those that run through text are dropped.
        var hRaw = rules.Lines.Where(l => l.X2 - l.X1 >= l.Y2 - l.Y1)
            .Select(l => ((l.Y1 + l.Y2) / 2, l.X1, l.X2))
            .Where(l => l.Item1 >= region.Top - pad && l.Item1 <= region.Bottom + pad)
            .Where(l => !CrossesText(l, flat, false, l.Item3 - l.Item2 >= longRule ? 0.3f : null))
            .ToList();
        // Vertical rules at least two line heights long are kept even when they cross text;
        // shorter ones must avoid text.
        var vRaw = rules.Lines.Where(l => l.Y2 - l.Y1 > l.X2 - l.X1)
            .Select(l => ((l.X1 + l.X2) / 2, l.Y1, l.Y2))
            .Where(l => l.Item1 >= region.Left - pad && l.Item1 <= region.Right + pad)
            .Where(l => l.Item3 - l.Item2 >= lineH * 2 || !CrossesText(l, flat, true))
            .ToList();

        if (Environment.GetEnvironmentVariable("DBGT") != null)
        {
            Console.Error.WriteLine($"LAT lineH={lineH:0.0} region=[{region.Left:0},{region.Top:0},{region.Right:0},{region.Bottom:0}] lines={rules.Lines.Count} hRaw={hRaw.Count} vRaw={vRaw.Count} H:{string.Join(" ", hRaw.Select(l => $"{l.Item1:0}({l.Item2:0}-{l.Item3:0})"))} V:{string.Join(" ", vRaw.Select(l => $"{l.Item1:0}({l.Item2:0}-{l.Item3:0})"))} ALLH:{string.Join(" ", rules.Lines.Where(l => l.X2 - l.X1 >= l.Y2 - l.Y1).Select(l => $"{(l.Y1 + l.Y2) / 2:0}({l.X1:0}-{l.X2:0}{(l.Edge ? "e" : "")})"))}");
        }

        if (hRaw.Count == 0 || vRaw.Count == 0)
            return null;

        // 短线须两端都搭在另一方向的线上才算表格线
        var reach = Math.Max(4, lineH * 0.3f);
        // True when some perpendicular line lies within reach of the position across and spans the
        // position along, within reach at both ends.
        bool Extends(float along, float across, List<(float, float, float)> others)
            => others.Any(o => Math.Abs(o.Item1 - across) <= reach && along >= o.Item2 - reach && along <= o.Item3 + reach);
        // A line is confirmed when it spans at least 40% of the region's extent, or when both of
        // its ends touch perpendicular lines.
        List<(float, float, float)> Confirm(List<(float Pos, float Start, float End)> lines, List<(float, float, float)> others, float extent)
            => lines.Where(l => l.Item3 - l.Item2 >= extent * 0.4f || (Extends(l.Item1, l.Item2, others) && Extends(l.Item1, l.Item3, others))).ToList();
        // Confirmation alternates: horizontals are checked against long verticals, verticals
        // against those horizontals, and horizontals again against the confirmed verticals.
        var hTent = Confirm(hRaw, vRaw.Where(v => v.Item3 - v.Item2 >= lineH * 2).ToList(), region.Right - region.Left);
        var vTent = Confirm(vRaw, hTent, region.Bottom - region.Top);
        hTent = Confirm(hRaw, vTent, region.Right - region.Left);
        if (vTent.Count == 0 || hTent.Count == 0)
            return null;

        var vClusters = ClusterLines(vTent, tol);
        var hClusters = ClusterLines(hTent, tol);
        // The grid outline is the union of the text box and the extents of every rule cluster.
        var left = segs.Min(s => s.Left);
        var right = segs.Max(s => s.Right);
        var top = segs.Min(s => s.Top);
        var bottom = segs.Max(s => s.Bottom);
        foreach (var hc in hClusters)
        {
            left = Math.Min(left, hc.Spans[0].S);
            right = Math.Max(right, hc.Spans[^1].E);
        }
        foreach (var vc in vClusters)
        {
            top = Math.Min(top, vc.Spans[0].S);
            bottom = Math.Max(bottom, vc.Spans[^1].E);
        }

        var xs = new List<float>();
        var xSpans = new List<List<(float S, float E)>>();
        foreach (var cluster in vClusters.Where(c => c.Pos >= left - tol && c.Pos <= right + tol))
        {
            xs.Add(cluster.Pos);
            xSpans.Add(cluster.Spans);
        }

        // A missing outer rule is replaced by the outline edge with no spans. Outer borders are
        // never tested when merging cells, so they only close the grid.
        if (xs.Count == 0 || xs[0] > left + tol)
        {
            xs.Insert(0, left);
            xSpans.Insert(0, new List<(float S, float E)>());
        }

        if (xs[^1] < right - tol)
        {
            xs.Add(right);
            xSpans.Add(new List<(float S, float E)>());
        }

        var ys = new List<float>();
        var ySpans = new List<List<(float S, float E)>>();
        foreach (var cluster in hClusters.Where(c => c.Pos >= top - tol && c.Pos <= bottom + tol))
        {
            ys.Add(cluster.Pos);
            ySpans.Add(cluster.Spans);
        }

        if (ys.Count == 0 || ys[0] > top + tol)
        {
            ys.Insert(0, top);
            ySpans.Insert(0, new List<(float S, float E)>());
        }

        if (ys[^1] < bottom - tol)
        {
            ys.Add(bottom);
            ySpans.Add(new List<(float S, float E)>());
        }

        // Bands thinner than 0.6 line heights that hold no text center are collapsed. At least
        // three xs and three ys, meaning two columns and two rows, are needed to accept a lattice.
        PruneThinBands(xs, xSpans, segs.Select(s => s.CenterX).ToList(), lineH * 0.6f);
        PruneThinBands(ys, ySpans, segs.Select(s => (s.Top + s.Bottom) / 2).ToList(), lineH * 0.6f);
        if (xs.Count < 3 || ys.Count < 3)
            return null;

        var rows = ys.Count - 1;
        var cols = xs.Count - 1;
        // parent is a union-find over cells numbered row * cols + col.
        var parent = Enumerable.Range(0, rows * cols).ToArray();

        // The vertical line at xs[col] counts for a row when its spans cover at least half of that
        // row's height. HasHorizontal applies the same rule along a column's width.
        bool HasVertical(int row, int col)
            => Covered(xSpans[col], ys[row], ys[row + 1]) >= (ys[row + 1] - ys[row]) * 0.5f;

        bool HasHorizontal(int row, int col)
            => Covered(ySpans[row], xs[col], xs[col + 1]) >= (xs[col + 1] - xs[col]) * 0.5f;

        // Path halving: each visited node is pointed at its grandparent while the root is found.
        int Find(int x)
        {
            while (parent[x] != x)
                x = parent[x] = parent[parent[x]];
            return x;
        }

        bool Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a == b)
                return false;

            // The smaller index always becomes the root, so a group's root is its first cell in
            // row-major order.
            parent[Math.Max(a, b)] = Math.Min(a, b);
            return true;
        }

        // Bounding box, in grid rows and columns, of each union-find group, keyed by its root.
        Dictionary<int, (int R0, int C0, int R1, int C1)> Groups()
        {
            var found = new Dictionary<int, (int R0, int C0, int R1, int C1)>();
            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < cols; col++)
                {
                    var root = Find(row * cols + col);
                    found[root] = found.TryGetValue(root, out var g)
                        ? (Math.Min(g.R0, row), Math.Min(g.C0, col), Math.Max(g.R1, row), Math.Max(g.C1, col))
                        : (row, col, row, col);
                }
            }
            return found;
        }

        // Index of the grid band containing pos, clamped to the range 0 to rows - 1. ColOf does
        // the same for columns.
        int RowOf(float pos)
        {
            var row = 0;
            while (row < rows - 1 && pos >= ys[row + 1])
                row++;
            return row;
        }

        int ColOf(float pos)
        {
            var col = 0;
            while (col < cols - 1 && pos >= xs[col + 1])
                col++;
            return col;
        }

        // Grid row of the average vertical middle of a text line's segments.
        int RowMajor(List<OcrSegment> line) => RowOf(line.Average(s => (s.Top + s.Bottom) / 2));

        // 相邻格之间没有画线就合并
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                // Cell (r, c) merges rightward when the line at xs[c + 1] is missing for row r,
                // and downward when the line at ys[r + 1] is missing for column c.
                if (c + 1 < cols && !HasVertical(r, c + 1))
                    Union(r * cols + c, r * cols + c + 1);
                if (r + 1 < rows && !HasHorizontal(r + 1, c))
                    Union(r * cols + c, (r + 1) * cols + c);
            }
        }

        // 合并组补成矩形：外接框内的格子全部并入同一组
        var changed = true;
        // Repeats until no union changes anything, since filling one box can enlarge another
        // group. Example: an L-shaped group over (0,0), (0,1) and (1,0) has a box spanning rows 0
        // to 1 and columns 0 to 1, so (1,1) joins it.
        while (changed)
        {
            changed = false;
            foreach (var (root, box) in Groups())
                for (var r = box.R0; r <= box.R1; r++)
                    for (var c = box.C0; c <= box.C1; c++)
                        changed |= Union(r * cols + c, root);
        }

        var groups = Groups();
        // A single group means there are no usable inner lines, so the lattice is rejected.
        if (groups.Count < 2)
            return null;

        // 跨多行的合并格里每行文字各落在不同的格行时，按格行拆开
        var cells = new List<(int R0, int C0, int R1, int C1)>();
        foreach (var (root, box) in groups)
        {
            // A merged cell covering several grid rows is split back into one cell per grid row
            // when it holds at least two text rows, each falling in a different grid row.
            if (box.R1 > box.R0)
            {
                var textRows = GroupRows(segs
                    .Where(s => s.Rotation == 0 && Find(RowOf((s.Top + s.Bottom) / 2) * cols + ColOf(s.CenterX)) == root)
                    .ToList());
                var rowIndices = textRows.Select(RowMajor).ToList();
                if (textRows.Count >= 2 && rowIndices.Distinct().Count() == textRows.Count)
                {
                    for (var r = box.R0; r <= box.R1; r++)
                        cells.Add((r, box.C0, r, box.C1));
                    continue;
                }
            }

            cells.Add(box);
        }

        // Maps every grid position to its cell index. The cells cover the grid completely because
        // the groups partition it.
        var cellOf = new int[rows, cols];
        for (var i = 0; i < cells.Count; i++)
            for (var r = cells[i].R0; r <= cells[i].R1; r++)
                for (var c = cells[i].C0; c <= cells[i].C1; c++)
                    cellOf[r, c] = i;

        var cellSegments = new Dictionary<int, List<OcrSegment>>();
        foreach (var segment in segs)
        {
            // A segment's row comes from its vertical middle. An unrotated segment crossing a
            // vertical rule drawn in that row is split at the rule, and each piece goes to the
            // cell under its center.
            var r = RowOf((segment.Top + segment.Bottom) / 2);
            var pieces = new List<OcrSegment> { segment };
            // 横排片段跨过本行画出的竖线时在线处切开；旋转片段整体归格
            if (segment.Rotation == 0)
            {
                var cuts = new List<float>();
                for (var c = 1; c < cols; c++)
                    if (xs[c] > segment.Left + tol && xs[c] < segment.Right - tol && HasVertical(r, c))
                        cuts.Add(xs[c]);
                if (cuts.Count > 0)
                    pieces = SplitSegmentsAtColumnCuts(pieces, cuts, lineH);
            }
            foreach (var piece in pieces)
            {
                var index = cellOf[r, ColOf(piece.CenterX)];
                if (!cellSegments.TryGetValue(index, out var cs))
                    cellSegments[index] = cs = new List<OcrSegment>();
                cs.Add(piece);
            }
        }

        // The table outline is given by the outermost grid lines, and every lattice table is ruled
        // with a full cell list.
        var table = new TableResult();
        table.Left = xs[0];
        table.Top = ys[0];
        table.Right = xs[^1];
        table.Bottom = ys[^1];
        table.Ruled = true;
        table.Cells = new List<OcrTableCell>();
        for (var c = 0; c < cols; c++)
            table.Widths.Add(Math.Max(1, xs[c + 1] - xs[c]));

        for (var r = 0; r < rows; r++)
        {
            table.Heights.Add(Math.Max(1, ys[r + 1] - ys[r]));
            table.Rows.Add(Enumerable.Repeat(string.Empty, cols).ToList());
        }

        // Text and pieces are stored at the cell's top-left grid position; the other positions of
        // a merged cell keep empty strings. Rotated text is appended after the horizontal lines,
        // ordered left to right.
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            table.Cells.Add(new OcrTableCell
            {
                Row = cell.R0,
                Col = cell.C0,
                RowSpan = cell.R1 - cell.R0 + 1,
                ColSpan = cell.C1 - cell.C0 + 1,
            });

            if (!cellSegments.TryGetValue(i, out var cellSegs))
                continue;

            var textRows = GroupRows(cellSegs.Where(s => s.Rotation == 0).ToList());
            var textLines = textRows.Select(JoinRow);
            var diagonal = cellSegs.Where(s => s.Rotation != 0).OrderBy(s => s.Left).Select(s => s.Text.Trim());
            table.Rows[cell.R0][cell.C0] = string.Join(" ", textLines.Concat(diagonal).Where(t => t.Length > 0));
            foreach (var segment in cellSegs)
            {
                var text = segment.Text.Trim();
                if (text.Length == 0)
                    continue;

                table.Pieces.Add(new OcrTextPiece
                {
                    Text = text,
                    Left = segment.Left,
                    Top = segment.Top,
                    Right = segment.Right,
                    Bottom = segment.Bottom,
                    Row = cell.R0,
                    Col = cell.C0,
                    Score = segment.Score,
                    Rotation = segment.Rotation,
                });
            }
        }

        return table;
    }

    /// <summary>在列线附近的空白处把跨列的文本片段切开。</summary>
    private static List<OcrSegment> SplitSegmentsAtColumnCuts(List<OcrSegment> segs, List<float> cuts, float lineH)
    {
        var split = new List<OcrSegment>();
        foreach (var segment in segs)
        {
            var text = segment.Text.Trim();
            var xs = cuts.Where(x => x > segment.Left && x < segment.Right).OrderBy(x => x).ToList();
            // A segment with no cut strictly inside it, or with no whitespace in its text, stays
            // whole.
            if (xs.Count == 0 || !text.Any(char.IsWhiteSpace))
            {
                split.Add(segment);
                continue;
            }

            var start = 0;
            var left = segment.Left;
            var did = false;
            // Character positions are estimated by assuming equal character widths. For each cut,
            // the nearest word start is chosen, and it must lie within 0.75 line heights or 18% of
            // the segment width. Example: a 200-wide segment at left 0 with 20 characters places
            // index 10 at x = 100.
            var maxDistance = Math.Max(lineH * 0.75f, segment.Width * 0.18f);
            foreach (var x in xs)
            {
                var gap = -1;
                var distance = float.MaxValue;
                var boundaryX = x;
                for (var index = start + 1; index < text.Length; index++)
                {
                    if (!char.IsWhiteSpace(text[index - 1]) || char.IsWhiteSpace(text[index]))
                        continue;

                    var candidateX = segment.Left + segment.Width * index / text.Length;
                    var candidateDistance = Math.Abs(candidateX - x);
                    if (candidateDistance < distance)
                    {
                        gap = index;
                        distance = candidateDistance;
                        boundaryX = candidateX;
                    }
                }

                if (gap < 0 || distance > maxDistance)
                    continue;
                var head = text[start..gap].Trim();
                if (head.Length == 0)
                    continue;
                // Each head piece ends at the estimated boundary, and the next piece starts there.
                // Every other field is carried over by the with expression.
                split.Add(segment with { Text = head, Left = left, Right = boundaryX });
                start = gap;
                left = boundaryX;
                did = true;
            }

            var tail = text[start..].Trim();
            // If no cut found a boundary, the original segment is kept unchanged.
            if (!did)
                split.Add(segment);
            else if (tail.Length > 0)
                split.Add(segment with { Text = tail, Left = left });
        }

        return split;
    }

    /// <summary>
    /// Builds a per-unit coverage count across the table width. A unit counts as empty when at most
    /// 15% of the rows (rounded down) cover it. Empty runs that touch neither edge and are at least
    /// 0.6 line heights wide (and at least 3 units) give a cut at their middle. Example: 10 rows
    /// tolerate one covering segment, and lineH 20 needs a run of 12.
    /// </summary>
    private static List<float> GapCuts(List<OcrSegment> segs, float left, float right, int rowCount, float lineH)
    {
        var cuts = new List<float>();
        var width = (int)Math.Ceiling(right - left) + 1;
        if (width <= 1)
            return cuts;

        var coverage = new int[width];
        foreach (var s in segs)
        {
            var from = Math.Clamp((int)(s.Left - left), 0, width - 1);
            var to = Math.Clamp((int)(s.Right - left), 0, width - 1);
            for (var x = from; x <= to; x++)
                coverage[x]++;
        }

        // 留白至少要有六成行高才算列间隔
        var minSize = Math.Max(3, (int)(lineH * 0.6f));
        var tolerance = (int)Math.Floor(rowCount * 0.15);
        var runStart = -1;
        for (var i = 0; i < width; i++)
        {
            var empty = coverage[i] <= tolerance;
            if (empty && runStart < 0)
                runStart = i;
            if ((!empty || i == width - 1) && runStart >= 0)
            {
                // A run that reaches the last unit includes it. Runs touching either edge are
                // borders, not gutters, and are skipped.
                var end = empty ? i : i - 1;
                if (runStart > 0 && end < width - 1 && end - runStart + 1 >= minSize)
                    cuts.Add(left + (runStart + end) / 2f);
                runStart = -1;
            }
        }

        return cuts;
    }

    /// <summary>
    /// 根据多行共有的文字边界推断列间隔；
    /// 只产生留白切分，不持久化“某个文档中的第N列都是X”这类模板规则。
    /// </summary>
    private static List<float> InferColumnCuts(List<List<OcrSegment>> rows, float lineH)
    {
        if (rows.Count < 2)
            return new List<float>();

        // Candidate cuts are the midpoints of gaps of at least 6 units or 0.35 line heights
        // between neighboring segments in each row.
        var minGap = Math.Max(6f, lineH * 0.35f);
        var tolerance = Math.Max(8f, lineH * 0.75f);
        var candidates = new List<(float X, int Row)>();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex].OrderBy(s => s.Left).ToList();
            for (var i = 0; i + 1 < row.Count; i++)
            {
                var left = row[i];
                var right = row[i + 1];
                if (right.Left - left.Right >= minGap)
                    candidates.Add(((left.Right + right.Left) / 2, rowIndex));
            }
        }

        var clusters = new List<List<(float X, int Row)>>();
        // Each candidate joins the nearest cluster whose mean lies within tolerance (8 units or
        // 0.75 line heights), or else starts a new cluster.
        foreach (var candidate in candidates.OrderBy(c => c.X))
        {
            List<(float X, int Row)>? best = null;
            var bestDistance = float.MaxValue;
            foreach (var cluster in clusters)
            {
                var center = cluster.Average(c => c.X);
                var distance = Math.Abs(candidate.X - center);
                if (distance <= tolerance
                    && distance < bestDistance)
                {
                    best = cluster;
                    bestDistance = distance;
                }
            }

            if (best == null)
                clusters.Add(new List<(float X, int Row)> { candidate });
            else
                best.Add(candidate);
        }

        // A cluster must appear in at least 20% of the rows, and in no fewer than two distinct
        // rows; for example, 12 rows need 3. Its cut is the upper median of the per-row averaged
        // positions.
        var requiredRows = Math.Max(2, (int)Math.Ceiling(rows.Count * 0.2));
        return clusters
            .Where(cluster => cluster.Select(c => c.Row).Distinct().Count() >= requiredRows)
            .Select(cluster => cluster
                .GroupBy(c => c.Row)
                .Select(row => row.Average(c => c.X))
                .OrderBy(x => x)
                .ElementAt(cluster.Select(c => c.Row).Distinct().Count() / 2))
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>去掉贴近左右边缘的列线，并把与簇首相距过近的列线合并成平均位置。</summary>
    private static List<float> MergeColumnCuts(IEnumerable<float> cuts, float left, float right, float lineH)
    {
        var edgeTolerance = Math.Max(4f, lineH * 0.4f);
        var mergeGap = Math.Max(4f, lineH * 0.35f);
        var filtered = cuts
            .Where(x => x > left + edgeTolerance && x < right - edgeTolerance)
            .OrderBy(x => x)
            .ToList();

        var merged = new List<float>();
        var start = 0;
        while (start < filtered.Count)
        {
            var end = start + 1;
            var cluster = new List<float> { filtered[start] };
            var first = filtered[start];
            // A cluster grows while values stay within mergeGap of its first value, not its last.
            // Example: lineH 20 gives mergeGap 7, so cuts 100, 105 and 109 give [100, 105],
            // averaged to 102.5, and [109].
            while (end < filtered.Count && filtered[end] - first <= mergeGap)
            {
                cluster.Add(filtered[end]);
                end++;
            }
            merged.Add(cluster.Average());
            start = end;
        }

        return merged;
    }

    /// <summary>
    /// 未归属任何区域的文本片段按相邻关系聚成块，再按顶边插入块列表。
    /// </summary>
    private static void InsertOrphans(List<OcrBlock> blocks, List<OcrSegment> orphans)
    {
        if (orphans.Count == 0)
            return;

        var clusters = new List<List<OcrSegment>>();
        var boxes = new List<(float Left, float Top, float Right, float Bottom)>();
        var lineH = MedianHeight(orphans);
        var tallClusters = new List<bool>();
        foreach (var segment in orphans.OrderBy(x => x.Top).ThenBy(x => x.Left))
        {
            // A segment joins the first cluster whose box it touches within a margin: 0.8 of the
            // segment's height vertically and one height horizontally, with the margin at least 4.
            // Segments taller than five median heights never join a cluster, and nothing joins
            // theirs.
            var margin = Math.Max(4, segment.Height);
            var tooTall = segment.Height > lineH * 5;
            var owner = -1;
            for (var i = 0; i < clusters.Count; i++)
            {
                if (tooTall || tallClusters[i])
                    continue;
                var box = boxes[i];
                var vertical = segment.Top <= box.Bottom + margin * 0.8f && segment.Bottom >= box.Top - margin * 0.8f;
                var horizontal = segment.Left <= box.Right + margin && segment.Right >= box.Left - margin;
                // 独立的冒号常与前面的标签隔着大段留白，放宽横向距离
                if (!horizontal && segment.Text.Trim() == ":" && segment.Left <= box.Right + margin * 15)
                    horizontal = true;
                if (vertical && horizontal)
                {
                    owner = i;
                    break;
                }
            }

            if (owner < 0)
            {
                clusters.Add(new List<OcrSegment> { segment });
                tallClusters.Add(tooTall);
                boxes.Add((segment.Left, segment.Top, segment.Right, segment.Bottom));
                continue;
            }

            clusters[owner].Add(segment);
            var box2 = boxes[owner];
            boxes[owner] = (Math.Min(box2.Left, segment.Left), Math.Min(box2.Top, segment.Top), Math.Max(box2.Right, segment.Right), Math.Max(box2.Bottom, segment.Bottom));
        }

        // Each cluster gets its own line height and reading columns. A single column containing
        // side-by-side cells is emitted as several blocks, each inserted by its top edge.
        for (var i = 0; i < clusters.Count; i++)
        {
            var cluster = clusters[i];
            var cLineH = MedianHeight(cluster);
            var columns = BuildReadingColumns(cluster, cLineH);
            var rows = columns.SelectMany(c => c).ToList();
            var lines = rows.Select(JoinRow).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0)
                continue;

            var box = boxes[i];

            if (columns.Count == 1)
            {
                var groups = SplitColumnGroups(rows, cLineH);
                if (HasColumnBands(groups))
                {
                    var splitBlocks = new List<OcrBlock>();
                    EmitGroups(splitBlocks, groups, OcrBlockKind.Text, OrphanLabel, true, cLineH);
                    foreach (var split in splitBlocks.OrderBy(x => x.Top).ThenBy(x => x.Left))
                    {
                        // Inserts before the first block with a lower top edge, counting blocks
                        // inserted earlier. A block with an equal top goes after the existing
                        // ones.
                        var index = blocks.FindIndex(b => b.Top > split.Top);
                        blocks.Insert(index < 0 ? blocks.Count : index, split);
                    }
                    continue;
                }
            }

            var block = new OcrBlock
            {
                Kind = OcrBlockKind.Text,
                Label = OrphanLabel,
                Left = box.Left,
                Top = box.Top,
                Right = box.Right,
                Bottom = box.Bottom,
                Text = BuildParagraph(columns, true),
                Lines = lines,
                LineHeight = cLineH,
                LinePitch = LinePitch(rows),
                Align = DetectAlign(rows, cLineH),
                Pieces = ToPieces(rows),
            };

            // 插在第一个顶边更低的块之前
            var index2 = blocks.FindIndex(b => b.Top > box.Top);
            if (index2 < 0)
                index2 = blocks.Count;
            blocks.Insert(index2, block);
        }
    }

    /// <summary>
    /// 旋转的文本片段（竖排侧边栏等）按列聚类成竖排块，每列一行。
    /// </summary>
    private static void InsertVertical(List<OcrBlock> blocks, List<OcrSegment> vertical)
    {
        if (vertical.Count == 0)
            return;

        var clusters = new List<List<OcrSegment>>();
        var boxes = new List<(float Left, float Top, float Right, float Bottom)>();
        // Segments sorted by left join a cluster with the same rotation sign whose box they touch
        // within 0.8 of their width horizontally and one width vertically, with the margin at
        // least 4.
        foreach (var segment in vertical.OrderBy(x => x.Left).ThenBy(x => x.Top))
        {
            var margin = Math.Max(4, segment.Width);
            var owner = -1;
            for (var i = 0; i < clusters.Count; i++)
            {
                if (Math.Sign(clusters[i][0].Rotation) != Math.Sign(segment.Rotation))
                    continue;
                var box = boxes[i];
                var horizontal = segment.Left <= box.Right + margin * 0.8f && segment.Right >= box.Left - margin * 0.8f;
                var alongColumn = segment.Top <= box.Bottom + margin && segment.Bottom >= box.Top - margin;
                if (horizontal && alongColumn)
                {
                    owner = i;
                    break;
                }
            }

            if (owner < 0)
            {
                clusters.Add(new List<OcrSegment> { segment });
                boxes.Add((segment.Left, segment.Top, segment.Right, segment.Bottom));
                continue;
            }

            clusters[owner].Add(segment);
            var box2 = boxes[owner];
            boxes[owner] = (Math.Min(box2.Left, segment.Left), Math.Min(box2.Top, segment.Top), Math.Max(box2.Right, segment.Right), Math.Max(box2.Bottom, segment.Bottom));
        }

        for (var i = 0; i < clusters.Count; i++)
        {
            var cluster = clusters[i];
            var counterClockwise = cluster[0].Rotation < 0;
            var columns = new List<List<OcrSegment>>();
            // Within a cluster, a segment joins the first column whose horizontal extent overlaps
            // it by at least half of the narrower width.
            foreach (var segment in cluster.OrderBy(x => x.Left))
            {
                var column = columns.FirstOrDefault(c =>
                {
                    var left = c.Min(x => x.Left);
                    var right = c.Max(x => x.Right);
                    return Math.Min(right, segment.Right) - Math.Max(left, segment.Left) >= Math.Min(right - left, segment.Width) * 0.5f;
                });
                if (column != null)
                    column.Add(segment);
                else
                    columns.Add(new List<OcrSegment> { segment });
            }

            // Negative rotation reads the columns left to right and each column from bottom to
            // top. Otherwise the columns run right to left and each reads from top to bottom.
            var orderedColumns = counterClockwise
                ? columns.OrderBy(c => c.Min(x => x.Left)).ToList()
                : columns.OrderByDescending(c => c.Min(x => x.Left)).ToList();
            var lines = new List<string>();
            var pieces = new List<OcrTextPiece>();
            var centers = new List<float>();
            foreach (var column in orderedColumns)
            {
                var ordered = counterClockwise
                    ? column.OrderByDescending(x => x.Bottom).ToList()
                    : column.OrderBy(x => x.Top).ToList();
                var text = string.Join(" ", ordered.Select(x => x.Text.Trim()).Where(t => t.Length > 0));
                if (text.Length == 0)
                    continue;

                lines.Add(text);
                centers.Add((column.Min(x => x.Left) + column.Max(x => x.Right)) / 2);
                foreach (var segment in ordered)
                {
                    var piece = segment.Text.Trim();
                    if (piece.Length == 0)
                        continue;

                    // A piece's Row is the index of its output line, which is its column.
                    pieces.Add(new OcrTextPiece
                    {
                        Text = piece,
                        Left = segment.Left,
                        Top = segment.Top,
                        Right = segment.Right,
                        Bottom = segment.Bottom,
                        Row = lines.Count - 1,
                        Col = -1,
                        Score = segment.Score,
                        Rotation = segment.Rotation,
                    });
                }
            }

            if (lines.Count == 0)
                continue;

            // For rotated text the box width plays the role of line height. LinePitch is the
            // average distance between column centers.
            var heights = cluster.Select(x => x.Width).Where(v => v > 0).OrderBy(v => v).ToList();
            var box = boxes[i];
            var block = new OcrBlock
            {
                Kind = OcrBlockKind.Text,
                Label = VerticalLabel,
                Left = box.Left,
                Top = box.Top,
                Right = box.Right,
                Bottom = box.Bottom,
                Text = string.Join("\n", lines),
                Lines = lines,
                LineHeight = heights.Count > 0 ? heights[heights.Count / 2] : 0,
                LinePitch = centers.Count > 1 ? Math.Abs(centers[^1] - centers[0]) / (centers.Count - 1) : 0,
                Align = 0,
                Pieces = pieces,
            };

            // 插在第一个顶边更低的块之前，避免排序把它甩到页尾
            var index = blocks.FindIndex(b => b.Top > box.Top);
            if (index < 0)
                index = blocks.Count;
            blocks.Insert(index, block);
        }
    }
}
