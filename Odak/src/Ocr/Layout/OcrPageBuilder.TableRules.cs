/*
 * Finds table ruling lines around a layout region by classifying pixels in a window as thin
 * strokes or tonal edges. DetectTableRules copies the window and marks pixels with IsLinePixel and
 * IsEdgePixel. It then erases glyph ink inside OCR segment boxes and sums run lengths per column
 * and per row, which CollectRules turns into grid positions. TraceLines links runs across
 * neighbouring columns or rows into thin line boxes, and LineColor colours them. Edge lines are
 * added only where no drawn line already covers them. All masks share the window-local index
 * my*mw+mx, and adding ox and oy gives page coordinates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{
    private static TableRules? DetectTableRules(
        PixelView pv, LayoutRegion r, float lineH, List<OcrSegment> segments)
    {
        // The window is the region grown by a margin of at least 10 px, for example 16 px when
        // lineH is 20. The far bounds are clamped to at least one past the near bounds, so mw and
        // mh are never below 1 before the size check.
        int margin = Math.Max(10, (int)(lineH * 0.8f));
        int ox = Math.Clamp((int)Math.Floor(r.Left) - margin, 0, pv.W - 1);
        int oy = Math.Clamp((int)Math.Floor(r.Top) - margin, 0, pv.H - 1);
        int ox2 = Math.Clamp((int)Math.Ceiling(r.Right) + margin, ox + 1, pv.W);
        int oy2 = Math.Clamp((int)Math.Ceiling(r.Bottom) + margin, oy + 1, pv.H);
        int mw = ox2 - ox, mh = oy2 - oy;
        if (mw < 20 || mh < 20) return null;

        // Luma and colour are cached once so the four classifiers below read arrays instead of
        // calling pv.Get repeatedly.
        var lum = new int[mw * mh];
        var rgb = new SKColor[mw * mh];
        for (int my = 0; my < mh; my++)
        {
            for (int mx = 0; mx < mw; mx++)
            {
                var c = pv.Get(ox + mx, oy + my);
                rgb[my * mw + mx] = c;
                lum[my * mw + mx] = Luma(c);
            }
        }

        var hline = new bool[mw * mh];
        var vline = new bool[mw * mh];
        var hedge = new bool[mw * mh];
        var vedge = new bool[mw * mh];
        for (int my = 0; my < mh; my++)
        {
            int row = my * mw;
            for (int mx = 0; mx < mw; mx++)
            {
                int i = row + mx;
                // hline uses stride 1, so it compares left and right neighbours and flags pixels
                // on thin vertical strokes. vline compares pixels above and below and flags thin
                // horizontal strokes.
                hline[i] = IsLinePixel(lum, rgb, i, 1, mx, mw);
                vline[i] = IsLinePixel(lum, rgb, i, mw, my, mh);
                hedge[i] = IsEdgePixel(rgb, i, 1, mx, mw);
                vedge[i] = IsEdgePixel(rgb, i, mw, my, mh);
            }
        }

        // Remove line and edge ink from each cell interior's middle band,
        // keeping lines that straddle the whole cell.
        foreach (var cb in segments)
        {
            // Segments that do not overlap the window are skipped. Coordinates below are
            // window-local and clamped into the mask.
            if (cb.Right <= ox || cb.Left >= ox2 || cb.Bottom <= oy || cb.Top >= oy2) continue;
            int pad = 2;
            // Only the middle band is cleared: 2 px in from each side, and a quarter of the height
            // (at least 2 px) in from top and bottom. Ink near the box border is left for real
            // rules.
            int band = Math.Max(2, (int)(cb.Height * 0.25f));
            int bx0 = Math.Clamp((int)cb.Left + pad - ox, 0, mw);
            int bx1 = Math.Clamp((int)cb.Right - pad - ox, bx0, mw);
            int by0 = Math.Clamp((int)cb.Top + band - oy, 0, mh);
            int by1 = Math.Clamp((int)cb.Bottom - band - oy, by0, mh);
            if (bx1 <= bx0 || by1 <= by0) continue;
            int iy = (int)cb.Top - 3 - oy, iy2 = (int)cb.Bottom + 2 - oy;
            int ix = (int)cb.Left - 3 - ox, ix2 = (int)cb.Right + 2 - ox;
            var edgeH = new bool[bx1 - bx0];
            for (int mx = bx0; mx < bx1; mx++)
                edgeH[mx - bx0] = iy >= 0 && iy2 < mh && hline[iy * mw + mx] && hline[iy2 * mw + mx];
            for (int my = by0; my < by1; my++)
            {
                int row = my * mw;
                bool edgeV = ix >= 0 && ix2 < mw && vline[row + ix] && vline[row + ix2];
                for (int mx = bx0; mx < bx1; mx++)
                {
                    if (!edgeH[mx - bx0]) // keep straddled horizontal lines
                        hline[row + mx] = false;
                    if (!edgeV) // keep straddled vertical lines
                        vline[row + mx] = false;
                }
                // Edge masks are always cleared inside the band, even where a line straddles the
                // box.
                Array.Clear(hedge, row + bx0, bx1 - bx0);
                Array.Clear(vedge, row + bx0, bx1 - bx0);
            }
        }

        // Fallback height when lineH is not positive. With h=20, minH=20 and gapTol=6.
        float h = lineH > 0 ? lineH : 20f;
        int minH = (int)Math.Max(8, h * 1.0f), gapTol = Math.Max(3, (int)(h * 0.3f));

        var hLenW = new int[mw];
        var hSegW = new List<(int, int)>[mw];
        for (int mx = 0; mx < mw; mx++)
        {
            int segStart = -1, segEnd = -1;
            // The loop runs to mh inclusive so a run still open at the bottom is flushed. Gaps of
            // up to gapTol non-line pixels are bridged, and runs shorter than minH are dropped.
            for (int my = 0; my <= mh; my++)
            {
                bool isLine = my < mh && hline[my * mw + mx];
                if (isLine) { if (segStart < 0) segStart = my; segEnd = my; }
                else if (segStart >= 0)
                {
                    if (my == mh || my - segEnd > gapTol)
                    {
                        int len = segEnd - segStart + 1;
                        // hLenW[mx] is the total kept run length in column mx. hSegW keeps each
                        // run's y extent and is only allocated for columns that get a run.
                        if (len >= minH) { hLenW[mx] += len; (hSegW[mx] ??= new List<(int, int)>()).Add((segStart, segEnd)); }
                        segStart = -1;
                    }
                }
            }
        }

        // Runs along a row must be at least 16 px, or twice the line height, for example 40 px at
        // h=20.
        int minV = (int)Math.Max(16, h * 2.0f);
        var vLenW = new int[mh];
        var vSegW = new List<(int, int)>[mh];
        for (int my = 0; my < mh; my++)
        {
            int row = my * mw;
            int segStart = -1, segEnd = -1;
            for (int mx = 0; mx <= mw; mx++)
            {
                bool isLine = mx < mw && vline[row + mx];
                if (isLine) { if (segStart < 0) segStart = mx; segEnd = mx; }
                else if (segStart >= 0)
                {
                    if (mx == mw || mx - segEnd > gapTol)
                    {
                        int len = segEnd - segStart + 1;
                        if (len >= minV) { vLenW[my] += len; (vSegW[my] ??= new List<(int, int)>()).Add((segStart, segEnd)); }
                        segStart = -1;
                    }
                }
            }
        }

        // horiz receives x positions of columns whose best total covers 22% of the window height.
        // vert receives y positions of rows covering 30% of its width. The rule lines CollectRules
        // builds go into a fresh list that is not kept here.
        var horiz = CollectRules(hLenW, hSegW, mh * 0.22, vertical: true, ox, oy, pv, new List<OcrRuleLine>());
        var vert = CollectRules(vLenW, vSegW, mw * 0.30, vertical: false, ox, oy, pv, new List<OcrRuleLine>());

        // Trace the full rule segments with their colour; these become the drawn
        // lines, while CollectRules above feeds the rule grid.
        var traced = new List<OcrRuleLine>();
        // With vertical true, TraceLines returns (x0, x1, y0, y1) in window space. The +1 makes X2
        // and Y2 exclusive ends.
        foreach (var (l0, l1, a0, a1) in TraceLines(hline, mw, mh, vertical: true, h))
            traced.Add(new OcrRuleLine { X1 = ox + l0, Y1 = oy + a0, X2 = ox + l1 + 1, Y2 = oy + a1 + 1,
                Color = (uint)LineColor(pv, ox + l0, ox + l1, oy + a0, oy + a1, vertical: true) });
        // For the other orientation the tuple comes back as (y0, y1, x0, x1), so the along and
        // across values are swapped into X and Y.
        foreach (var (l0, l1, a0, a1) in TraceLines(vline, mw, mh, vertical: false, h))
            traced.Add(new OcrRuleLine { X1 = ox + a0, Y1 = oy + l0, X2 = ox + a1 + 1, Y2 = oy + l1 + 1,
                Color = (uint)LineColor(pv, oy + l0, oy + l1, ox + a0, ox + a1, vertical: false) });

        // Edge-contrast rules: tonal boundaries traced as lines, kept only when
        // they are long enough.
        int minEdgeH = (int)Math.Max(12, h * 1.2f), minEdgeV = (int)Math.Max(24, h * 2.5f);
        // near is the distance tolerance used to decide whether an existing traced line already
        // covers an edge.
        float near = Math.Max(4f, h * 0.4f);
        var edgeLines = new List<OcrRuleLine>();
        foreach (var (l0, l1, a0, a1) in TraceLines(hedge, mw, mh, vertical: true, h))
            if (a1 - a0 + 1 >= minEdgeH)
                edgeLines.Add(new OcrRuleLine { X1 = ox + l0, Y1 = oy + a0, X2 = ox + l1 + 1, Y2 = oy + a1 + 1, Edge = true });
        foreach (var (l0, l1, a0, a1) in TraceLines(vedge, mw, mh, vertical: false, h))
            if (a1 - a0 + 1 >= minEdgeV)
                edgeLines.Add(new OcrRuleLine { X1 = ox + a0, Y1 = oy + l0, X2 = ox + a1 + 1, Y2 = oy + l1 + 1, Edge = true });

        // An edge line is kept only when no traced line of the same orientation
        // lies near it and covers at least half of its length.
        foreach (var e in edgeLines)
        {
            // Orientation is read from the bounding box: taller than wide means vertical. pos is
            // the centre across the line, and a..b is its extent along it.
            bool isV = e.Y2 - e.Y1 > e.X2 - e.X1;
            float pos = isV ? (e.X1 + e.X2) / 2f : (e.Y1 + e.Y2) / 2f;
            float a = isV ? e.Y1 : e.X1, b = isV ? e.Y2 : e.X2;
            if (!traced.Any(d =>
                {
                    bool dv = d.Y2 - d.Y1 > d.X2 - d.X1;
                    if (dv != isV) return false;
                    float dpos = dv ? (d.X1 + d.X2) / 2f : (d.Y1 + d.Y2) / 2f;
                    // The tolerance widens by half the other line's thickness, so thick lines
                    // match edges sitting on their border.
                    if (Math.Abs(dpos - pos) > near + (dv ? d.X2 - d.X1 : d.Y2 - d.Y1) / 2f) return false;
                    float da = dv ? d.Y1 : d.X1, db = dv ? d.Y2 : d.X2;
                    // The overlap must be at least half the edge's own length. For example, an
                    // edge from 0 to 100 needs at least 50 px shared.
                    return Math.Min(b, db) - Math.Max(a, da) >= (b - a) * 0.5f;
                }))
            {
                // Adding to traced means later edge lines are also compared against edges already
                // accepted, so near-duplicate edges are dropped.
                traced.Add(e);
                // Only feed the rule grid when the line spans a real grid extent;
                // short edges stay drawn-only.
                var grid = isV ? horiz : vert;
                // A new grid position is skipped when an existing one lies within half a line
                // height.
                if (b - a >= (isV ? mh * 0.22 : mw * 0.30) && !grid.Any(c => Math.Abs(c - pos) <= h * 0.5f))
                    grid.Add(pos);
            }
        }

        // Both position lists are sorted ascending before they are returned.
        horiz.Sort(); vert.Sort();
        return new TableRules(horiz, vert, traced);
    }

    private static SKColor LineColor(PixelView pv, int across0, int across1, int along0, int along1, bool vertical)
    {
        // Px maps (across, along) to image (x, y) by orientation and clamps both to the image, so
        // probes outside the line never leave the picture.
        SKColor Px(int across, int along) => vertical
            ? pv.Get(Math.Clamp(across, 0, pv.W - 1), Math.Clamp(along, 0, pv.H - 1))
            : pv.Get(Math.Clamp(along, 0, pv.W - 1), Math.Clamp(across, 0, pv.H - 1));
        var candidates = new List<(SKColor C, int Ink)>();
        // Seven samples sit at the eighths along the line, skipping both ends.
        for (int s = 1; s <= 7; s++)
        {
            int along = along0 + (along1 - along0) * s / 8;
            // The reference pixel is 4 px before the line's near side and stands for the
            // background.
            var above = Px(across0 - 4, along);
            var line = Px(across0, along);
            int ink = -1;
            for (int a = across0; a <= across1; a++) // strongest departure: the dash if present
            {
                var c = Px(a, along);
                int d = ColorDistance(c, above);
                if (d > ink) { ink = d; line = c; }
            }
            candidates.Add((line, ink));
        }
        // Median by luminance of the samples with the strongest ink departure.
        var top = candidates.OrderByDescending(p => p.Ink).Take(Math.Max(1, candidates.Count * 2 / 3)).Select(p => p.C)
                            .OrderBy(Luma).ToList();
        return top[top.Count / 2];
    }

    private static bool IsEdgePixel(SKColor[] rgb, int idx, int stride, int pos, int limit)
    {
        // No edge is reported within 5 px of the window border, since the probes would fall
        // outside.
        if (pos - 5 < 0 || pos + 5 >= limit) return false;
        var a = rgb[idx - 2 * stride];
        var b = rgb[idx + 2 * stride];
        // The pixels 2 px on each side must differ by at least 45. Each side must also match the
        // pixel 5 px out within 24, which describes a step between two flat areas rather than a
        // thin stroke.
        if (ColorDistance(a, b) < 45) return false;
        var a2 = rgb[idx - 5 * stride];
        var b2 = rgb[idx + 5 * stride];
        return ColorDistance(a, a2) <= 24 && ColorDistance(b, b2) <= 24;
    }

    private static List<float> CollectRules(int[] longLen, List<(int, int)>[] segs,
        double minCoverage, bool vertical, int offX, int offY, PixelView pv, List<OcrRuleLine> lines)
    {
        var result = new List<float>();
        void Add(int across0, int across1, int best, int along0, int along1)
        {
            int along = (along0 + along1) / 2;
            var c = vertical ? pv.Get(offX + best, offY + along)
                             : pv.Get(offX + along, offY + best);
            lines.Add(vertical
                ? new OcrRuleLine
                {
                    X1 = offX + across0, Y1 = offY + along0, X2 = offX + across1 + 1, Y2 = offY + along1 + 1,
                    Color = (uint)c,
                }
                : new OcrRuleLine
                {
                    X1 = offX + along0, Y1 = offY + across0, X2 = offX + along1 + 1, Y2 = offY + across1 + 1,
                    Color = (uint)c,
                });
        }
        // Consecutive indices with a non-zero total form one band. k already points past the band,
        // so continue resumes after it.
        int n = longLen.Length;
        int k = 0;
        while (k < n)
        {
            if (longLen[k] == 0) { k++; continue; }
            int start = k;
            while (k < n && longLen[k] > 0) k++;
            int end = k - 1;
            // Bands wider than ColoredInkChroma are skipped entirely.
            if (end - start + 1 > ColoredInkChroma) continue;
            int best = start;
            for (int pos = start; pos <= end; pos++)
                if (longLen[pos] > longLen[best]) best = pos;
            if (longLen[best] >= minCoverage)
                result.Add((vertical ? offX : offY) + (start + end + 1) / 2f);
            foreach (var (a, b) in segs[best])
                Add(start, end, best, a, b);
        }
        return result;
    }

    private static bool IsLinePixel(int[] lum, SKColor[] rgb, int idx, int stride, int pos, int limit)
    {
        int L = lum[idx];
        // Neighbours 4 and then 8 pixels away are tried, and a probe is skipped when it leaves the
        // window.
        foreach (var d in new[] { 4, 8 })
        {
            if (pos - d < 0 || pos + d >= limit) continue;
            int b1 = lum[idx - d * stride], b2 = lum[idx + d * stride];
            int d1 = L - b1, d2 = L - b2;
            // Both neighbours differing in the same luma direction by at least 14 means the pixel
            // is a thin dark or light stroke. Otherwise a colour distance of 60 or more to both
            // neighbours still qualifies.
            if (d1 * d2 > 0 && Math.Min(Math.Abs(d1), Math.Abs(d2)) >= 14) return true;
            if (Math.Min(ColorDistance(rgb[idx], rgb[idx - d * stride]),
                         ColorDistance(rgb[idx], rgb[idx + d * stride])) >= 60) return true;
        }
        return false;
    }

    private static List<(int, int, int, int)> TraceLines(bool[] mask, int w, int h, bool vertical, float lineH)
    {
        int alongN = vertical ? w : h, acrossN = vertical ? h : w;
        int gap = Math.Max(3, (int)(lineH * 0.3f));
        int minSeg = (int)Math.Max(8, lineH * (vertical ? 0.6f : 0.8f));
        // Only tracks no longer along the scan than maxThickness survive, so each result is thin
        // across its long axis.
        int maxThickness = Math.Max(ColoredInkChroma, (int)(lineH * 0.5f));

        // A run joins a line tracked on the previous position when they overlap by
        // half; each tracked line takes at most one run per position.
        var hist = new List<(int x0, int x1, int y0, int y1, int top, int bottom)>();
        var prev = new List<int>();
        var live = new List<int>();
        var segs = new List<(int, int)>();
        for (int along = 0; along < alongN; along++)
        {
            segs.Clear();
            int start = -1, end = -1;
            for (int across = 0; across < acrossN; across++)
            {
                bool ink = vertical ? mask[across * w + along] : mask[along * w + across];
                if (ink)
                {
                    // Ink after a gap wider than the tolerance closes the current run. Smaller
                    // gaps are bridged because end simply moves on.
                    if (start >= 0 && across - end > gap) // a gap wider than the tolerance ends the run
                    {
                        if (end - start + 1 >= minSeg) segs.Add((start, end));
                        start = -1;
                    }
                    if (start < 0) start = across;
                    end = across;
                }
            }
            if (start >= 0 && end - start + 1 >= minSeg) segs.Add((start, end));

            live.Clear();
            foreach (var (s0, s1) in segs)
            {
                int pick = -1;
                foreach (int i in prev)
                {
                    if (live.Contains(i)) continue;
                    var hs = hist[i];
                    // The overlap must be at least half the longer of the new run and the track's
                    // last run.
                    if (Math.Min(s1, hs.bottom) - Math.Max(s0, hs.top) >= Math.Max(s1 - s0, hs.bottom - hs.top) * 0.5f)
                    {
                        pick = i;
                        break;
                    }
                }
                if (pick >= 0)
                {
                    var hs = hist[pick];
                    // The track's along end moves to this position and its across extent widens to
                    // the union. top and bottom hold only the latest run, for matching on the next
                    // step.
                    hist[pick] = (hs.x0, along, Math.Min(hs.y0, s0), Math.Max(hs.y1, s1), s0, s1);
                    live.Add(pick);
                    continue;
                }
                hist.Add((along, along, s0, s1, s0, s1));
                live.Add(hist.Count - 1);
            }
            (prev, live) = (live, prev); // history indexes only; no per-row allocation
        }
        return hist.Where(p => p.x1 - p.x0 + 1 <= maxThickness)
                   .Select(p => (p.x0, p.x1, p.y0, p.y1)).ToList();
    }

}
