namespace Odak.Ocr.Layout;

using System;
using System.Collections.Generic;
using System.Linq;
using RapidOcrNet;
using SkiaSharp;
using Odak.Models;

internal static partial class OcrPageBuilder {

    #region Page-level background erase (rules + overlap-only text)

    /// Overlay colors were post-classified; paste back the raw per-piece ink.
    private static void NormalizePieceColors(List<OcrBlock> overlays) {
        foreach (OcrTextPiece p in overlays.Where(b => b.Pieces != null).SelectMany(b => b.Pieces!)) {
            // Zero marks no raw ink, so the classified color is left in place.
            if (p.InkRaw != 0) {
                p.Color = p.InkRaw;
            }
        }
    }

    // A "gray-ish" ink snapped to pure black/white when its chroma is tiny (screen
    // antialiasing) but a real brand color stays exact.
    private static SKColor SnapNeutral(SKColor c) {
        int mx = Math.Max(c.Red, Math.Max(c.Green, c.Blue));
        int mn = Math.Min(c.Red, Math.Min(c.Green, c.Blue));
        // Example: (200,180,40) has spread 160 and stays exact; (120,118,115) has spread 5 and
        // luma about 118, so it becomes black.
        if (mx - mn >= 48 || (mx >= 50 && mx - mn >= mx * 0.35)) {
            return c; // real hue (or a clearly saturated gray ~0.35) — a brand color stays exact
        }
        int luma = Luma(c);
        if (luma < 130) return SKColors.Black;  // darker than mid-gray -> black
        // Luma between 130 and 205 falls through to a neutral gray of that luma.
        if (luma > 205) return SKColors.White;  // lighter -> white; deliberate mids (~147) stay exact
        return new SKColor((byte)luma, (byte)luma, (byte)luma);
    }

    /// Copies the page pixels and erases every overlay piece that is not marked Keep.
    private static SKColor[] ErasePage(PixelView pv, List<OcrBlock> overlays) {
        SKColor[] outPx = (SKColor[])pv.Px.Clone();
        foreach (OcrBlock block in overlays) {
            if (block.Pieces == null) continue;
            foreach (OcrTextPiece p in block.Pieces) {
                if (p.Keep) continue;
                EraseRect(pv, outPx, p);
            }
        }
        return outPx;
    }

    private static void EraseRect(PixelView pv, SKColor[] outPx, OcrTextPiece p) {
        SKColor ink = new(p.InkRaw);
        SKColor back = new(p.BackRaw);
        int x0 = Math.Clamp((int)Math.Floor(p.Left) - 1, 0, pv.W - 1);
        int y0 = Math.Clamp((int)Math.Floor(p.Top) - 1, 0, pv.H - 1);
        // Grown by one pixel past the floor/ceil corners on every side; x1 is at least x0 + 1, so
        // the box is never empty before growth.
        int x1 = Math.Clamp((int)Math.Ceiling(p.Right) + 1, x0 + 1, pv.W);
        int y1 = Math.Clamp((int)Math.Ceiling(p.Bottom) + 1, y0 + 1, pv.H);
        // The text detector's corners often end a few pixels short of the glyph stems, and the
        // stems are exactly the pixels that overlap a form rule — grow the erase box outward
        // while the edge pixels still hold enough ink to be glyph, not page paper.
        (x0, y0, x1, y1) = GrowToInk(pv, x0, y0, x1, y1, ink);
        int w = x1 - x0;
        int h = y1 - y0;
        // Boxes thinner than two pixels cannot hold a rule and a glyph apart, so nothing is
        // erased.
        if (w < 2 || h < 2) return;

        // Only the OCR back color counts as background here, so any pixel farther than
        // RuleThreshold from it counts toward rule coverage.
        var palette = new List<SKColor> { back };
        // Example: a 40x14 box gives span 14; a 4x3 box still gives 6, so tiny boxes need a real
        // outside run to call a rule.
        int span = Math.Max(6, Math.Min(w, h)); // run length that reads as a rule line
        // Any nonzero rotation is treated as vertical text, which swaps which direction gets the
        // looser rule test.
        bool vertical = p.Rotation != 0f;
        int[] rowCount = new int[h], colCount = new int[w];
        for (int ry = 0; ry < h; ry++) {
            for (int rx = 0; rx < w; rx++) {
                if (NonBg(pv, palette, x0 + rx, y0 + ry, RuleThreshold)) {
                    rowCount[ry]++;
                    colCount[rx]++;
                }
            }
        }
        bool[] rowRule = new bool[h], colRule = new bool[w];
        for (int ry = 0; ry < h; ry++) {
            rowRule[ry] = IsRuleRow(pv, palette, y0 + ry, rowCount[ry] / (double)w, x0, x1, vertical, span, RuleThreshold);
        }
        for (int rx = 0; rx < w; rx++) {
            colRule[rx] = IsRuleCol(pv, palette, x0 + rx, colCount[rx] / (double)h, y0, y1, vertical, span, RuleThreshold);
        }
        // Rule rows are skipped entirely and rule columns pixel by pixel, so a form line crossing
        // the text survives with its original ink.
        for (int ry = 0; ry < h; ry++) {
            if (rowRule[ry]) continue; // keep the whole line (its ink is the ground truth)
            // The fill is computed per row, so a background gradient across the box is followed
            // row by row rather than flattened.
            SKColor fill = RowFill(pv, x0, x1, y0 + ry, colRule, ink, back);
            int rowStart = (y0 + ry) * pv.W;
            for (int rx = 0; rx < w; rx++) {
                if (colRule[rx]) continue;
                outPx[rowStart + x0 + rx] = fill;
            }
        }
    }

    /// Background estimate for a masked row: the mean of a few unmasked pixels at each end.
    /// When both ends are far from the ink and close together, average them; otherwise take
    /// an end that is close to the OCR back, and fall back to the back itself.
    private static SKColor RowFill(PixelView pv, int x0, int x1, int y, bool[] keepCol, SKColor ink, SKColor back) {
        int w = x1 - x0;
        // One to three samples per end; e.g. w 25 takes 2, and w under 20 takes 1.
        int take = Math.Max(1, Math.Min(3, w / 10));
        var left = new List<SKColor>();
        for (int rx = 0; rx < w && left.Count < take; rx++) {
            // Columns within two of a kept rule column are skipped, so the rule's antialiased edge
            // never leaks into the fill.
            if (!NearKeep(keepCol, rx)) left.Add(pv.Get(x0 + rx, y));
        }
        var right = new List<SKColor>();
        for (int rx = w - 1; rx >= 0 && right.Count < take; rx--) {
            if (!NearKeep(keepCol, rx)) right.Add(pv.Get(x0 + rx, y));
        }
        if (left.Count == 0 || right.Count == 0) return back; // row is one giant rule
        SKColor l = MeanColor(left), r = MeanColor(right);
        // The distances are sums over R, G and B, so 150 means clearly unlike the ink and rules
        // out a stem caught at the box edge.
        bool leftOk = ColorDistance(l, ink) > 150, rightOk = ColorDistance(r, ink) > 150;
        // Both ends agree, so their average is used, even when it drifts from the OCR back color.
        if (leftOk && rightOk && ColorDistance(l, r) < 30) {
            return new SKColor((byte)((l.Red + r.Red) / 2), (byte)((l.Green + r.Green) / 2), (byte)((l.Blue + r.Blue) / 2));
        }
        if (leftOk && ColorDistance(l, back) < 60) return l;
        if (rightOk && ColorDistance(r, back) < 60) return r;
        return back;
    }

    private static bool NearKeep(bool[] keep, int i) {
        int lo = Math.Max(0, i - 2), hi = Math.Min(keep.Length - 1, i + 2);
        for (int k = lo; k <= hi; k++) if (keep[k]) return true;
        return false;
    }

    // OCR-detected word corners often sit a pixel or two inside the ink. Per-ring growth:
    // a ring with some ink widens the box, a ring that is more than 60% ink (a rule) stops
    // the growth on that side; hard cap about half the glyph size.
    private static (int x0, int y0, int x1, int y1) GrowToInk(PixelView pv, int x0, int y0, int x1, int y1, SKColor ink) {
        // Caps come from the short side; e.g. a 20x80 box may grow 10 pixels vertically and 12
        // horizontally.
        int glyph = Math.Min(y1 - y0, x1 - x0);
        int capV = Math.Max(2, (int)(glyph * 0.5));
        int capH = Math.Max(2, (int)(glyph * 0.6));
        int top = y0, bottom = y1, left = x0, right = x1;
        // Top and bottom grow first, and the left and right scans then span the grown rows, so
        // corner ink is reached.
        for (int s = 1; s <= capV && y0 - s >= 0; s++) {
            double cov = InkCoverage(pv, ink, x0, x1, y0 - s, y0 - s + 1);
            // A ring that is mostly ink is a rule line, so growth on that side stops before it and
            // the rule is kept.
            if (cov > 0.6) break;
            // A ring with no ink does not move the edge, but the scan goes on, so ink past a
            // one-pixel gap is still picked up.
            if (cov > 0) top = y0 - s;
        }
        // y1 is exclusive, so s starts at 0 and the row at y1 itself is the first ring below.
        for (int s = 0; s < capV && y1 + s < pv.H; s++) {
            double cov = InkCoverage(pv, ink, x0, x1, y1 + s, y1 + s + 1);
            if (cov > 0.6) break;
            if (cov > 0) bottom = y1 + s + 1;
        }
        for (int s = 1; s <= capH && x0 - s >= 0; s++) {
            double cov = InkCoverage(pv, ink, x0 - s, x0 - s + 1, top, bottom);
            if (cov > 0.6) break;
            if (cov > 0) left = x0 - s;
        }
        for (int s = 0; s < capH && x1 + s < pv.W; s++) {
            double cov = InkCoverage(pv, ink, x1 + s, x1 + s + 1, top, bottom);
            if (cov > 0.6) break;
            if (cov > 0) right = x1 + s + 1;
        }
        // One more pixel of margin is added on each side, clamped to the page.
        return (Math.Max(0, left - 1), Math.Max(0, top - 1), Math.Min(pv.W, right + 1), Math.Min(pv.H, bottom + 1));
    }

    private static double InkCoverage(PixelView pv, SKColor ink, int x0, int x1, int y0, int y1) {
        int strong = 0, area = 0;
        for (int ry = y0; ry < y1; ry++) {
            for (int rx = x0; rx < x1; rx++) {
                area++;
                if (ColorDistance(pv.Get(rx, ry), ink) <= InkThreshold) strong++;
            }
        }
        return area == 0 ? 0 : strong / (double)area;
    }

    // Outside the page counts as background; inside, a pixel is non-background when it is
    // farther than thr from every palette color.
    private static bool NonBg(PixelView pv, List<SKColor> palette, int x, int y, int thr) {
        // Outside the page counts as background, so a rule can never be inferred from a span that
        // runs off the page.
        if (x < 0 || y < 0 || x >= pv.W || y >= pv.H) return false;
        return PaletteDistance(pv.Get(x, y), palette) > thr;
    }

    // Fraction of the len pixels stepping (dx, dy) away from (x, y) that are non-background.
    private static double SpanFraction(PixelView pv, List<SKColor> palette, int x, int y, int dx, int dy, int len, int thr) {
        if (len <= 0) return 0;
        int run = 0;
        for (int i = 1; i <= len; i++) {
            if (NonBg(pv, palette, x + dx * i, y + dy * i, thr)) run++;
        }
        return run / (double)len;
    }

    private static bool IsRuleRow(PixelView pv, List<SKColor> palette, int y, double cov, int x0, int x1, bool vertical, int span, int thr) {
        // Half or less of the row is ink, so it is glyph strokes rather than a rule.
        if (cov <= 0.5) return false;
        // A rule row has to keep running past both ends of the box; text whose ink only fills the
        // box does not.
        bool rowOpen = SpanFraction(pv, palette, x0, y, -1, 0, span, thr) >= 0.9;
        bool rowClose = SpanFraction(pv, palette, x1 - 1, y, 1, 0, span, thr) >= 0.9;
        if (vertical) return cov > 0.6 && rowOpen && rowClose;
        // A horizontal line in upright text may also qualify without outside runs when it is
        // almost solid and at least three spans long.
        return (rowOpen && rowClose) || (cov > 0.85 && x1 - x0 >= span * 3);
    }

    private static bool IsRuleCol(PixelView pv, List<SKColor> palette, int x, double cov, int y0, int y1, bool vertical, int span, int thr) {
        if (cov <= 0.5) return false;
        bool colTop = SpanFraction(pv, palette, x, y0, 0, -1, span, thr) >= 0.9;
        bool colBottom = SpanFraction(pv, palette, x, y1 - 1, 0, 1, span, thr) >= 0.9;
        // The looser test applies along the text direction, so for rotated text it is the columns
        // that can qualify without outside runs.
        if (vertical) return (colTop && colBottom) || (cov > 0.85 && y1 - y0 >= span * 3);
        return cov > 0.6 && colTop && colBottom;
    }

    #endregion

    #region Pixel encoding helpers

    private static byte[]? EncodeRegion(SKColor[] px, int pw, int ph, float left, float top, float right, float bottom) {
        int x0 = Math.Clamp((int)Math.Floor(left), 0, pw - 1);
        int y0 = Math.Clamp((int)Math.Floor(top), 0, ph - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(right), x0 + 1, pw);
        int y1 = Math.Clamp((int)Math.Ceiling(bottom), y0 + 1, ph);
        int w = x1 - x0, h = y1 - y0;
        // Regions under 4x4 pixels give null rather than an image.
        if (w < 4 || h < 4) return null;
        var sub = new SKColor[w * h];
        // Copies row by row; px is row-major with stride pw.
        for (int y = 0; y < h; y++) Array.Copy(px, (y0 + y) * pw + x0, sub, y * w, w);
        using var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        bmp.Pixels = sub;
        using var img = SKImage.FromBitmap(bmp);
        using SKData data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }

    private static int Luma(SKColor c) => (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;

    private static int ColorDistance(SKColor a, SKColor b) =>
        Math.Abs(a.Red - b.Red) + Math.Abs(a.Green - b.Green) + Math.Abs(a.Blue - b.Blue);

    /// max-min channel spread.
    private static int Chroma(SKColor c) =>
        Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue));

    /// <summary>
    /// Index is floor(count * q) clamped; the list has to be sorted and non-empty, or the clamp
    /// range is inverted.
    /// </summary>
    private static int Pct(List<int> sorted, double q) => sorted[Math.Clamp((int)(sorted.Count * q), 0, sorted.Count - 1)];

    private static SKColor MeanColor(List<SKColor> colors) {
        long r = 0, g = 0, b = 0;
        foreach (SKColor c in colors) { r += c.Red; g += c.Green; b += c.Blue; }
        // An empty list yields black rather than a division by zero.
        int n = Math.Max(1, colors.Count);
        return new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    private static SKColor MedianColor(List<SKColor> colors) {
        // m is Count/2, so an even count takes the upper middle; an empty list throws.
        int m = colors.Count / 2;
        byte r = colors.Select(c => c.Red).OrderBy(v => v).ElementAt(m);
        byte g = colors.Select(c => c.Green).OrderBy(v => v).ElementAt(m);
        byte b = colors.Select(c => c.Blue).OrderBy(v => v).ElementAt(m);
        return new SKColor(r, g, b);
    }

    /// Most common color cluster (4-bit/channel bins), averaged — robust against the few
    /// outlier pixels (strokes crossing the corner) that make mean/median report gray.
    private static SKColor ModeColor(List<SKColor> samples) {
        if (samples.Count == 0) return SKColors.White;
        var bins = new Dictionary<int, (int n, long r, long g, long b)>();
        foreach (SKColor c in samples) {
            // 12-bit key: e.g. (255,128,0) goes to bin 0xF80.
            int key = ((c.Red >> 4) << 8) | ((c.Green >> 4) << 4) | (c.Blue >> 4);
            bins.TryGetValue(key, out var cur);
            bins[key] = (cur.n + 1, cur.r + c.Red, cur.g + c.Green, cur.b + c.Blue);
        }
        // On a tie MaxBy keeps the first bin reached.
        var best = bins.Values.MaxBy(v => v.n);
        return new SKColor((byte)(best.r / best.n), (byte)(best.g / best.n), (byte)(best.b / best.n));
    }

    /// Coarse mode (3 bits/channel) for soft antialiased dark fringes — 4-bit bins split a dark
    /// fringe from the pure-ink dominant into two cells.
    private static SKColor CoarseMode(List<SKColor> samples) {
        // Unlike ModeColor there is no empty check, so an empty list makes MaxBy return a zeroed
        // tuple and the division throws.
        var bins = new Dictionary<int, (int n, long r, long g, long b)>();
        foreach (SKColor c in samples) {
            int key = ((c.Red >> 5) << 6) | ((c.Green >> 5) << 3) | (c.Blue >> 5);
            bins.TryGetValue(key, out var cur);
            bins[key] = (cur.n + 1, cur.r + c.Red, cur.g + c.Green, cur.b + c.Blue);
        }
        var best = bins.Values.MaxBy(v => v.n);
        return new SKColor((byte)(best.r / best.n), (byte)(best.g / best.n), (byte)(best.b / best.n));
    }

    #endregion

    #region Graphic-text promotion: stamps and logos

    /// Finds stamps/seals whose text lines came back as slanted text blocks. Each block's box
    /// gives an angle along its longest side; lines whose angle differs clearly from the
    /// dominant slant of the page become image regions.
    private static List<LayoutRegion> FindSlantedStamps(RapidOcrNet.OcrResult result, int w, int h) {
        var boxed = new List<(float angle, float x0, float y0, float x1, float y1, int chars, float aspect)>();
        foreach (var block in result.TextBlocks) {
            if (string.IsNullOrWhiteSpace(block.Text)) continue;
            var box = block.BoxPoints;
            if (box == null || box.Length < 4) continue;
            float dx0 = box[1].X - box[0].X, dy0 = box[1].Y - box[0].Y;
            float dx1 = box[2].X - box[1].X, dy1 = box[2].Y - box[1].Y;
            float side0 = MathF.Sqrt(dx0 * dx0 + dy0 * dy0);
            float side1 = MathF.Sqrt(dx1 * dx1 + dy1 * dy1);
            bool longestIs0 = side0 >= side1;
            // The angle follows the longer side, so a line's slant comes out the same whichever
            // corner the detector started from.
            float angle = MathF.Atan2(longestIs0 ? dy0 : dy1, longestIs0 ? dx0 : dx1) * 180f / MathF.PI;
            while (angle > 90f) angle -= 180f;
            while (angle <= -90f) angle += 180f;
            float minX = box.Min(p => p.X), maxX = box.Max(p => p.X);
            float minY = box.Min(p => p.Y), maxY = box.Max(p => p.Y);
            float aspect = Math.Max(side0, side1) / Math.Max(1f, Math.Min(side0, side1));
            boxed.Add((angle, minX, minY, maxX, maxY, block.Text.Trim().Length, aspect));
        }
        // Only elongated lines of three or more characters, level or slanted, set the dominant
        // slant; with none, level text (0) is the reference.
        List<float> angles = boxed.Where(b => b.chars >= 3 && b.aspect >= 2f)
            .Select(b => b.angle).OrderBy(a => a).ToList();
        // This is the upper median of the line angles.
        float dominant = angles.Count > 0 ? angles[angles.Count / 2] : 0f;
        var stamps = new List<LayoutRegion>();
        foreach (var b in boxed) {
            float diff = Math.Abs(b.angle - dominant);
            // Diffs above 78 degrees are close to perpendicular to the dominant slant and are
            // skipped rather than promoted.
            if (diff < 12f || diff > 78f || b.chars < 3 || b.aspect < 1.8f) continue; // not a stamp glyph / too short to be one
            // The box gets 4% padding on each side, clamped to the page.
            float pad = (b.y1 - b.y0) * 0.04f, padX = (b.x1 - b.x0) * 0.04f;
            stamps.Add(new LayoutRegion {
                Label = "image",
                Score = 1f,
                Left = Math.Max(0f, b.x0 - padX),
                Top = Math.Max(0f, b.y0 - pad),
                Right = Math.Min(w, b.x1 + padX),
                Bottom = Math.Min(h, b.y1 + pad),
            });
        }
        return stamps;
    }

    /// A slanted-text cluster (stamp/seal) is really one image, not a pile of text lines.
    /// Text pieces lying mostly inside a stamp are pulled out of their blocks (emptied blocks
    /// are dropped) and one image block per stamp takes their place.
    private static void ConvertStampText(List<OcrBlock> blocks, List<LayoutRegion> stamps) {
        foreach (LayoutRegion st in stamps) {
            float sArea = Math.Max(1f, st.Area);
            bool any = false;
            int order = 0;
            // Iterates over a copy, since emptied blocks are removed during the loop.
            foreach (OcrBlock b in blocks.ToList()) {
                if (b.Kind is OcrBlockKind.Image or OcrBlockKind.Chart) continue;
                if (b.Pieces == null) continue;
                int removed = b.Pieces.RemoveAll(p => {
                    float ox = Math.Min(p.Right, st.Right) - Math.Max(p.Left, st.Left);
                    float oy = Math.Min(p.Bottom, st.Bottom) - Math.Max(p.Top, st.Top);
                    float pArea = Math.Max(1f, (p.Right - p.Left) * (p.Bottom - p.Top));
                    // most of the piece inside the stamp, and the intersection covers at least half the stamp
                    return ox > 0 && oy > 0 && ox * oy >= pArea * 0.8f && ox * oy >= sArea * 0.5f;
                });
                if (removed > 0) {
                    any = true;
                    // The image takes the Order of the last block it drew from, so it sits there
                    // in reading order.
                    order = b.Order;
                    if (b.Pieces.Count == 0) blocks.Remove(b);
                }
            }
            if (any) {
                blocks.Add(new OcrBlock {
                    Kind = OcrBlockKind.Image,
                    Label = "image",
                    Order = order,
                    Left = st.Left,
                    Top = st.Top,
                    Right = st.Right,
                    Bottom = st.Bottom,
                });
            }
        }
    }

    // A layout model labels a logo "image" whenever the mark is graphic, while the small
    // wordmark beside it stays text. Colored-ink text that sits snug under/beside an image is
    // merged into that image (gray/black ink is plain text); colored text with a low score,
    // few rows and little text that sits beside no image becomes an image of its own.
    private static void PromoteGraphicText(PixelView pv, List<OcrBlock> blocks, float pageLineH) {
        // Only foreground images take wordmarks; background images are left out.
        List<OcrBlock> images = blocks.Where(b => b.Kind == OcrBlockKind.Image && !b.IsBackground).ToList();
        bool dbg = Environment.GetEnvironmentVariable("DBGR") != null;
        foreach (OcrBlock b in blocks.ToList()) {
            if (b.Kind is OcrBlockKind.Image or OcrBlockKind.Chart) continue;
            if (b.BoxFill != 0 || b.BoxStroke != 0) continue; // a drawn box is a field, not a wordmark
            List<OcrTextPiece>? pieces = b.Pieces;
            if (pieces == null || pieces.Count == 0) continue;
            float chroma = InkChroma(pv, pieces);
            if (dbg) Console.Error.WriteLine($"PROMOTE? '{b.Text.Replace('\n', ' ')}' chroma={chroma:0} score={pieces.Average(p => p.Score):0.00}");
            // Below 16 the ink is treated as neutral and the block stays text.
            if (chroma < ColoredInkChroma) continue; // gray/black ink = text, never a wordmark
            // line height = median single piece
            float ph = pieces.Select(p => p.Bottom - p.Top).OrderBy(v => v).ElementAt(pieces.Count / 2);
            OcrBlock? logo = images.FirstOrDefault(img => IsLogoText(b, img, ph, pageLineH));
            if (logo != null) {
                logo.Left = Math.Min(logo.Left, b.Left);
                logo.Top = Math.Min(logo.Top, b.Top);
                logo.Right = Math.Max(logo.Right, b.Right);
                logo.Bottom = Math.Max(logo.Bottom, b.Bottom);
                // The merged image grows to the union of both boxes; the text block itself is
                // removed.
                blocks.Remove(b);
            } else if (pieces.Average(p => p.Score) < 0.9f
                       && pieces.Select(p => p.Row).Distinct().Count() <= 3
                       && b.Text.Trim().Length <= 40) {
                // broken symbol-as-text: colored ink + a low piece score + few lines + short
                // text is a mark OCR half-read, not a customer wordmark — turn it into a drawn
                // image. The score/line-count guards keep the perfect colored logos untouched.
                b.Kind = OcrBlockKind.Image;
                b.Label = "signature";
                b.Pieces = null;
                b.Lines = null;
                b.Text = string.Empty;
                // The new image is added to images, so blocks handled later can merge into it as a
                // wordmark.
                images.Add(b);
            }
        }
    }

    /// Wordmark = text directly under OR beside an image: snug perpendicular gap
    /// (≤ one text line) and overlapping horizontal/vertical extent, never a heading far above.
    private static bool IsLogoText(OcrBlock text, OcrBlock img, float ph, float pageLineH) {
        float iw = img.Right - img.Left, ih = img.Bottom - img.Top;
        float tw = text.Right - text.Left, th = text.Bottom - text.Top;
        float above = Math.Max(text.Top - img.Bottom, img.Top - text.Bottom); // <0 = overlap
        float cx = (text.Left + text.Right) / 2f;
        // The under/over case: a gap up to one line plus 2 px, overlap no deeper than half the
        // text height, the text center inside the image's span, and width at most 1.6 times the
        // image's.
        if (above <= ph * 1.0f + 2f && above > -th * 0.5f && cx >= img.Left && cx <= img.Right &&
            tw <= iw * 1.6f && text.Left >= img.Left - iw * 0.35f && text.Right <= img.Right + iw * 0.35f) return true;
        float beside = Math.Max(text.Left - img.Right, img.Left - text.Right);
        float ovH = Math.Min(text.Bottom, img.Bottom) - Math.Max(text.Top, img.Top);
        // beside the mark: within half a text line (at least 6px), overlapping vertically,
        // and only for text at least twice the page's line height
        float besideGap = Math.Max(ph * 0.5f, 6f);
        // Example: ph 30 and pageLineH 12 give a side gap up to 15 px, and the 2x height rule
        // holds, since 30 >= 24.
        return beside <= besideGap && beside > -tw * 0.2f && ovH >= Math.Min(th, ih) * 0.6f && ph >= pageLineH * 2f;
    }

    #endregion
}
