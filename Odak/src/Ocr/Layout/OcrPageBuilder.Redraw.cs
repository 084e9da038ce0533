using Odak.Models;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{
    private static readonly HashSet<string> ImageLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "image", "figure", "chart", "seal", "header_image", "footer_image"
    };

    private static readonly SKTypeface[] SansFaces =
    [
        LoadFace("Arial", SKFontStyle.Normal),
        LoadFace("Arial", SKFontStyle.Bold)
    ];

    private static readonly SKTypeface[] SerifFaces =
    [
        LoadFace("Times New Roman", SKFontStyle.Normal),
        LoadFace("Times New Roman", SKFontStyle.Bold)
    ];

    /// <summary>A piece's stroke width relative to its height.</summary>
    internal static double BoldRatio(OcrTextPiece p) => p.StrokeWidth / (p.Bottom - p.Top);

    /// <summary>Folds an image object into one at least as large that covers at least 80% of it,
    /// growing that box to hold both, until no such pair is left.</summary>
    private static void MergeNestedObjects(List<OcrBlock> blocks)
    {
        bool merged = true;
        while (merged)
        {
            merged = false;
            var objects = blocks.Where(b => b.Kind == OcrBlockKind.Image && !b.IsBackground).ToList();
            foreach (var a in objects)
            {
                float aArea = Math.Max(1f, (a.Right - a.Left) * (a.Bottom - a.Top));
                // The partner must be at least as large as a and cover 80% of a's area. The
                // 1-pixel floor on aArea keeps a degenerate box from matching everything.
                var b = objects.FirstOrDefault(o => o != a
                    && (o.Right - o.Left) * (o.Bottom - o.Top) >= aArea
                    && Math.Max(0f, Math.Min(a.Right, o.Right) - Math.Max(a.Left, o.Left))
                       * Math.Max(0f, Math.Min(a.Bottom, o.Bottom) - Math.Max(a.Top, o.Top))
                       >= aArea * 0.8f);
                if (b == null) continue;
                b.Left = Math.Min(b.Left, a.Left);
                b.Top = Math.Min(b.Top, a.Top);
                b.Right = Math.Max(b.Right, a.Right);
                b.Bottom = Math.Max(b.Bottom, a.Bottom);
                blocks.Remove(a);
                merged = true;
                // blocks has changed and the objects snapshot is stale, so the scan restarts from
                // scratch. It ends only after a full pass finds no pair, and each merge removes
                // one block.
                break;
            }
        }
    }

    /// <summary>Drops kept pieces whose centre lies inside a rendered image object, and any block
    /// left empty by that which draws no box and is no table.</summary>
    private static void DropIconPiecesUnderObjects(List<OcrBlock> blocks)
    {
        var objects = blocks.Where(b => b.Kind == OcrBlockKind.Image && !b.IsBackground
            && !b.Overlay && b.ImagePng != null).ToList();
        if (objects.Count == 0) return;
        // The loop iterates a copy because blocks may shrink inside it.
        foreach (var bl in blocks.ToList())
        {
            // Other image blocks are skipped, so image objects never drop each other.
            if (bl.Kind == OcrBlockKind.Image || bl.Pieces == null) continue;
            int before = bl.Pieces.Count;
            bl.Pieces.RemoveAll(p => p.Keep && objects.Any(o => (p.Left + p.Right) / 2 >= o.Left
                && (p.Left + p.Right) / 2 <= o.Right && (p.Top + p.Bottom) / 2 >= o.Top
                && (p.Top + p.Bottom) / 2 <= o.Bottom));
            // Only blocks that this pass emptied are removed. Blocks that were already empty,
            // tables, and blocks that draw a filled or stroked box stay.
            if (bl.Pieces.Count != before && bl.Pieces.Count == 0 && bl.Kind != OcrBlockKind.Table
                && bl.BoxFill == 0 && bl.BoxStroke == 0) blocks.Remove(bl);
        }
    }

    /// <summary>Redraws a region whose ink is made of horizontal and vertical strokes as straight
    /// lines on a transparent PNG, scaled up to three times. Null when the region is too small,
    /// holds too little ink, or the lines cannot account for most of it.</summary>
    private static byte[] RedrawLines(PixelView pv, InkGrid grid, Func<int, int, bool> member,
        float left, float top, float right, float bottom, SKColor paper, float unit)
    {
        int l = Math.Clamp((int)Math.Floor(left), 0, pv.W - 1);
        int t = Math.Clamp((int)Math.Floor(top), 0, pv.H - 1);
        // At least one pixel wide and tall after clamping, so w and h are always at least 1 before
        // the size check.
        int r = Math.Clamp((int)Math.Ceiling(right), l + 1, pv.W);
        int b = Math.Clamp((int)Math.Ceiling(bottom), t + 1, pv.H);
        int w = r - l, h = b - t;
        if (w < 2 || h < 2) return null;

        bool[] ink = new bool[w * h], strong = new bool[w * h];
        int[] dist = new int[w * h];
        int total = 0;
        int brightest = 0;
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int x = l + i, y = t + j;
                if (!member(x, y)) continue;
                SKColor c = pv.Get(x, y);
                int d = ColorDistance(c, paper);
                // Faint pixels (distance to paper of 100 or less) and pixels recognised as overlay
                // text ink are left out of both the ink and the total.
                if (d <= 100 || grid.IsText(x, y, c)) continue;
                ink[j * w + i] = true; dist[j * w + i] = d;
                brightest = Math.Max(brightest, d); total++;
            }
        // Strong ink is measured against the region's own darkest ink, not a fixed level.
        int strongMin = Math.Clamp(brightest * 6 / 10, 110, 200);
        for (int k = 0; k < ink.Length; k++) strong[k] = ink[k] && dist[k] > strongMin;
        // This check comes after strong is filled only because that loop is cheap. Fewer than 8
        // ink pixels cannot give a reliable line fit.
        if (total < 8) return null;

        // Shortest run, widest gap and thickest stroke a line may have, in glyph units.
        int minLen = Math.Max(12, (int)(unit * 1.5f));
        int gapTol = Math.Max(2, (int)(unit * 0.35f));
        int maxThick = Math.Max(3, (int)Math.Ceiling(unit * 0.45f));
        var sweep = new LineSweep
        {
            pv = pv, l = l, t = t, w = w, h = h, ink = ink, strong = strong,
            unit = unit, minLen = minLen, gapTol = gapTol, maxThick = maxThick
        };
        List<(int c, int a, int b, int clr)> hRuns = sweep.Runs(true), vRuns = sweep.Runs(false);

        if (Environment.GetEnvironmentVariable("DBGR") is not null)
            Console.Error.WriteLine($"REDRAW? [{l},{t},{r},{b}] total={total} strong={strong.Count(v => v)} h={hRuns.Count} v={vRuns.Count}");
        if (hRuns.Count + vRuns.Count == 0) return null;
        var covered = new bool[w * h];
        var drawn = new List<(SKPoint from, SKPoint to, float width, SKColor color)>();
        // covered and drawn are attached only after the run search, since Emit fills them and Runs
        // does not need them.
        sweep.covered = covered;
        sweep.drawn = drawn;
        // Horizontal strokes are emitted before vertical ones, so where they cross, vertical
        // strokes are drawn last and on top.
        foreach (var run in hRuns) sweep.Emit(true, run.c, run.a, run.b, run.clr);
        foreach (var run in vRuns) sweep.Emit(false, run.c, run.a, run.b, run.clr);

        int coveredCount = covered.Count(v => v);
        if (Environment.GetEnvironmentVariable("DBGR") is not null)
            Console.Error.WriteLine($"REDRAW [{l},{t},{r},{b}] h={hRuns.Count} v={vRuns.Count} cover={coveredCount}/{total}");
        // At least 85% of the counted ink must lie under emitted strokes. Otherwise the redraw
        // would lose visible content, and the region is left as it was.
        if (coveredCount < total * 0.85 || drawn.Count == 0) return null;

        // The longer side is scaled towards 1600 pixels but never shrunk and never enlarged more
        // than 3×. A 400×200 region is scaled by 3 to 1200×600.
        float scale = Math.Clamp(1600f / Math.Max(w, h), 1f, 3f);
        int bw = Math.Max(1, (int)Math.Round(w * scale));
        int bh = Math.Max(1, (int)Math.Round(h * scale));
        using var bmp = new SKBitmap(bw, bh, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Butt
            };
            foreach (var (from, to, width, color) in drawn)
            {
                paint.Color = color;
                // Widths and endpoints are in region pixels and scale together, so stroke
                // proportions survive the upscale.
                paint.StrokeWidth = width * scale;
                canvas.DrawLine(from.X * scale, from.Y * scale, to.X * scale, to.Y * scale, paint);
            }
        }
        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Encode can return null, and then the method returns null, as for a rejected region.
        return data?.ToArray();
    }

    /// <summary>Fills the parts of a frame ring that the given blocks cover with pixels copied
    /// from a whole number of pattern periods away along the same side of the ring. Null when
    /// no block touches the ring.</summary>
    private static SKColor[] RepairFrame(SKColor[] px, int w, int h, FrameRing ring,
        List<OcrBlock> holes)
    {
        var hole = new bool[w * h];

        bool InRing(int x, int y) =>
            x >= ring.OutL && x < ring.OutR && y >= ring.OutT && y < ring.OutB
            && !(x >= ring.InL && x < ring.InR && y >= ring.InT && y < ring.InB);

        int Period(bool horizontal, int b0, int b1, int a0, int a1)
        {
            int n = a1 - a0;
            // A side shorter than RuleThreshold, or of zero thickness, gets period 0, and its
            // holes stay unfilled.
            if (n < RuleThreshold || b1 <= b0) return 0;
            var prof = new double[n];
            var ok = new bool[n];
            for (int k = 0; k < n; k++)
            {
                double acc = 0; bool allowed = true;
                for (int b = b0; b < b1; b++)
                {
                    int x = horizontal ? a0 + k : b, y = horizontal ? b : a0 + k;
                    // A column or row touching a hole is marked unusable, so covered pixels never
                    // feed the period estimate.
                    if (hole[y * w + x]) { allowed = false; break; }
                    acc += Luma(px[y * w + x]);
                }
                prof[k] = acc / (b1 - b0);
                ok[k] = allowed;
            }
            double best = double.MaxValue;
            var cost = new Dictionary<int, double>();
            // Shifts run from 6 to a third of the side, capped at 600, so at least three periods
            // fit. A shift counts only if at least a quarter of the side yields clean pairs.
            for (int s = 6; s <= Math.Min(n / 3, 600); s++)
            {
                double acc = 0; int pairs = 0;
                for (int k = 0; k + s < n; k++)
                    if (ok[k] && ok[k + s]) { acc += Math.Abs(prof[k] - prof[k + s]); pairs++; }
                if (pairs >= n / 4) { cost[s] = acc / pairs; best = Math.Min(best, acc / pairs); }
            }
            // Among the shifts whose cost is within 15% (plus 0.5) of the best, the shortest wins,
            // so a multiple of the true period is not picked. With a best cost of 4.0, any shift
            // costing up to 5.1 qualifies.
            return best == double.MaxValue ? 0
                : cost.Where(kv => kv.Value <= best * 1.15 + 0.5).Min(kv => kv.Key);
        }

        bool any = false;
        foreach (var o in holes)
        {
            int l = Math.Clamp((int)Math.Floor(o.Left), 0, w), r = Math.Clamp((int)Math.Ceiling(o.Right), l, w);
            int t = Math.Clamp((int)Math.Floor(o.Top), 0, h), b = Math.Clamp((int)Math.Ceiling(o.Bottom), t, h);
            for (int y = t; y < b; y++)
                for (int x = l; x < r; x++)
                    if (InRing(x, y)) { hole[y * w + x] = true; any = true; }
        }
        if (!any) return null;

        int topPeriod, bottomPeriod, leftPeriod, rightPeriod;
        topPeriod = Period(true, ring.OutT, ring.InT, ring.OutL, ring.OutR);
        bottomPeriod = Period(true, ring.InB, ring.OutB, ring.OutL, ring.OutR);
        leftPeriod = Period(false, ring.OutL, ring.InL, ring.OutT, ring.OutB);
        rightPeriod = Period(false, ring.InR, ring.OutR, ring.OutT, ring.OutB);

        var repaired = new SKColor[px.Length];
        Array.Copy(px, repaired, px.Length);
        // Each pixel is taken a whole number of periods along its own side of the ring, the
        // nearest offset first; in a corner the closer side decides.
        int[] signs = [+1, -1];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!hole[i]) continue;
                bool onTop = y < ring.InT, onBot = y >= ring.InB, onLeft = x < ring.InL, onRight = x >= ring.InR;
                // Inside a corner both flags hold, and the pixel follows the side whose outer edge
                // is nearer. Outside the corners, top and bottom strips are always horizontal.
                bool horizontal = (onTop || onBot) && (!onLeft && !onRight
                    || Math.Min(y - ring.OutT, ring.OutB - 1 - y) <= Math.Min(x - ring.OutL, ring.OutR - 1 - x));
                int period = horizontal ? (onTop ? topPeriod : bottomPeriod) : (onLeft ? leftPeriod : rightPeriod);
                if (period <= 0) continue;
                bool found = false;
                // Sources are tried at k = 1..63 periods, forward before backward at each k. A
                // pixel with no clean in-ring source inside the image keeps its original colour.
                for (int k = 1; k < 64 && !found; k++)
                {
                    foreach (int sign in signs)
                    {
                        int sx = horizontal ? x + sign * k * period : x;
                        int sy = horizontal ? y : y + sign * k * period;
                        if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                        if (!InRing(sx, sy) || hole[sy * w + sx]) continue;
                        // Sources are read from the unmodified px, never from repaired, so filled pixels
                        // do not feed later fills and scan order does not matter.
                        repaired[i] = px[sy * w + sx];
                        found = true;
                        break;
                    }
                }
            }
        return repaired;
    }

    private readonly struct PixelView(SKBitmap bmp)
    {
        public readonly SKColor[] Px = bmp.Pixels;
        public readonly int W = bmp.Width;
        public readonly int H = bmp.Height;

        public SKColor Get(int x, int y) => Px[y * W + x];
    }

    /// <summary>A frame between an outer and an inner rectangle.</summary>
    private readonly record struct FrameRing(int OutL, int OutT, int OutR, int OutB,
        int InL, int InT, int InR, int InB)
    {
        /// <summary>Share of the box that lies between the outer and the inner rectangle.</summary>
        public float RingShare(float l, float t, float r, float b)
        {
            float area = Math.Max(1f, (r - l) * (b - t));
            return (Intersect(l, t, r, b, OutL, OutT, OutR, OutB) - Intersect(l, t, r, b, InL, InT, InR, InB)) / area;
        }

        private static float Intersect(float l, float t, float r, float b, float l2, float t2, float r2, float b2)
        {
            float iw = Math.Min(r, r2) - Math.Max(l, l2);
            float ih = Math.Min(b, b2) - Math.Max(t, t2);
            return iw <= 0f || ih <= 0f ? 0f : iw * ih;
        }
    }

    /// <summary>Looks up, on a coarse grid over the page, which overlay text piece a pixel falls
    /// under, and tells that piece's ink apart from other marks such as rules.</summary>
    private sealed partial class InkGrid
    {
        public readonly int Step;
        public readonly int GW, GH;
        private readonly int[] _pieceOf;            // one-piece index per cell
        private readonly List<OcrTextPiece> _pieces;
        private readonly bool[] _rule;              // cell holds a rule
        private readonly bool[] _subpixel;          // per piece: its ink mixes hues like subpixel text
        private readonly int[] _inkClass;
        private readonly PixelView _pv;

        public InkGrid(PixelView pv, List<OcrBlock> overlays, SKColor paper, float lineH)
        {
            _pv = pv;
            // About 800 cells span the shorter page side. A 2400×3200 page gets Step 3 and an
            // 800×1067 grid.
            Step = Math.Max(1, (int)Math.Round(Math.Min(pv.W, pv.H) / 800.0));
            GW = (pv.W + Step - 1) / Step;
            GH = (pv.H + Step - 1) / Step;
            _pieceOf = new int[GW * GH];
            Array.Fill(_pieceOf, -1);
            // Only pieces not marked Keep are indexed, so kept pieces are never treated as text
            // ink here.
            _pieces = overlays.Where(b => b.Pieces != null).SelectMany(b => b.Pieces!)
                .Where(p => !p.Keep).ToList();
            _subpixel = _pieces.Select(p => IsSubpixelText(pv, p)).ToArray();
            _inkClass = _pieces.Select(p => InkClass(new SKColor(p.InkRaw))).ToArray();
            for (int k = 0; k < _pieces.Count; k++)
            {
                var p = _pieces[k];
                // A 40-pixel-tall piece grows its cell box by 11 pixels on each side.
                float m = (p.Bottom - p.Top) * 0.25f + 1; // bleed past the ink box on spills and descenders
                int ox0 = Math.Clamp((int)((p.Left - m) / Step), 0, GW);
                int ox1 = Math.Clamp((int)Math.Ceiling((p.Right + m) / Step), ox0, GW);
                int oy0 = Math.Clamp((int)((p.Top - m) / Step), 0, GH);
                int oy1 = Math.Clamp((int)Math.Ceiling((p.Bottom + m) / Step), oy0, GH);
                for (int gy = oy0; gy < oy1; gy++)
                    for (int gx = ox0; gx < ox1; gx++)
                        _pieceOf[gy * GW + gx] = k;
            }
            // This mask uses the bare ink boxes without bleed, so rule finding sees only cells
            // that really hold piece ink.
            var inAnyPiece = new bool[GW * GH];
            foreach (var p in _pieces)
            {
                int x0 = Math.Clamp((int)(p.Left / Step), 0, GW), x1 = Math.Clamp((int)Math.Ceiling(p.Right / Step), x0, GW);
                int y0 = Math.Clamp((int)(p.Top / Step), 0, GH), y1 = Math.Clamp((int)Math.Ceiling(p.Bottom / Step), y0, GH);
                for (int gy = y0; gy < y1; gy++) for (int gx = x0; gx < x1; gx++) inAnyPiece[gy * GW + gx] = true;
            }
            _rule = FindRules(pv, paper, lineH, inAnyPiece);
        }

        public bool IsRuleCell(int cell) => _rule[cell];
        /// <summary>
        /// -2 marks a cell with no piece, which keeps it apart from a piece whose InkClass is
        /// negative.
        /// </summary>
        public int TextClassAt(int cell) => _pieceOf[cell] < 0 ? -2 : _inkClass[_pieceOf[cell]];

        /// <summary>
        /// Cells are clamped to the last row and column because the grid rounds up. A pixel in the
        /// partial last cell would otherwise index past it.
        /// </summary>
        public int Cell(int x, int y) => Math.Min(GH - 1, y / Step) * GW + Math.Min(GW - 1, x / Step);

        public bool IsText(int x, int y, SKColor c)
        {
            int cell = Cell(x, y), k = _pieceOf[cell];
            // Rule cells never count as text, even inside a piece's box, so rules crossing text
            // survive as line ink.
            if (k < 0 || _rule[cell]) return false;
            var p = _pieces[k];
            var ink = new SKColor(p.InkRaw);
            var back = new SKColor(p.BackRaw);
            if (IsTextInk(c, ink, back)) return true;
            if (_inkClass[k] >= 0)
            {
                int cc = InkClass(c);
                // An achromatic pixel (class below 0) matches only if it is no darker than the
                // piece ink by more than 10 luma.
                if (cc >= 0 ? SameInk(cc, _inkClass[k]) : Luma(c) > Luma(ink) - 10) return true;
            }
            // A coloured pixel much nearer the piece's ground than its ink is is text blended
            // into that ground.
            if (Chroma(c) >= 25 && ColorDistance(c, back) < ColorDistance(ink, back) * 0.4) return true;
            // Lone tints are tested only for pieces judged subpixel-rendered and for pixels with
            // enough colour.
            if (!_subpixel[k] || Chroma(c) < RuleThreshold) return false;
            bool nearGround = ColorDistance(c, back) < ColorDistance(ink, back) / 2;
            // Pixels nearer the ground than halfway to the ink use the looser setting 5, and the
            // rest use 3.
            return IsLoneTint(x, y, c, nearGround ? 5 : 3);
        }

        /// <summary>True when the piece's coloured pixels spread their hues around the colour
        /// wheel, as subpixel-rendered text does.</summary>
        private static bool IsSubpixelText(PixelView pv, OcrTextPiece p)
        {
            var back = new SKColor(p.BackRaw);
            int l = Math.Clamp((int)p.Left, 0, pv.W - 1), r = Math.Clamp((int)Math.Ceiling(p.Right), l + 1, pv.W);
            int t = Math.Clamp((int)p.Top, 0, pv.H - 1), b = Math.Clamp((int)Math.Ceiling(p.Bottom), t + 1, pv.H);
            int n = 0;
            double cx = 0, cy = 0;
            for (int y = t; y < b; y++)
                for (int x = l; x < r; x++)
                {
                    var c = pv.Get(x, y);
                    if (Chroma(c) < 30 || ColorDistance(c, back) < 60) continue;
                    c.ToHsv(out float h, out _, out _);
                    cx += Math.Cos(h * Math.PI / 180);
                    cy += Math.Sin(h * Math.PI / 180);
                    n++;
                }
            // The mean resultant length of the hue angles is under 0.5 for spread hues and near 1
            // for a single hue. Fewer than 6 coloured pixels never count.
            return n >= 6 && Math.Sqrt(cx * cx + cy * cy) / n < 0.5; // hues spread around the wheel
        }
    }

    /// <summary>State of one line redraw, shared by its run search and its stroke emission.</summary>
    private sealed partial class LineSweep
    {
        public PixelView pv;
        public int l, t, w, h;
        public bool[] ink, strong;
        public float unit;
        public int minLen, gapTol, maxThick;
        public bool[] covered;
        public List<(SKPoint from, SKPoint to, float width, SKColor color)> drawn;
    }
}
