using System;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{
    // Splits lines whose pieces don't all match the line's own color or stroke,
    // or analyzes a single piece in place. Finds runs of text in a contrasting
    // color (redlines etc.) and, when a weight toggle exists, a bolder stroke.
    private static List<OcrTextPiece> AnalyzePiece(PixelView pv, OcrTextPiece p, bool allowSplit)
    {
        int x0 = Math.Clamp((int)Math.Floor(p.Left), 0, pv.W - 1);
        int y0 = Math.Clamp((int)Math.Floor(p.Top), 0, pv.H - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(p.Right), x0 + 1, pv.W);
        int y1 = Math.Clamp((int)Math.Ceiling(p.Bottom), y0 + 1, pv.H);
        var palette = BackgroundPalette(pv, x0, y0, x1, y1);
        int area = (x1 - x0) * (y1 - y0);
        // Sample step grows with the square root of the area so roughly 60000 cells are scanned at
        // most; e.g. a 600×200 box (120000 px) gives step 2.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(area / 60000.0)));
        int sw = Math.Max(1, (x1 - x0 + step - 1) / step);
        int sh = Math.Max(1, (y1 - y0 + step - 1) / step);
        // Span is the shorter box side, floored at 6, and is the length scale the rule-row and
        // rule-column checks work with.
        int span = Math.Max(6, Math.Min(x1 - x0, y1 - y0));
        bool rotated = p.Rotation != 0;
        List<(int col, int row, SKColor color, int size)> ink = CollectInk(pv, palette, x0, y0, x1, y1, step);
        // Background has glyph anti-aliasing on it — e.g. grey fringe straddling a switch from
        // dark text to pure red. Such strips can fool the both-sides check; retry against the
        // main palette color alone before giving up on the line.
        if (ink.Count < Math.Max(4, sw * sh / 100) && palette.Count > 1)
        {
            // Keeps only the first palette color, so palette[0] stays the main background for the
            // rest of the method.
            palette = [palette[0]];
            ink = CollectInk(pv, palette, x0, y0, x1, y1, step);
        }
        p.BackRaw = (uint)palette[0];
        if (ink.Count > 0)
        {
            var colCounts = ink.GroupBy(t => t.col).ToDictionary(g => g.Key, g => g.Count());
            var rowCounts = ink.GroupBy(t => t.row).ToDictionary(g => g.Key, g => g.Count());
            // Row and column counts are turned into fill fractions of the sampled width or height
            // before the rule test; a row filled across most of the box reads as a ruled line, not
            // text.
            var ruleRows = rowCounts.Where(kv => IsRuleRow(pv, palette, kv.Key, kv.Value / (double)sw, x0, x1, rotated, span, InkThreshold)).Select(kv => kv.Key).ToHashSet();
            var ruleCols = colCounts.Where(kv => IsRuleCol(pv, palette, kv.Key, kv.Value / (double)sh, y0, y1, rotated, span, InkThreshold)).Select(kv => kv.Key).ToHashSet();
            if (ruleRows.Count > 0 || ruleCols.Count > 0)
            {
                // Ink on a rule row or rule column is dropped entirely, so glyph pixels crossing a
                // rule are lost too.
                ink = ink.Where(t => !ruleRows.Contains(t.row) && !ruleCols.Contains(t.col)).ToList();
            }
        }
        // Fewer than four ink samples are too few to estimate color or bounds, so the piece keeps
        // its box as its ink box and gets zero ink area.
        if (ink.Count < 4)
        {
            // Contrast direction follows the local background, not the line's strip.
            var fg = Luma(palette[0]) < 128 ? SKColors.White : SKColors.Black;
            p.Color = p.InkRaw = (uint)fg;
            p.InkLeft = p.Left; p.InkTop = p.Top; p.InkRight = p.Right; p.InkBottom = p.Bottom;
            p.InkArea = 0;
            p.Keep = IsIconLike(p);
            return [p];
        }
        // Main text band: dash/quote marks and fragments floating at other heights
        // (table rules, arrow markers) must not widen the band or dominate the mode.
        int bandTop = y0, bandBottom = y1 - 1;
        if (!rotated)
        {
            (bandTop, bandBottom) = MainBand(ink, y1 - y0, step);
        }
        var band = ink.Where(t => t.row >= bandTop && t.row <= bandBottom).ToList();
        List<(int col, int row, SKColor color, int size)> strong = StrongInk(band);
        // Color splitting needs a confident result of at least five characters with an inner
        // space, so there are word gaps to cut at; rotated pieces are never split.
        if (allowSplit && !rotated && p.Score >= 0.5f && p.Text.Length >= 5 && p.Text.Trim().Contains(' '))
        {
            var color = CoarseMode(strong.Select(t => t.color).ToList());
            // A distance above 110 from the mode counts as a second color; at least 20 samples and
            // 15% of the strong ink are needed, so anti-aliased edges alone don't trigger a split.
            var others = strong.Where(t => ColorDistance(t.color, color) > 110).ToList();
            if (others.Count >= 20 && others.Count >= strong.Count * 0.15)
            {
                var color2 = CoarseMode(others.Select(t => t.color).ToList());
                var split = SplitByColor(pv, palette, p, strong, color, color2, x0, x1, bandTop, bandBottom, step);
                if (split != null)
                {
                    // Each split piece is analyzed again with splitting off, which bounds the
                    // recursion at one level.
                    return split.SelectMany(s => AnalyzePiece(pv, s, allowSplit: false)).ToList();
                }
            }
        }
        var color0 = EstimateInkColor(strong, palette[0]);
        // Toward-bg anti-aliasing sits at most about half the glyph-to-background
        // distance from the true color.
        int coreLimit = Math.Max(60, ColorDistance(color0, palette[0]) / 2);
        var core = ink.Where(t => ColorDistance(t.color, color0) <= coreLimit).ToList();
        if (core.Count < 4)
        {
            // Falls back to the whole band when the color filter leaves too few points, so the
            // percentiles below never run on an empty list.
            core = band;
        }
        if (!rotated)
        {
            (int top, int bot) band2 = MainBand(core, y1 - y0, step);
            core = core.Where(t => t.row >= band2.top && t.row <= band2.bot).ToList();
        }
        p.Color = p.InkRaw = (uint)color0;
        var cols = core.Select(t => t.col).OrderBy(v => v).ToList();
        var rows = core.Select(t => t.row).OrderBy(v => v).ToList();
        // The 0.5% and 99.5% percentiles trim stray specks that would otherwise stretch the ink
        // box.
        p.InkLeft = Pct(cols, 0.005);
        // Step is added to the right and bottom because each sample stands for a step-wide cell
        // starting at its coordinate.
        p.InkRight = Pct(cols, 0.995) + step;
        p.InkTop = Pct(rows, 0.005);
        p.InkBottom = Pct(rows, 0.995) + step;
        // Each sample stands for step×step pixels; e.g. 500 samples at step 2 give an ink area of
        // 2000.
        p.InkArea = core.Count * step * step;
        p.StrokeWidth = StrokeWidth(pv, color0, coreLimit, p.InkLeft, p.InkTop, p.InkRight, p.InkBottom, rotated);
        p.Keep = IsIconLike(p);
        // Italic and contrast tests need at least 30 core samples to give a stable histogram.
        if (!rotated && core.Count >= 30)
        {
            p.Italic = IsItalic(core, step);
            p.StrokeContrast = StrokeContrast(pv, color0, coreLimit, p.InkLeft, p.InkTop, p.InkRight, p.InkBottom, p.StrokeWidth);
            if (allowSplit)
            {
                // Fonts are fitted before the weight split, so the unsplit piece carries the fit
                // errors; split pieces don't copy them.
                FitFonts(p, core, step);
                var byWeight = SplitByWeight(pv, p, core, color0, coreLimit, step);
                if (byWeight != null)
                {
                    return byWeight;
                }
            }
        }
        return [p];
    }

    // Italics: each ink point is shifted by shear*(y−midY) and binned by column;
    // a slanted shear that sharpens the column histogram by at least 12% over
    // the upright one marks the line as italic.
    private static bool IsItalic(List<(int col, int row, SKColor color, int size)> core, int step)
    {
        static double Sharpness(List<(int col, int row, SKColor color, int size)> pts, int step, double midY, double shear)
        {
            var bins = new Dictionary<int, int>();
            foreach (var (col, row, _, _) in pts)
            {
                // Shifting by shear times the distance from the mean row uprights slanted stems,
                // so they fall into fewer bins.
                int k = (int)Math.Round((col + shear * (row - midY)) / step);
                bins[k] = bins.TryGetValue(k, out var c) ? c + 1 : 1;
            }
            double s = 0;
            foreach (int c in bins.Values)
            {
                // The sum of squared bin counts grows as ink packs into fewer columns.
                s += (double)c * c;
            }
            return s;
        }
        double midY = core.Average(t => t.row);
        double upright = Sharpness(core, step, midY, 0);
        double best = 0, bestS = upright;
        foreach (double shear in new[] { 0.12, 0.18, 0.24, 0.3 })
        {
            double s = Sharpness(core, step, midY, shear);
            if (s > bestS)
            {
                bestS = s;
                best = shear;
            }
        }
        // Only a slanted shear beating upright by 12% counts; e.g. upright 1000 needs a best of at
        // least 1120.
        return best >= 0.12 && bestS >= upright * 1.12;
    }

    // Ratio of the lower-quartile vertical ink run (sampled over up to 120
    // columns) to the stem width; 0 when there are too few runs to judge.
    private static float StrokeContrast(PixelView pv, SKColor ink, int limit, float left, float top, float right, float bottom, float stem)
    {
        if (stem <= 0)
        {
            return 0;
        }
        int x0 = Math.Clamp((int)left, 0, pv.W - 1);
        int y0 = Math.Clamp((int)top, 0, pv.H - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(right), x0 + 1, pv.W);
        int y1 = Math.Clamp((int)Math.Ceiling(bottom), y0 + 1, pv.H);
        var runs = new List<int>();
        // The column step keeps the sampling to about 120 columns over the ink width.
        int step = Math.Max(1, (x1 - x0) / 120);
        for (int x = x0; x < x1; x += step)
        {
            int run = 0;
            // The loop runs one past y1 so a run touching the bottom edge is still closed and
            // recorded.
            for (int y = y0; y <= y1; y++)
            {
                if (y < y1 && ColorDistance(pv.Get(x, y), ink) <= limit)
                {
                    run++;
                }
                else if (run > 0)
                {
                    runs.Add(run);
                    run = 0;
                }
            }
        }
        if (runs.Count < 8)
        {
            return 0;
        }
        runs.Sort();
        // The lower quartile reflects thin strokes, since thick stems dominate the upper runs;
        // e.g. a quartile run of 2 over a stem of 4 gives 0.5.
        return runs[runs.Count / 4] / stem;
    }

    // One x-chunk per run of strip-columns whose gaps stay within a fifth of
    // the line height.
    private static List<(int, int)> ColumnChunks(List<(int col, int row, SKColor color, int size)> core, int step, float height)
    {
        // The gap allowed inside a chunk is 20% of the height with a floor of 2; e.g. height 20
        // allows gaps of up to 4.
        int gap = Math.Max(2, (int)Math.Round(height * 0.2));
        var cols = core.Select(t => t.col).Distinct().OrderBy(x => x).ToList();
        var chunks = new List<(int, int)>();
        // Cols is never empty here, because the only caller reaches this with at least 30 core
        // samples.
        int start = cols[0], last = cols[0];
        foreach (int x in cols.Skip(1))
        {
            if (x - last > gap)
            {
                chunks.Add((start, last + step));
                start = x;
            }
            last = x;
        }
        chunks.Add((start, last + step));
        return chunks;
    }

    // One x-chunk per space-separated word: groups the strip-columns by the
    // wordCount-1 widest gaps between consecutive columns.
    private static List<(int, int)> WordChunks(List<(int col, int row, SKColor color, int size)> core, int step, int wordCount, float height)
    {
        var cols = core.Select(t => t.col).Distinct().OrderBy(x => x).ToList();
        int spaces = wordCount - 1;
        if (spaces < 1 || cols.Count <= spaces)
        {
            return null;
        }
        // Each gap is measured from the end of one sample cell to the start of the next, so
        // touching cells give 0.
        var gaps = Enumerable.Range(1, cols.Count - 1)
            .Select(i => (idx: i, dx: cols[i] - cols[i - 1] - step))
            .OrderByDescending(g => g.dx).ToList();
        // The narrowest chosen gap must be at least 15% of the height, or it is letter spacing
        // rather than a word space.
        if (gaps[spaces - 1].dx < Math.Max(2, (int)Math.Round(height * 0.15)))
        {
            return null;
        }
        // A tie between the narrowest chosen gap and the next one leaves no clean
        // word split.
        if (spaces < gaps.Count && gaps[spaces].dx >= gaps[spaces - 1].dx)
        {
            return null;
        }
        var bounds = new List<(int, int)>();
        int first = 0;
        foreach (var g in gaps.Take(spaces).OrderBy(g => g.idx))
        {
            // Chosen gaps are put back in left-to-right order, so chunk i lines up with word i.
            bounds.Add((cols[first], cols[g.idx - 1] + step));
            first = g.idx;
        }
        bounds.Add((cols[first], cols[cols.Count - 1] + step));
        return bounds;
    }

    private static SKTypeface LoadFace(string family, SKFontStyle style)
    {
        var face = SKTypeface.FromFamilyName(family, style);
        // Returns null when the system substitutes another family, so fits never run on a fallback
        // face.
        return face != null && string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase) ? face : null;
    }

    // Fits the measured extent of each word to the word chunks in every sans and
    // serif face, keeping the best error per family.
    private static void FitFonts(OcrTextPiece p, List<(int col, int row, SKColor color, int size)> core, int step)
    {
        // Fitting runs only when every face loaded, so sans and serif errors always compare the
        // same set of faces.
        if (SansFaces.Any(f => f == null) || SerifFaces.Any(f => f == null))
        {
            return;
        }
        var words = p.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float height = p.InkBottom - p.InkTop;
        if (words.Length < 3 || height < 6)
        {
            return;
        }
        var chunks = WordChunks(core, step, words.Length, height);
        if (chunks == null)
        {
            return;
        }
        p.SansError = SansFaces.Min(f => FitError(f, words, chunks, height));
        p.SerifError = SerifFaces.Min(f => FitError(f, words, chunks, height));
        // Records the number of fitted points: two edges per word, less two.
        p.FontWeight = 2 * words.Length - 2;
    }

    private static float FitError(SKTypeface face, string[] words, List<(int p, int q)> chunks, float height)
    {
        // Measuring at size 100 with linear metrics keeps the widths free of hinting; the scale is
        // absorbed by the fitted slope.
        using var font = new SKFont(face, 100f) { Subpixel = true, LinearMetrics = true };
        var xs = new List<double>(words.Length * 2);
        var ys = new List<double>(words.Length * 2);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < words.Length; i++)
        {
            // Advance the running string rather than measuring each word alone,
            // so the preceding words and spaces count toward the offset.
            double prefix = sb.Length == 0 ? 0 : font.MeasureText(sb.ToString());
            font.MeasureText(words[i], out var rect);
            xs.Add(prefix + rect.Left);
            ys.Add(chunks[i].p);
            xs.Add(prefix + rect.Right);
            ys.Add(chunks[i].q);
            sb.Append(words[i]).Append(' ');
        }
        // Least-squares line from the measured word edges to the chunk edges; the
        // residual relative to the line height is the error.
        double mx = xs.Average(), my = ys.Average();
        double sxx = 0, sxy = 0;
        for (int i = 0; i < xs.Count; i++)
        {
            sxx += (xs[i] - mx) * (xs[i] - mx);
            sxy += (xs[i] - mx) * (ys[i] - my);
        }
        // With all measured edges equal, sxx is 0 and the slope falls back to 0 instead of
        // dividing by zero.
        double slope = sxx > 0 ? sxy / sxx : 0;
        double err = 0;
        for (int i = 0; i < xs.Count; i++)
        {
            double d = ys[i] - (my + slope * (xs[i] - mx));
            err += d * d;
        }
        // The RMS residual is divided by the ink height, so the error doesn't depend on the text
        // size.
        return (float)(Math.Sqrt(err / xs.Count) / height);
    }

    // Weight toggle splits (redlines etc. set in heavier strokes): consecutive
    // words on the same side of the geometric mean of the thickest and thinnest
    // stroke widths form one piece.
    private static List<OcrTextPiece> SplitByWeight(PixelView pv, OcrTextPiece p, List<(int col, int row, SKColor color, int size)> core, SKColor color, int limit, int step)
    {
        var words = p.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2)
        {
            return null;
        }
        float height = p.InkBottom - p.InkTop;
        if (height < 8)
        {
            return null;
        }
        var chunks = ColumnChunks(core, step, height);
        // Chunks must match words one to one, otherwise the widths can't be assigned to words.
        if (chunks.Count != words.Length)
        {
            return null;
        }
        var widths = chunks.Select(c => StrokeWidth(pv, color, limit, c.Item1, p.InkTop, c.Item2, p.InkBottom, false)).ToList();
        float max = widths.Max();
        // Zero widths are skipped as unmeasurable; if all are zero, min is 0 and no split happens.
        float min = widths.Where(v => v > 0).DefaultIfEmpty(0).Min();
        // Needs a stroke of at least 2.5 px and a 35% thickness spread, so ordinary stroke noise
        // doesn't split lines.
        if (min <= 0 || max < 2.5f || max / min < 1.35f)
        {
            return null;
        }
        // The geometric mean splits in ratio terms; e.g. widths of 2 and 4.5 give a threshold of
        // 3.
        double threshold = Math.Sqrt(max * min);
        var pieces = new List<OcrTextPiece>();
        int w0 = 0;
        while (w0 < words.Length)
        {
            bool bold = widths[w0] >= threshold;
            int w1 = w0;
            while (w1 + 1 < words.Length && (widths[w1 + 1] >= threshold) == bold)
            {
                w1++;
            }
            var runWidths = widths.Skip(w0).Take(w1 - w0 + 1).OrderBy(v => v).ToList();
            pieces.Add(new OcrTextPiece
            {
                Text = string.Join(" ", words.Skip(w0).Take(w1 - w0 + 1)),
                Left = w0 == 0 ? p.Left : chunks[w0].Item1 - 1,
                Right = w1 == words.Length - 1 ? p.Right : chunks[w1].Item2 + 1,
                Top = p.Top, Bottom = p.Bottom, Row = p.Row, Col = p.Col, Score = p.Score, Rotation = p.Rotation,
                Color = p.Color, InkRaw = p.InkRaw, BackRaw = p.BackRaw,
                InkLeft = chunks[w0].Item1, InkRight = chunks[w1].Item2, InkTop = p.InkTop, InkBottom = p.InkBottom,
                InkArea = p.InkArea * (chunks[w1].Item2 - chunks[w0].Item1) / Math.Max(1, p.InkRight - p.InkLeft),
                StrokeWidth = runWidths[runWidths.Count / 2],
                StrokeContrast = p.StrokeContrast,
                Italic = p.Italic,
            });
            w0 = w1 + 1;
        }
        // A single run means all words fell on one side, so the piece is left whole.
        if (pieces.Count < 2)
        {
            return null;
        }
        return pieces;
    }
}
