/*
 * Turns RapidOcrNet text blocks and a page raster (PixelView) into text segments and layout
 * regions. ReadSegments makes axis-aligned segments from OCR blocks, cutting lines at wide word
 * gaps through SplitAtWideGaps, and RemoveDuplicateSegments drops heavily overlapping repeats.
 * Raster scans then refine the region list. ExpandSealRegions grows "seal" boxes over connected
 * ink. AddRuledTables finds ruled grids and places them in reading order through InsertRegions.
 * GraphicRegion builds an "image" box together with its nearby short labels. The other helpers
 * sample box fill and stroke colors, measure frame bands at page edges and encode frame rings as
 * PNG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;
using RapidOcrNet;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{

    /// <summary>
    /// Works on a coarse grid of block-sized cells. Each non-background region labelled "seal"
    /// (case-insensitive) is replaced by a copy grown to cover the ink connected to it. Every other
    /// region keeps its position in the list unchanged.
    /// </summary>
    private static List<LayoutRegion> ExpandSealRegions(
        PixelView pv, List<OcrSegment> segments, List<LayoutRegion> regions)
    {
        var w = pv.W;
        var h = pv.H;
        if (w < 200 || h < 200)
            return regions;
        // Cell size in pixels, at least 2. For example, a 3000x2000 page gives block 4 and a
        // 750x500 grid.
        int block = Math.Max(2, Math.Min(w, h) / 500);
        var bw = w / block;
        var bh = h / block;

        // A copy is made so the caller's list is not modified; grown seals replace entries in the
        // copy.
        var result = new List<LayoutRegion>(regions);
        for (var i = 0; i < result.Count; i++)
        {
            var r = result[i];
            if (r.Background || !string.Equals(r.Label, "seal", StringComparison.OrdinalIgnoreCase))
                continue;

            // Окно поиска: корпус плюс полшага с каждой стороны.
            int ql = Math.Max(0, (int)((r.Left - (r.Right - r.Left) * 0.5f) / block));
            // The window in cells is clamped to the grid. For example, with block 4 a seal
            // spanning x 100..300 gives ql = (100-100)/4 = 0 and qr = (300+100)/4 = 100.
            int qr = Math.Min(bw - 1, (int)((r.Right + (r.Right - r.Left) * 0.5f) / block));
            int qt = Math.Max(0, (int)((r.Top - (r.Bottom - r.Top) * 0.5f) / block));
            int qb = Math.Min(bh - 1, (int)((r.Bottom + (r.Bottom - r.Top) * 0.5f) / block));

            // Чернила: пиксели темнее 200 или цветные; строки текста,
            // центр которых вне корпуса, из маски стираются
            var ink = new bool[bw * bh];
            // Only one pixel per cell, its top-left corner, is sampled. Cells outside the window
            // stay false, so the flood fill below cannot leave the window.
            for (var by = qt; by <= qb; by++)
                for (var bx = ql; bx <= qr; bx++)
                {
                    var c = pv.Get(bx * block, by * block);
                    ink[by * bw + bx] = Luma(c) < 200 || Chroma(c) >= RuleThreshold;
                }
            // Seal text whose centre lies inside the box stays as ink. Other text boxes are
            // cleared with a one-cell margin so nearby lines cannot join the seal.
            foreach (var s in segments)
            {
                var scx = (s.Left + s.Right) / 2f;
                var scy = (s.Top + s.Bottom) / 2f;
                if (scx >= r.Left && scx <= r.Right && scy >= r.Top && scy <= r.Bottom)
                    continue;
                int bx0 = Math.Max(0, (int)(s.Left / block) - 1), bx1 = Math.Min(bw - 1, (int)(s.Right / block) + 1);
                int by0 = Math.Max(0, (int)(s.Top / block) - 1), by1 = Math.Min(bh - 1, (int)(s.Bottom / block) + 1);
                for (var by = by0; by <= by1; by++)
                    for (var bx = bx0; bx <= bx1; bx++)
                        ink[by * bw + bx] = false;
            }

            // Связный сегмент чернил, который касается корпуса, и есть печать
            var seen = new bool[ink.Length];
            var stack = new Stack<int>();
            // The bounds start at the seal box, so the result can only grow. Every ink cell inside
            // both the box and the window seeds the fill.
            int minX = (int)(r.Left / block), minY = (int)(r.Top / block);
            int maxX = (int)(r.Right / block), maxY = (int)(r.Bottom / block);
            for (var cy = Math.Max(qt, minY); cy <= Math.Min(qb, maxY); cy++)
                for (var cx = Math.Max(ql, minX); cx <= Math.Min(qr, maxX); cx++)
                {
                    var idx = cy * bw + cx;
                    if (ink[idx] && !seen[idx])
                    {
                        seen[idx] = true;
                        stack.Push(idx);
                    }
                }
            // 4-connected flood fill on an explicit stack. A cell is marked seen when pushed, so
            // each cell is pushed at most once. Popped cells widen the bounds.
            while (stack.Count > 0)
            {
                var idx = stack.Pop();
                var bx = idx % bw;
                var by = idx / bw;
                if (bx < minX)
                    minX = bx;
                if (bx > maxX)
                    maxX = bx;
                if (by < minY)
                    minY = by;
                if (by > maxY)
                    maxY = by;
                // The bx and by edge checks stop the index arithmetic from wrapping onto the
                // neighbouring row or leaving the array.
                if (bx > 0 && ink[idx - 1] && !seen[idx - 1])
                {
                    seen[idx - 1] = true;
                    stack.Push(idx - 1);
                }
                if (bx < bw - 1 && ink[idx + 1] && !seen[idx + 1])
                {
                    seen[idx + 1] = true;
                    stack.Push(idx + 1);
                }
                if (by > 0 && ink[idx - bw] && !seen[idx - bw])
                {
                    seen[idx - bw] = true;
                    stack.Push(idx - bw);
                }
                if (by < bh - 1 && ink[idx + bw] && !seen[idx + bw])
                {
                    seen[idx + bw] = true;
                    stack.Push(idx + bw);
                }
            }

            // Cell bounds are converted back to pixels. maxX + 1 covers the whole last cell, and
            // Min/Max with the old box keeps it from shrinking.
            var nl = Math.Min(r.Left, minX * block);
            var nt = Math.Min(r.Top, minY * block);
            var nr = Math.Max(r.Right, (maxX + 1) * block);
            var nb = Math.Max(r.Bottom, (maxY + 1) * block);
            // Growth beyond 2.5 times the original area is discarded. For example, a 100x100 seal
            // grown to 200x150 (30000 > 25000) keeps its old box.
            if ((nr - nl) * (nb - nt) > r.Area * 2.5f)
                continue;
            // Only the bounds change; label, score, order, background, fill and stroke are copied.
            result[i] = new LayoutRegion
            {
                Label = r.Label, Score = r.Score, Order = r.Order,
                Background = r.Background,
                Left = nl, Top = nt, Right = nr, Bottom = nb,
                Fill = r.Fill, Stroke = r.Stroke
            };
        }
        return result;
    }

    /// <summary>
    /// Returns an "image" region for the given box with score 0.5, or null. lineH is the largest
    /// horizontal distance at which a short label still joins the box.
    /// </summary>
    private static LayoutRegion? GraphicRegion(List<OcrSegment> segments, List<LayoutRegion> regions,
        float left, float top, float right, float bottom, float lineH)
    {
        var area = (right - left) * (bottom - top);
        // Область, которую почти целиком занимает одна строка текста, графикой не считается
        foreach (var s in segments)
        {
            // Null if a single segment overlaps at least 60% of the box area.
            var ox = Math.Min(s.Right, right) - Math.Max(s.Left, left);
            var oy = Math.Min(s.Bottom, bottom) - Math.Max(s.Top, top);
            if (ox > 0 && oy > 0 && ox * oy >= area * 0.6f)
                return null;
        }

        var box = new LayoutRegion { Label = "image", Left = left, Top = top, Right = right, Bottom = bottom };
        // Null if a non-background image-label or table region overlaps the box by more than 30%
        // of the smaller of the two areas.
        if (regions.Any(r => !r.Background &&
                             (ImageLabels.Contains(r.Label) || string.Equals(r.Label, "table", StringComparison.OrdinalIgnoreCase)) &&
                             OverlapArea(r, box) > Math.Min(r.Area, area) * 0.3f))
            return null;

        // Подписи графика: короткие сегменты на одной высоте с полем и не дальше
        // строки от него; слишком низкие по сравнению с полем не берутся
        float l2 = left, t2 = top, r2 = right, b2 = bottom;
        var h0 = bottom - top;
        foreach (var s in segments)
        {
            // A label has at most 8 trimmed characters and is at least a quarter of the box
            // height. For example, a box 100 tall accepts a 30-tall "Q1" but not a 20-tall one.
            if (s.Text.Trim().Length > 8 || s.Height < h0 * 0.25f)
                continue;
            // At least half of the label's height must lie within the box's vertical span.
            var overlapY = Math.Min(s.Bottom, bottom) - Math.Max(s.Top, top);
            if (overlapY < s.Height * 0.5f)
                continue;
            // Horizontal distance to the box; zero when the segment overlaps it horizontally.
            var dx = s.Left > right ? s.Left - right : left > s.Right ? left - s.Right : 0f;
            if (dx > lineH)
                continue;
            // The box takes in the whole label, so its top and bottom may also move past the
            // original box.
            l2 = Math.Min(l2, s.Left);
            t2 = Math.Min(t2, s.Top);
            r2 = Math.Max(r2, s.Right);
            b2 = Math.Max(b2, s.Bottom);
        }
        return new LayoutRegion { Label = "image", Score = 0.5f, Left = l2, Top = t2, Right = r2, Bottom = b2 };
    }

    // Цвет наполнения замкнутого прямоугольника: медиана между внутренними точками
    private static (SKColor color, bool uniform) BoxFillColor(PixelView pv, bool[] fill, int gw,
        int step, int minX, int minY, int maxX, int maxY)
    {
        // fill is a grid gw cells wide, and each cell covers step pixels. Only interior cells
        // flagged in fill are sampled. The stride keeps about 4000 samples: a 200x200-cell box
        // gives sqrt(40000/4000) = 3.
        var sample = new List<SKColor>();
        var stride = Math.Max(1, (int)Math.Sqrt((maxX - minX + 1) * (maxY - minY + 1) / 4000.0));
        for (var y = minY + 1; y < maxY; y += stride)
        for (var x = minX + 1; x < maxX; x += stride)
            if (fill[y * gw + x])
                sample.Add(pv.Get(x * step, y * step));
        // Fewer than 10 samples gives white, reported as not uniform.
        if (sample.Count < 10)
            return (SKColors.White, false);
        var med = MedianColor(sample);
        // Uniform means at least 85% of the samples lie within RuleThreshold of the median.
        var near = sample.Count(c => ColorDistance(c, med) < RuleThreshold);
        return (med, near >= sample.Count * 0.85);
    }

    // Цвет обводки: медиана точек на контуре; обводка, близкая к заливке, не учитывается
    private static uint BoxStrokeColor(PixelView pv, int step, int minX, int minY, int maxX, int maxY, SKColor fill)
    {
        // Samples every cell on all four edges of the box; corner cells are counted twice.
        var sample = new List<SKColor>();
        for (var x = minX; x <= maxX; x++)
        {
            sample.Add(pv.Get(x * step, minY * step));
            sample.Add(pv.Get(x * step, maxY * step));
        }
        for (var y = minY; y <= maxY; y++)
        {
            sample.Add(pv.Get(minX * step, y * step));
            sample.Add(pv.Get(maxX * step, y * step));
        }
        var stroke = MedianColor(sample);
        // A stroke within 45 of the fill is treated as no stroke and returns 0.
        if (ColorDistance(stroke, fill) < 45)
            return 0x00000000;
        // Opaque ARGB 0xFFRRGGBB. For example, RGB 200,10,10 gives 0xFFC80A0A.
        return 0xFF000000u | ((uint)stroke.Red << 16) | ((uint)stroke.Green << 8) | stroke.Blue;
    }

    // Таблицы по линиям разметки. Линия снимается с растра: строка или столбец
    // темных пикселей длиннее типичной строки текста. Пиксели своих сегментов
    // текста стираются, чтобы жирный текст не склеил строки в блоки, и только потом
    // ищутся связные фигуры. Фигура с сеткой и двумя или больше сегментами внутри
    // становится "table"; рамка без таких сегментов пропускается
    private static List<LayoutRegion> AddRuledTables(
        PixelView pv, List<OcrSegment> segments, List<LayoutRegion> regions)
    {
        // Works at full pixel resolution. New tables are only added; existing regions are never
        // changed or removed.
        var w = pv.W;
        var h = pv.H;
        if (w < 200 || h < 200 || segments.Count == 0)
            return regions;

        // Thresholds scale with text height. lineH 20 gives minLine 60, minGrid 24 and maxThick 5;
        // very small text clamps to 40, 20 and 3.
        var lineH = Math.Max(10, MedianSegmentHeight(segments));
        var minLine = (int)Math.Max(40, lineH * 3);
        var minGrid = (int)Math.Max(20, lineH * 1.2f);
        var maxThick = Math.Max(3, (int)(lineH * 0.25f));

        // Segment boxes shrunk by 2 px on each side are masked, so ruling lines that touch a text
        // box survive. The clamps keep each fill length non-negative.
        var textMask = new bool[w * h];
        foreach (var s in segments)
        {
            var x0 = Math.Clamp((int)s.Left + 2, 0, w);
            var x1 = Math.Clamp((int)s.Right - 2, x0, w);
            var y0 = Math.Clamp((int)s.Top + 2, 0, h);
            var y1 = Math.Clamp((int)s.Bottom - 2, y0, h);
            for (var y = y0; y < y1; y++)
                Array.Fill(textMask, true, y * w + x0, x1 - x0);
        }

        // A pixel counts as line ink if it is unmasked and either darker than luma 190, or
        // coloured (chroma at least 35) with luma below 230.
        bool Dark(int i)
        {
            if (textMask[i])
                return false;
            var c = pv.Px[i];
            var luma = Luma(c);
            return luma < 190 || (Chroma(c) >= 35 && luma < 230);
        }

        // Horizontal runs of at least minLine dark pixels are marked. Going to x == w flushes a
        // run that touches the right edge.
        var line = new bool[w * h];
        for (var y = 0; y < h; y++)
        {
            int run = 0;
            for (var x = 0; x <= w; x++)
            {
                if (x < w && Dark(y * w + x))
                    run++;
                else
                {
                    if (run >= minLine)
                        Array.Fill(line, true, y * w + x - run, run);
                    run = 0;
                }
            }
        }
        // Vertical runs use the shorter minGrid threshold, because cell heights can be close to
        // one text line.
        for (var x = 0; x < w; x++)
        {
            int run = 0;
            for (var y = 0; y <= h; y++)
            {
                if (y < h && Dark(y * w + x))
                    run++;
                else
                {
                    if (run >= minGrid)
                        for (var r = y - run; r < y; r++)
                            line[r * w + x] = true;
                    run = 0;
                }
            }
        }

        // 8-connected components of line pixels, each giving a bounding box and a pixel count.
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        var added = new List<LayoutRegion>();
        var imageArea = (float)w * h;
        for (var start = 0; start < line.Length; start++)
        {
            if (!line[start] || seen[start])
                continue;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            var pixels = 0;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var idx = stack.Pop();
                var x = idx % w;
                var y = idx / w;
                pixels++;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= w || ny >= h)
                        continue;
                    var ni = ny * w + nx;
                    if (line[ni] && !seen[ni])
                    {
                        seen[ni] = true;
                        stack.Push(ni);
                    }
                }
            }

            var bw = maxX - minX + 1;
            var bh = maxY - minY + 1;
            // Rejects shapes narrower than minLine or shorter than 1.5 minGrid. Also rejects boxes
            // above 70% of the page and shapes whose pixels fill more than half their box.
            if (bw < minLine || bh < minGrid * 1.5f)
                continue;
            var bArea = (float)bw * bh;
            if (bArea > imageArea * 0.7f || pixels > bArea * 0.5f)
                continue;
            // A grid needs at least 3 rows and 2 columns of lines, or 2 rows and 3 columns. A
            // plain rectangle has 2 and 2 and is rejected.
            var (lines, cols) = CountGridLines(line, w, minX, minY, maxX, maxY, maxThick);
            if (!((lines >= 3 && cols >= 2) || (lines >= 2 && cols >= 3)))
                continue;

            var region = new LayoutRegion
            {
                Label = "table", Score = 0.5f,
                Left = minX, Top = minY, Right = maxX + 1, Bottom = maxY + 1
            };
            // At least two segment centres must lie strictly inside the shape.
            if (segments.Count(s => s.CenterX > minX && s.CenterX < maxX &&
                (s.Top + s.Bottom) / 2 > minY && (s.Top + s.Bottom) / 2 < maxY) < 2)
                continue;
            // Overlap is checked only against the incoming regions, using the same
            // 30%-of-smaller-area rule as GraphicRegion.
            if (regions.Any(r => !r.Background &&
                (string.Equals(r.Label, "table", StringComparison.OrdinalIgnoreCase) ||
                 ImageLabels.Contains(r.Label)) &&
                OverlapArea(r, region) > Math.Min(r.Area, region.Area) * 0.3f))
                continue;
            added.Add(region);
        }

        return InsertRegions(regions, added);
    }

    // Линии сетки: строки и столбцы фигуры, занятые линией хотя бы наполовину.
    // Соседние такие строки ближе maxThick друг к другу считаются одной линией
    private static (int lines, int cols) CountGridLines(bool[] line, int w,
        int minX, int minY, int maxX, int maxY, int maxThick)
    {
        // A row counts when line pixels cover at least half the box width. Counted rows no more
        // than maxThick after the previous counted row merge into one line. With maxThick 3, rows
        // 10, 11, 13 and 40 give 2 lines.
        int bw = maxX - minX + 1, bh = maxY - minY + 1;
        var lines = 0;
        // -100 makes the first qualifying row or column always start a new line.
        var end = -100;
        for (var y = minY; y <= maxY; y++)
        {
            var run = 0;
            for (var x = minX; x <= maxX; x++)
                if (line[y * w + x])
                    run++;
            if (run < bw * 0.5f)
                continue;
            if (y - end > maxThick)
                lines++;
            end = y;
        }
        var cols = 0;
        end = -100;
        for (var x = minX; x <= maxX; x++)
        {
            var run = 0;
            for (var y = minY; y <= maxY; y++)
                if (line[y * w + x])
                    run++;
            if (run < bh * 0.5f)
                continue;
            if (x - end > maxThick)
                cols++;
            end = x;
        }
        return (lines, cols);
    }

    // Новая область встает в порядке чтения сразу после областей, лежащих выше нее
    private static List<LayoutRegion> InsertRegions(List<LayoutRegion> regions, List<LayoutRegion> added)
    {
        // With nothing added, the same list instance is returned.
        if (added.Count == 0)
            return regions;
        // Порядок для новых областей вычисляется, только если он задан у всех областей
        var allOrdered = regions.Count > 0 && regions.All(r => r.Order >= 0);
        var result = new List<LayoutRegion>(regions);
        foreach (var t in added)
        {
            var order = -1f;
            if (allOrdered)
            {
                // Regions above are those whose vertical centre lies above the new top. For
                // example, with orders 0, 1 and 2, where 0 and 1 are above, the new order is 1.5;
                // with none above it is min - 0.5. Only the original regions are compared, so
                // several new regions can share an order.
                var above = regions.Where(r => (r.Top + r.Bottom) / 2 < t.Top).ToList();
                order = above.Count > 0
                    ? above.Max(r => r.Order) + 0.5f
                    : regions.Min(r => r.Order) - 0.5f;
            }
            result.Add(new LayoutRegion
            {
                Label = t.Label, Score = t.Score,
                Left = t.Left, Top = t.Top, Right = t.Right, Bottom = t.Bottom,
                Order = order, Fill = t.Fill, Stroke = t.Stroke
            });
        }
        return result;
    }

    private static float OverlapArea(LayoutRegion a, LayoutRegion b)
    {
        // Area of the intersection; 0 when the boxes only touch or are apart.
        var w = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        var h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        return w > 0 && h > 0 ? w * h : 0;
    }

    private static bool IsEdgeReading(OcrSegment s, int w, int h, int side)
    {
        // Side 0 is top, 1 bottom, 2 left, and any other value right. Horizontal readings must lie
        // in the edge fifth, be at least 3 times wider than tall and cover at least a quarter of
        // the page width. Vertical readings must be 3 times taller than wide and at least 10% of
        // the page height. For example, with w = 1000, side 2 needs Right <= 200.
        var (sw, sh) = (s.Width, s.Height);
        return side switch
        {
            0 => s.Bottom <= h / 5f && sw >= sh * 3 && sw >= w * 0.25f, // гриф сверху
            1 => s.Top >= h - h / 5f && sw >= sh * 3 && sw >= w * 0.25f, // нижний колонтитул
            2 => s.Right <= w / 5f && sh >= sw * 3 && sh >= h * 0.1f, // подпись слева
            _ => s.Left >= w - w / 5f && sh >= sw * 3 && sh >= h * 0.1f // правая подпись
        };
    }

    // Стереть прямоугольник в маске с запасом в два пикселя с каждой стороны
    private static void ClearRect(bool[] mask, int w, int h, float left, float top, float right, float bottom)
    {
        // The mask is row-major with width w. Floor and ceiling plus 2 px cover fractional edges.
        // Each end is clamped to at least its start, so the length is never negative.
        var x0 = Math.Clamp((int)Math.Floor(left) - 2, 0, w);
        var x1 = Math.Clamp((int)Math.Ceiling(right) + 2, x0, w);
        var y0 = Math.Clamp((int)Math.Floor(top) - 2, 0, h);
        var y1 = Math.Clamp((int)Math.Ceiling(bottom) + 2, y0, h);
        for (var y = y0; y < y1; y++)
            Array.Clear(mask, y * w + x0, x1 - x0);
    }

    // PNG только с пикселями кольца рамки между внешним и внутренним прямоугольником.
    // Пиксели внутри дыр и светлый бесцветный фон остаются прозрачными.
    // ring задан в координатах растра.
    private static byte[]? EncodeFrame(SKColor[] px, int w, int h, FrameRing ring, List<OcrBlock>? holes = null)
    {
        // Пиксель внутри одной из дыр
        bool InHole(int x, int y) => holes != null &&
            holes.Any(m => x >= m.Left && x < m.Right && y >= m.Top && y < m.Bottom);
        // A full-page buffer whose unwritten pixels keep the default, fully transparent colour;
        // only rows of the outer rectangle are visited.
        var buf = new SKColor[w * h];
        for (var y = ring.OutT; y < ring.OutB; y++)
        {
            // A pixel is kept when it lies outside the inner rectangle, either by row or by
            // column, and outside every hole.
            bool inRing = y >= ring.InT && y < ring.InB;
            var row = y * w;
            for (var x = ring.OutL; x < ring.OutR; x++)
                if ((!inRing || x < ring.InL || x >= ring.InR) && !InHole(x, y))
                {
                    // Светлый бесцветный пиксель считается фоном и не пишется
                    var c = px[row + x];
                    // Skips near-white pixels: luma above 240 together with chroma below 20.
                    if (Luma(c) <= 240 || Chroma(c) >= 20)
                        buf[row + x] = c;
                }
        }
        // Unpremul stores the colours as read. A failed encode gives a null result.
        using var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        bmp.Pixels = buf;
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }

    // Полоса рамки у края side: начинается с первой полосы с плотностью чернил
    // от 35%, кончается, когда плотность ниже 8% держится дольше допустимого
    // зазора. Полоса шире трех четвертей края рамкой не считается.
    private static (int start, int end)? FrameBand(bool[] ink, int w, int h, int side)
    {
        // stripes is the pixel count along the edge, and stripeWidth is how many rows or columns,
        // a fifth of the page, are scanned inward. Only the middle 70% of the edge (lo..hi) is
        // counted. For example, w = 1000 on side 2 scans 200 columns and gives maxGap max(3, 8) =
        // 8.
        bool horiz = side >= 2; // 2 слева, 3 справа
        var stripes = horiz ? h : w;
        var len = horiz ? w : h;
        var stripeWidth = len / 5;
        var lo = (int)(stripes * 0.15);
        var hi = (int)(stripes * 0.85);
        // Edges too small to measure give null.
        if (stripeWidth < 4 || hi - lo < 10)
            return null;

        var fill = new double[stripeWidth];
        for (var s = 0; s < stripeWidth; s++)
        {
            // c is the row (sides 0 and 1) or the column (sides 2 and 3) at distance s from the
            // edge; fill[s] is its ink density.
            var c = side switch {
                0 => s,
                1 => h - 1 - s,
                2 => s,
                _ => w - 1 - s };
            var hits = 0;
            for (var p = lo; p < hi; p++)
                if (ink[horiz ? p * w + c : c * w + p])
                    hits++;
            fill[s] = (double)hits / (hi - lo);
        }

        // Null when no stripe reaches 35%, or when the first dense stripe is the outermost one
        // (index 0).
        var start = Array.FindIndex(fill, v => v >= 0.35);
        if (start <= 0)
            return null;
        var end = start;
        var gap = 0;
        var maxGap = Math.Max(3, stripeWidth / 25);
        var ok = false;
        // end tracks the last stripe with at least 8% density. The band closes once more than
        // maxGap sparse stripes follow in a row. Reaching stripeWidth without closing leaves ok
        // false and gives null.
        for (var s = start + 1; s < stripeWidth; s++)
        {
            if (fill[s] >= 0.08)
            {
                end = s;
                gap = 0;
                continue;
            }
            if (++gap > maxGap)
            {
                ok = true;
                break;
            }
        }

        // start and end are distances from the edge inward, including for the bottom and right
        // sides.
        return ok && end - start + 1 <= stripeWidth * 0.75 ? (start, end) : null;
    }

    private static List<OcrSegment> ReadSegments(OcrResult result)
    {
        // Blank blocks are dropped. Each remaining block becomes the axis-aligned box of its
        // BoxPoints, scored by the mean character score, or 1 without scores.
        var segs = new List<OcrSegment>();
        foreach (var b in result.TextBlocks)
        {
            if (string.IsNullOrWhiteSpace(b.Text))
                continue;
            var left = float.MaxValue;
            var top = float.MaxValue;
            var right = float.MinValue;
            var bottom = float.MinValue;
            foreach (var p in b.BoxPoints)
            {
                if (p.X < left) left = p.X;
                if (p.X > right) right = p.X;
                if (p.Y < top) top = p.Y;
                if (p.Y > bottom) bottom = p.Y;
            }
            var score = b.CharScores is { Length: > 0 } ? b.CharScores.Average() : 1f;

            // Блок заметно выше своей ширины - вертикальная строка; направление
            // поворота берется из AngleIndex
            var rot = 0f;
            // For example, a 20-wide, 60-tall block "AB" is vertical; AngleIndex 1 gives 90
            // degrees, any other value -90.
            if (b.Text.Trim().Length >= 2 && bottom - top >= (right - left) * 1.5f)
                rot = b.AngleIndex == 1 ? 90f : -90f;

            // Only horizontal blocks are offered for splitting; unsplit blocks carry a gap value
            // of 0.
            var split = rot == 0f ? SplitAtWideGaps(b.Text, left, top, right, bottom, score, b.WordResults) : null;
            if (split is not null)
                segs.AddRange(split);
            else
                segs.Add(new OcrSegment(b.Text, left, top, right, bottom, score, rot, 0));
        }
        return segs;
    }

    // Строка, в которую OCR склеил отдельные блоки через широкий промежуток.
    // По рамкам слов она режется на части там, где промежуток между словами
    // заметно шире обычного; если частей меньше двух, строка остается целой
    private static List<OcrSegment>? SplitAtWideGaps(
        string text, float l, float t, float r, float b, float score,
        WordBox[]? words)
    {
        // Needs at least two words and a line at least 8 px tall.
        if (words is null || words.Length < 2)
            return null;
        var height = b - t;
        if (height < 8)
            return null;

        var parsed = new List<(int index, float left, float right)>(words.Length);
        var pos = 0;
        // Words are located in order with an ordinal search from the end of the previous match, so
        // repeated words map to successive occurrences. Any word with empty text, no box or no
        // match cancels the split.
        foreach (var wb in words)
        {
            if (string.IsNullOrEmpty(wb.Text) || wb.BoxPoints is null || wb.BoxPoints.Length == 0)
                return null;
            var i = text.IndexOf(wb.Text, pos, StringComparison.Ordinal);
            if (i < 0)
                return null;
            parsed.Add((i, wb.BoxPoints.Min(p => p.X), wb.BoxPoints.Max(p => p.X)));
            pos = i + wb.Text.Length;
        }

        var gaps = new float[parsed.Count - 1];
        for (var i = 0; i < gaps.Length; i++)
        {
            // Words must run left to right by their left edges. A gap can be negative when
            // neighbouring boxes overlap.
            if (parsed[i + 1].left < parsed[i].left)
                return null;
            gaps[i] = parsed[i + 1].left - parsed[i].right;
        }
        // Upper median; for 4 gaps it is the element at index 2 of the sorted gaps.
        var median = gaps.OrderBy(g => g).ElementAt(gaps.Length / 2);

        // При трех и больше промежутках широким считается промежуток от 0.62 высоты
        // и от двух медиан; при одном-двух - от 0.8 высоты и от 1.9 соседнего
        var breakAt = new List<int>();
        for (var i = 0; i < gaps.Length; i++)
        {
            bool wide;
            // For example, height 20 and median 5 give a threshold of max(12.4, 10) = 12.4. With
            // two gaps 30 and 10, gap 30 >= max(16, 19) breaks and gap 10 does not. A single gap
            // needs 0.8 of the height.
            if (gaps.Length >= 3)
                wide = gaps[i] >= Math.Max(height * 0.62f, median * 2f);
            else
            {
                var other = gaps.Length == 2 ? gaps[1 - i] : 0;
                wide = gaps[i] >= Math.Max(height * 0.8f, other * 1.9f);
            }
            if (wide)
                breakAt.Add(i + 1);
        }
        if (breakAt.Count == 0)
            return null;

        // breakAt holds the index of the word that starts each new part. Text is cut at word
        // starts, so characters between words stay with the preceding part. Parts that trim to
        // empty are dropped.
        var parts = new List<OcrSegment>();
        var start = 0;
        for (var i = 0; i <= breakAt.Count; i++)
        {
            var end = i < breakAt.Count ? breakAt[i] : parsed.Count;
            var cut = start == 0 ? 0 : parsed[start].index;
            var cut2 = end >= parsed.Count ? text.Length : parsed[end].index;
            var sub = text.Substring(cut, cut2 - cut).Trim();
            if (sub.Length > 0)
            {
                // Границы части - по крайним словам с запасом в пиксель
                var sl = start == 0 ? l : Math.Max(l, parsed[start].left - 1);
                var sr = end >= parsed.Count ? r : Math.Min(r, parsed[end - 1].right + 1);
                // The last argument is the gap before this part, 0 for the first.
                parts.Add(new OcrSegment(sub, sl, t, sr, b, score, 0,
                    start == 0 ? 0 : gaps[start - 1]));
            }
            start = end;
        }
        return parts.Count >= 2 ? parts : null;
    }

    // Из сегментов, перекрывающих больше 85% площади меньшего из них, остается
    // сегмент с большей оценкой, при равной оценке - с большей площадью
    private static List<OcrSegment> RemoveDuplicateSegments(List<OcrSegment> segs)
    {
        // Greedy pass by score, then by area, both descending. A segment is kept unless it
        // overlaps an already kept one by more than 85% of the smaller area. A zero-area segment
        // is never marked as a duplicate.
        var deduped = new List<OcrSegment>();
        foreach (var s in segs.OrderByDescending(x => x.Score).ThenByDescending(x => x.Width * x.Height))
        {
            var duplicate = false;
            foreach (var o in deduped)
            {
                var ow = Math.Min(s.Right, o.Right) - Math.Max(s.Left, o.Left);
                var oh = Math.Min(s.Bottom, o.Bottom) - Math.Max(s.Top, o.Top);
                if (ow <= 0 || oh <= 0)
                    continue;
                var smaller = Math.Min(s.Width * s.Height, o.Width * o.Height);
                if (smaller > 0 && ow * oh / smaller > 0.85f)
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
                deduped.Add(s);
        }
        return deduped;
    }

    // Медианная высота сегмента; без сегментов положительной высоты - 20
    private static float MedianSegmentHeight(List<OcrSegment> segs)
    {
        // Upper median: heights 10, 12, 30 give 12, and 10, 12, 14, 30 give 14.
        var heights = segs.Select(s => s.Height).Where(v => v > 0).OrderBy(v => v).ToList();
        return heights.Count > 0 ? heights[heights.Count / 2] : 20;
    }
}
