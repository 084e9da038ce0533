/*
 * Works on the pixels under recognized text. It estimates a box's background colors, collects
 * sampled pixels that stand out from them as ink, finds the main horizontal band of that ink and
 * measures stroke thickness. Each ink tuple carries a position, a color and the distance to the
 * nearest palette color. StrongInk narrows that ink to its most distant samples, which
 * SplitByColor and EstimateInkColor use to tell two ink colors apart and to cut a piece's text and
 * bounds where the color changes. Page-level passes read per-piece font fits and stroke
 * measurements to decide whether the page is serif, and MarkBold sets Bold on pieces in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{
    /// <summary>
    /// Keeps the samples whose distance is at least 60% of the 90th-percentile distance, so faint
    /// antialiased edges drop out and stroke cores stay. With 20 samples the reference is the
    /// sorted value at index 18; with 10 samples, (int)9.0 = 9 picks the largest. If there are
    /// fewer than 3 samples, or filtering leaves fewer than 3, the input list itself is returned.
    /// </summary>
    private static List<(int X, int Y, SKColor C, int Dist)> StrongInk(
        List<(int X, int Y, SKColor C, int Dist)> ink)
    {
        if (ink.Count < 3)
            return ink;
        var dists = ink.Select(t => t.Dist).OrderBy(v => v).ToList();
        var maxDist = dists[Math.Min(dists.Count - 1, (int)(dists.Count * 0.9))];
        var strong = ink.Where(t => t.Dist >= maxDist * 0.6).ToList();
        return strong.Count >= 3 ? strong : ink;
    }

    /// <summary>
    /// A piece counts as an icon when its trimmed text is empty or has no letter or digit, or when
    /// it has one or two characters and a score below 0.85. Longer text is never icon-like,
    /// whatever its score.
    /// </summary>
    private static bool IsIconLike(OcrTextPiece p)
    {
        var t = p.Text.Trim();
        if (t.Length == 0 || !t.Any(char.IsLetterOrDigit))
            return true;
        return t.Length <= 2 && p.Score < 0.85f;
    }
    /// <summary>
    /// Samples the box [x0,x1)×[y0,y1) on a step grid that starts at (x0,y0). It keeps pixels
    /// farther than InkThreshold from every palette color and records that nearest distance as
    /// Dist. Ink rows are therefore y0, y0+step, and so on, which lines up with MainBand walking
    /// rows by the same step.
    /// </summary>
    private static List<(int X, int Y, SKColor C, int Dist)> CollectInk(
        PixelView pv, List<SKColor> palette, int x0, int y0, int x1, int y1, int step)
    {
        var ink = new List<(int X, int Y, SKColor C, int Dist)>();
        for (int y = y0; y < y1; y += step)
            for (int x = x0; x < x1; x += step)
            {
                var c = pv.Get(x, y);
                var d = PaletteDistance(c, palette);
                if (d > InkThreshold)
                    ink.Add((x, y, c, d));
            }
        return ink;
    }

    // 8 levels per channel: tolerant to JPEG noise, still precise enough
    // to tell red, green and black apart.
    private static int BucketKey(SKColor c) => (c.Red >> 5 << 6) | (c.Green >> 5 << 3) | (c.Blue >> 5);

    /// <summary>
    /// Estimates up to three background colors from coarse color buckets. A bucket qualifies only
    /// if it holds at least 15% of the interior samples and also at least the BoldStrokeRatio share
    /// of the perimeter pixels, so a color must both fill the box and reach its edges. Qualifying
    /// buckets, largest first, are returned as the mean of their actual pixels rather than the
    /// bucket corner.
    /// </summary>
    private static List<SKColor> BackgroundPalette(PixelView pv, int x0, int y0, int x1, int y1)
    {
        var w = x1 - x0;
        var h = y1 - y0;
        // The step aims at roughly 4000 samples. A 200×100 box gives sqrt(20000/4000) ≈ 2.24, so
        // step 2 and a 100×50 grid of 5000 samples.
        var step = Math.Max(1, (int)Math.Sqrt((double)w * h / 4000));
        var buckets = new Dictionary<int, (int Count, long R, long G, long B)>();
        var innerTotal = 0;
        for (int y = y0; y < y1; y += step)
            for (int x = x0; x < x1; x += step)
            {
                var c = pv.Get(x, y);
                var k = BucketKey(c);
                buckets.TryGetValue(k, out var b);
                buckets[k] = (b.Count + 1, b.R + c.Red, b.G + c.Green, b.B + c.Blue);
                innerTotal++;
            }

        var borderColors = new List<SKColor>();
        // Perimeter pixels are read at full resolution, not on the step grid. The second loop
        // skips the top and bottom rows that the first loop already added.
        for (int x = x0; x < x1; x++)
        {
            borderColors.Add(pv.Get(x, y0));
            borderColors.Add(pv.Get(x, y1 - 1));
        }
        for (int y = y0 + 1; y < y1 - 1; y++)
        {
            borderColors.Add(pv.Get(x0, y));
            borderColors.Add(pv.Get(x1 - 1, y));
        }

        var border = new Dictionary<int, int>();
        foreach (var c in borderColors)
        {
            var k = BucketKey(c);
            border[k] = border.GetValueOrDefault(k) + 1;
        }

        var palette = buckets
            .Where(kv => kv.Value.Count >= innerTotal * 0.15 &&
                         border.GetValueOrDefault(kv.Key) >= borderColors.Count * BoldStrokeRatio)
            .OrderByDescending(kv => kv.Value.Count)
            .Take(3)
            .Select(kv => new SKColor(
                (byte)(kv.Value.R / kv.Value.Count),
                (byte)(kv.Value.G / kv.Value.Count),
                (byte)(kv.Value.B / kv.Value.Count)))
            .ToList();

        // When no bucket passes both tests, the palette falls back to ModeColor of the border
        // pixels, so it is never returned empty.
        if (palette.Count == 0)
            palette.Add(ModeColor(borderColors));
        return palette;
    }

    /// <summary>
    /// Returns the distance to the nearest palette color. An empty palette yields int.MaxValue,
    /// which makes every pixel count as ink.
    /// </summary>
    private static int PaletteDistance(SKColor c, List<SKColor> palette)
    {
        var best = int.MaxValue;
        foreach (var p in palette)
        {
            var d = ColorDistance(c, p);
            if (d < best)
                best = d;
        }
        return best;
    }

    /// <summary>
    /// Finds the vertical extent of the main text line within the sampled ink, leaving out separate
    /// marks above or below it. Ink must be non-empty, because Min and Max throw on an empty row
    /// set.
    /// </summary>
    private static (int Top, int Bottom) MainBand(List<(int X, int Y, SKColor C, int Dist)> ink, int boxH, int step)
    {
        var rows = ink.GroupBy(t => t.Y).ToDictionary(g => g.Key, g => g.Count());
        var lo = rows.Keys.Min();
        var hi = rows.Keys.Max();
        var peak = rows.Values.Max();
        // Rows with at least 15% of the peak row count form solid runs; rows with at least 5% only
        // matter when the chosen run grows outward. For example, a peak of 20 gives solid 3 and
        // faint 1, and step 2 with boxH 40 gives gap = max(4, 2) = 4.
        var solid = Math.Max(1, (int)(peak * 0.15));
        var faint = Math.Max(1, (int)(peak * 0.05));
        var gap = Math.Max(step * 2, (int)(boxH * 0.06));

        var runs = new List<(int Top, int Bottom, int Sum)>();
        var rt = -1;
        var rb = 0;
        var rs = 0;
        for (int y = lo; y <= hi; y += step)
        {
            var v = rows.GetValueOrDefault(y);
            if (v < solid)
                continue;
            // A solid row more than gap past the last solid row closes the current run and opens a
            // new one. Weak rows leave rb unchanged, so short weak stretches are bridged.
            if (rt < 0 || y - rb > gap)
            {
                if (rt >= 0)
                    runs.Add((rt, rb, rs));
                rt = y;
                rs = 0;
            }
            rb = y;
            rs += v;
        }
        if (rt >= 0)
            runs.Add((rt, rb, rs));

        if (runs.Count == 0)
            return (lo, hi);
        // The run holding the most ink wins. Its outward search stops halfway to each neighboring
        // run, so it cannot absorb another line.
        var main = runs.MaxBy(r => r.Sum);
        var ri = runs.IndexOf(main);
        var search0 = ri > 0 ? (runs[ri - 1].Bottom + main.Top) / 2 : lo;
        var search1 = ri < runs.Count - 1 ? (main.Bottom + runs[ri + 1].Top) / 2 : hi;

        var top = main.Top;
        // Walks upward one step at a time, moving top onto each faint row. It stops once more than
        // gap rows separate the candidate row from the current top.
        for (int y = main.Top - step; y >= search0; y -= step)
        {
            if (rows.GetValueOrDefault(y) >= faint)
                top = y;
            else if (top - y > gap)
                break;
        }
        var bottom = main.Bottom;
        for (int y = main.Bottom + step; y <= search1; y += step)
        {
            if (rows.GetValueOrDefault(y) >= faint)
                bottom = y;
            else if (y - bottom > gap)
                break;
        }
        return (top, bottom);
    }

    /// <summary>
    /// Returns the median length of runs of pixels within limit of the ink color inside the clamped
    /// box. With vertical false it scans about 12 rows for horizontal runs; with vertical true it
    /// scans about 12 columns for vertical runs. Clamping keeps the box at least one pixel wide and
    /// tall. Runs [2, 3, 3, 8] give samples[2] = 3, and no ink gives 0.
    /// </summary>
    private static float StrokeWidth(PixelView pv, SKColor ink, int limit, float left, float top, float right, float bottom, bool vertical)
    {
        var x0 = Math.Clamp((int)left, 0, pv.W - 1);
        var y0 = Math.Clamp((int)top, 0, pv.H - 1);
        var x1 = Math.Clamp((int)Math.Ceiling(right), x0 + 1, pv.W);
        var y1 = Math.Clamp((int)Math.Ceiling(bottom), y0 + 1, pv.H);
        var samples = new List<int>();
        if (!vertical)
        {
            var stride = Math.Max(1, (y1 - y0) / 12);
            for (int y = y0; y < y1; y += stride)
            {
                int run = 0;
                // x goes one past x1 so that a run touching the right edge is still flushed into
                // samples; the x < x1 test keeps that extra position from being read.
                for (int x = x0; x <= x1; x++)
                {
                    bool isInk = x < x1 && ColorDistance(pv.Get(x, y), ink) <= limit;
                    if (isInk) { run++; }
                    else if (run > 0) { samples.Add(run); run = 0; }
                }
            }
        }
        else
        {
            var stride = Math.Max(1, (x1 - x0) / 12);
            for (int x = x0; x < x1; x += stride)
            {
                int run = 0;
                for (int y = y0; y <= y1; y++)
                {
                    bool isInk = y < y1 && ColorDistance(pv.Get(x, y), ink) <= limit;
                    if (isInk) { run++; }
                    else if (run > 0) { samples.Add(run); run = 0; }
                }
            }
        }
        if (samples.Count == 0)
            return 0;
        samples.Sort();
        return samples[samples.Count / 2];
    }

    // Two pen colors (red vs green pencil, etc): every stroke pixel is
    // claimed by whichever color is nearer; words whose ink disagrees are
    // split into per colored runs.
    private static List<OcrTextPiece>? SplitByColor(PixelView pv, List<SKColor> palette, OcrTextPiece p,
        List<(int X, int Y, SKColor C, int Dist)> strong, SKColor primary, SKColor secondary,
        int x0, int x1, int bandTop, int bandBottom, int step)
    {
        var width = x1 - x0;
        if (width < 4)
            return null;

        // Each column sums +1 for strong pixels nearer primary (ties go to primary) and -1 for
        // pixels nearer secondary. A positive sum labels the column 1, a negative sum labels it 2,
        // and zero leaves it 0.
        var votes = new int[width];
        foreach (var t in strong)
        {
            var col = t.X - x0;
            if (col >= 0 && col < width)
                votes[col] += ColorDistance(t.C, primary) <= ColorDistance(t.C, secondary) ? 1 : -1;
        }
        var labels = new int[width];
        for (int i = 0; i < width; i++)
            labels[i] = votes[i] > 0 ? 1 : votes[i] < 0 ? 2 : 0;
        // Undecided columns first take the label on their left, then any leading ones take the
        // label on their right. If labels[0] is still 0, no column had a decided vote.
        for (int i = 1; i < width; i++)
            if (labels[i] == 0)
                labels[i] = labels[i - 1];
        for (int i = width - 2; i >= 0; i--)
            if (labels[i] == 0)
                labels[i] = labels[i + 1];
        if (labels[0] == 0)
            return null;

        var runs = new List<(int A, int B, int Color)>();
        int start = 0;
        for (int i = 1; i <= width; i++)
        {
            if (i == width || labels[i] != labels[start])
            {
                runs.Add((start, i, labels[start]));
                start = i;
            }
        }
        // Absorb runs that are too narrow to be readable text on their own.
        var bandH = Math.Max(1, bandBottom - bandTop + 1);
        // For example, a band height of 20 with step 2 gives minRun = max(6, 10) = 10 columns.
        var minRun = Math.Max(step * 3, (int)(bandH * 0.5));
        bool merged = true;
        while (merged && runs.Count > 1)
        {
            merged = false;
            // Each pass merges the first too-narrow run into its left neighbor, or into its right
            // neighbor when it is the first run, and takes that neighbor's color. Adjacent runs of
            // the same color are then joined. Passes repeat until nothing changes or only one run
            // is left.
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].B - runs[i].A < minRun)
                {
                    int other = i > 0 ? i - 1 : i + 1;
                    int into = Math.Min(i, other);
                    int gone = Math.Max(i, other);
                    runs[into] = (runs[into].A, runs[gone].B, runs[other].Color);
                    runs.RemoveAt(gone);
                    merged = true;
                    break;
                }
            }
            for (int i = runs.Count - 1; i > 0; i--)
            {
                if (runs[i].Color == runs[i - 1].Color)
                {
                    runs[i - 1] = (runs[i - 1].A, runs[i].B, runs[i].Color);
                    runs.RemoveAt(i);
                    merged = true;
                }
            }
        }
        if (runs.Count < 2)
            return null;

        // Label every column by the run it belongs to, then split the strong
        // ink by those labels.
        var runLabels = new int[width];
        foreach (var r in runs)
            for (int i = r.A; i < r.B; i++)
                runLabels[i] = r.Color;
        // Strong ink is split by the merged run labels, not by each pixel's own nearest color, so
        // a stray pixel of the other color stays with the run it sits in.
        var itemsPrimary = strong.Where(t => t.X - x0 >= 0 && t.X - x0 < width && runLabels[t.X - x0] == 1).ToList();
        var itemsSecondary = strong.Where(t => t.X - x0 >= 0 && t.X - x0 < width && runLabels[t.X - x0] == 2).ToList();
        if (itemsPrimary.Count < 10 || itemsSecondary.Count < 10)
            return null;
        // Both ink colors are estimated against palette[0] as the background.
        if (ColorDistance(EstimateInkColor(itemsPrimary, palette[0]), EstimateInkColor(itemsSecondary, palette[0])) < 110)
            return null;  // antialiasing against the main ink, not a second color

        // Column extents from the faint threshold, for accurate cut points.
        var columnStep = Math.Max(1, bandH / ColoredInkChroma);
        // A column has ink if any band pixel, sampled every columnStep rows, lies farther than
        // InkThreshold from the palette. This test uses all ink, not only the strong samples.
        var hasInk = new bool[width];
        for (int i = 0; i < width; i++)
            for (int y = bandTop; y <= bandBottom; y += columnStep)
                if (PaletteDistance(pv.Get(x0 + i, y), palette) > InkThreshold)
                {
                    hasInk[i] = true;
                    break;
                }
        int firstInk = Array.IndexOf(hasInk, true);
        int lastInk = Array.LastIndexOf(hasInk, true);
        if (firstInk < 0 || lastInk <= firstInk)
            return null;

        // Gaps are stretches of inkless columns at least max(2, 20% of band height) wide. Because
        // the scan starts and ends on inked columns, every gap is closed by ink on both sides.
        var minGap = Math.Max(2, (int)(bandH * 0.2));
        var gaps = new List<(int A, int B)>();
        int gapStart = -1;
        for (int i = firstInk; i <= lastInk; i++)
        {
            if (!hasInk[i])
            {
                if (gapStart < 0) gapStart = i;
            }
            else if (gapStart >= 0)
            {
                if (i - gapStart >= minGap)
                    gaps.Add((gapStart, i));
                gapStart = -1;
            }
        }

        // The pixel gaps must match the word gaps of the text one to one, in
        // spatial order; the whole-word OCR reading names the pieces.
        var text = p.Text;
        // Holds the index of each word start after the first: "red green" gives [4].
        var textGaps = new List<int>();
        for (int i = 1; i < text.Length; i++)
            if (!char.IsWhiteSpace(text[i]) && char.IsWhiteSpace(text[i - 1]))
                textGaps.Add(i);
        if (gaps.Count == 0 || gaps.Count != textGaps.Count)
            return null;

        var cuts = new List<int> { 0 };
        var cutPx = new List<float> { x0 + firstInk };
        // Each color boundary is mapped to the nearest pixel-gap center, and the text is cut at
        // the matching word start. A cut is kept only if it comes after the previous one, so two
        // boundaries choosing the same gap give a single cut. For example, text "ab cd" with gap
        // (10, 14) and runs [0,12) and [12,30): boundary 12 meets center 12, the cut falls at
        // index 3, and the pieces are "ab" and "cd".
        for (int r = 1; r < runs.Count; r++)
        {
            var boundary = runs[r].A;
            int bestGap = 0;
            double bestDist = double.MaxValue;
            for (int g = 0; g < gaps.Count; g++)
            {
                var gapCenter = (gaps[g].A + gaps[g].B) / 2d;
                var d = Math.Abs(gapCenter - boundary);
                if (d < bestDist)
                {
                    bestDist = d;
                    bestGap = g;
                }
            }
            var at = textGaps[bestGap];
            if (at > cuts[^1] && at < text.Length)
            {
                cuts.Add(at);
                cutPx.Add(x0 + (gaps[bestGap].A + gaps[bestGap].B) / 2f);
            }
        }
        cuts.Add(text.Length);
        cutPx.Add(x0 + lastInk + 1);

        if (cuts.Count < 3)
            return null;
        var pieces = new List<OcrTextPiece>();
        for (int i = 0; i < cuts.Count - 1; i++)
        {
            var chunk = text[cuts[i]..cuts[i + 1]].Trim();
            if (chunk.Length == 0)
                continue;
            // Each piece spans its cut pixels plus one pixel of padding, clamped to the original
            // piece's left and right. Vertical bounds, row, column, score and rotation are copied
            // unchanged.
            pieces.Add(new OcrTextPiece
            {
                Text = chunk,
                Left = Math.Max(p.Left, cutPx[i] - 1f),
                Right = Math.Min(p.Right, cutPx[i + 1] + 1f),
                Top = p.Top,
                Bottom = p.Bottom,
                Row = p.Row,
                Col = p.Col,
                Score = p.Score,
                Rotation = p.Rotation,
            });
        }
        return pieces.Count < 2 ? null : pieces;
    }

    /// <summary>
    /// The stroke core is the 30% of samples farthest from the background, at least 3, or all of
    /// them if there are fewer. Items must be non-empty, because Average throws on an empty core.
    /// </summary>
    private static SKColor EstimateInkColor(List<(int X, int Y, SKColor C, int Dist)> items, SKColor back)
    {
        // Stroke cores, then the typical shade: the center of the chroma range
        // dominates, taking the whole spread would invent a color the text
        // never had.
        var core = items.OrderByDescending(t => t.Dist).Take(Math.Max(3, items.Count * 3 / 10)).Select(t => t.C).ToList();
        var mean = MeanColor(core);
        var avgChroma = core.Average(c => (double)Chroma(c));
        var chroma = Chroma(mean);
        // The mean counts as neutral when its chroma is under 45, or under half the core's average
        // chroma. The second case arises when strongly colored samples of different hues cancel
        // out in the mean.
        if (chroma < 45 || chroma < avgChroma * 0.5)
        {
            // Near neutral: dark ink on light paper, or light ink on dark
            // (white text on a colored background). Use a quartile of the
            // core's luminance on the ink's side of the background.
            var lum = core.Select(Luma).OrderBy(v => v).ToList();
            var useLight = Luma(mean) < Luma(back);
            // Luminances are sorted ascending. For ink darker than the background the lower
            // quartile is taken, and for lighter ink the upper one, so the pick sits on the side
            // away from the background: with 12 values the index is 3 or 9.
            var at = useLight ? lum.Count / 4 : lum.Count * 3 / 4;
            var v = (byte)Math.Clamp(lum[Math.Min(at, lum.Count - 1)], 0, 255);
            return new SKColor(v, v, v);
        }
        // For colored ink, only core colors darker than the background feed the median, unless
        // fewer than 3 are, in which case the whole core does.
        var typical = core.Where(c => Luma(c) < Luma(back)).ToList();
        return MedianColor(typical.Count >= 3 ? typical : core);
    }

    /// <summary>
    /// Votes serif against sans over every piece of every block, weighting each vote by FontWeight.
    /// Pieces with no weight, or whose better fit error exceeds 0.25, are skipped. Each vote is the
    /// error difference divided by the error sum, positive when serif fits better: weight 10, sans
    /// 0.2 and serif 0.1 add 10×0.1/0.3 ≈ 3.33. The page is serif when the total weight is at least
    /// 30 and the weighted mean exceeds 0.04.
    /// </summary>
    private static bool IsSerifPage(List<OcrBlock> overlays)
    {
        double voted = 0, favor = 0;
        foreach (var p in overlays.Where(b => b.Pieces != null).SelectMany(b => b.Pieces!))
        {
            if (p.FontWeight <= 0)
                continue;
            if (Math.Min(p.SansError, p.SerifError) > 0.25f)
                continue;
            voted += p.FontWeight;
            // The 0.0001 floor prevents a division by zero when both errors are 0.
            favor += p.FontWeight * (p.SansError - p.SerifError) / Math.Max(0.0001, p.SansError + p.SerifError);
        }
        // When the DBGS environment variable is set, the totals are printed to standard error.
        if (Environment.GetEnvironmentVariable("DBGS") != null)
            Console.Error.WriteLine($"SERIF w={voted:0} d={(voted > 0 ? favor / voted : 0):0.000}");
        return voted >= 30 && favor / voted > 0.04;
    }

    /// <summary>
    /// Candidates are unrotated pieces that have a measured stroke, are taller than 4 and have at
    /// least two trimmed characters. With fewer than three candidates, every Bold flag is left
    /// untouched.
    /// </summary>
    private static void MarkBold(List<OcrBlock> overlays)
    {
        var pieces = overlays.Where(b => b.Pieces != null).SelectMany(b => b.Pieces!)
            .Where(p => p.Rotation == 0 && p.StrokeWidth > 0 && p.Bottom - p.Top > 4 && p.Text.Trim().Length >= 2)
            .ToList();
        if (pieces.Count < 3)
            return;
        // The median is weighted by text length: each ratio is repeated once per trimmed
        // character, capped at 80, so long pieces dominate. Pieces of 2 and 5 characters
        // contribute 7 entries.
        var widths = pieces
            .SelectMany(p => Enumerable.Repeat(BoldRatio(p), Math.Clamp(p.Text.Trim().Length, 1, 80)))
            .OrderBy(r => r).ToList();
        var median = widths[widths.Count / 2];
        if (median <= 0)
            return;
        // Every candidate's flag is overwritten here. A piece is bold when its stroke is at least
        // 2.5 and its ratio is at least 1.3 times the median or reaches BoldStrokeRatio.
        foreach (var p in pieces)
            p.Bold = p.StrokeWidth >= 2.5f && (BoldRatio(p) >= median * 1.3 || BoldRatio(p) >= BoldStrokeRatio);
        // A line mostly made of bold pieces is a bold line: its remaining
        // pieces with a somewhat heavy stroke are marked bold too.
        foreach (var block in overlays.Where(b => b.Pieces is { Count: > 1 }))
        {
            int chars = 0, boldChars = 0;
            foreach (var p in block.Pieces!)
            {
                var len = p.Text.Trim().Length;
                chars += len;
                if (p.Bold)
                    boldChars += len;
            }
            // A block counts as bold when at least half of its trimmed characters are in bold
            // pieces: 5 bold characters out of 10 qualify.
            if (chars == 0 || boldChars * 2 < chars)
                continue;
            // Rows that mix bold and non-bold pieces are left as they are. In the other rows,
            // unrotated pieces with a measured stroke and a ratio at least 1.1 times the median
            // become bold, including pieces the candidate filter excluded, such as one-character
            // pieces.
            var lowBoldRows = block.Pieces.GroupBy(p => p.Row)
                .Where(g => g.Select(p => p.Bold).Distinct().Count() > 1)
                .Select(g => g.Key).ToHashSet();
            foreach (var p in block.Pieces)
                if (!lowBoldRows.Contains(p.Row) && p.Rotation == 0 && p.StrokeWidth > 0 && BoldRatio(p) >= median * 1.1)
                    p.Bold = true;
        }
    }
}
