using System;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;
using SkiaSharp;

namespace Odak.Ocr.Layout;

internal static partial class OcrPageBuilder
{
    private sealed partial class InkGrid
    {
        /// <summary>Hue class of an ink colour: 0..11 for twelve 30° hue sectors, -1 for
        /// achromatic ink (chroma under ColoredInkChroma).</summary>
        private static int InkClass(SKColor c)
        {
            if (Chroma(c) < ColoredInkChroma) return -1;
            c.ToHsv(out float hue, out _, out _);
            return (int)(hue / 30f) % 12;
        }

        /// <summary>Two hue classes match when they are the same or neighbouring sectors.</summary>
        private static bool SameInk(int a, int b)
        {
            int d = Math.Abs(a - b);
            return Math.Min(d, 12 - d) <= 1;
        }

        /// <summary>True when the pixel is the piece's ink, or a blend of that ink with the
        /// piece's ground, as anti-aliased glyph edges are.</summary>
        private static bool IsTextInk(SKColor c, SKColor ink, SKColor back)
        {
            int dInk = ColorDistance(c, ink);
            if (dInk <= RuleThreshold) return true;
            // A blend lies between ink and ground: the two distances add up to the whole way.
            return dInk + ColorDistance(c, back) <= ColorDistance(ink, back) + RuleThreshold / 2;
        }

        /// <summary>True when few pixels of a like tint lie around the pixel within the radius,
        /// so it is a stray fringe of subpixel text rather than part of a coloured line.</summary>
        private bool IsLoneTint(int x, int y, SKColor c, int radius)
        {
            int like = 0;
            for (int yy = Math.Max(0, y - radius); yy <= Math.Min(_pv.H - 1, y + radius); yy++)
                for (int xx = Math.Max(0, x - radius); xx <= Math.Min(_pv.W - 1, x + radius); xx++)
                {
                    if (xx == x && yy == y) continue;
                    if (ColorDistance(_pv.Get(xx, yy), c) < RuleThreshold && ++like >= radius) return false;
                }
            return true;
        }

        /// <summary>
        /// Cells holding a rule: a run of ink cells along a row or column at least three text
        /// lines long, of which at least one line's length lies outside the text pieces, so an
        /// underline inside a piece is no rule but a line crossing it is.
        /// </summary>
        private bool[] FindRules(PixelView pv, SKColor paper, float lineH, bool[] inAnyPiece)
        {
            var ink = new bool[GW * GH];
            for (int gy = 0; gy < GH; gy++)
                for (int gx = 0; gx < GW; gx++)
                    ink[gy * GW + gx] = ColorDistance(
                        pv.Get(Math.Min(pv.W - 1, gx * Step), Math.Min(pv.H - 1, gy * Step)), paper) > 100;
            var rule = new bool[GW * GH];
            int minRun = Math.Max(4, (int)(lineH * 3 / Step));
            int minOutside = Math.Max(2, (int)(lineH / Step));
            void Scan(int lines, int length, Func<int, int, int> cell)
            {
                for (int a = 0; a < lines; a++)
                {
                    int run = 0, outside = 0;
                    for (int b = 0; b <= length; b++)
                    {
                        int i = b < length ? cell(a, b) : -1;
                        if (i >= 0 && ink[i])
                        {
                            run++;
                            if (!inAnyPiece[i]) outside++;
                            continue;
                        }
                        if (run >= minRun && outside >= minOutside)
                            for (int k = b - run; k < b; k++) rule[cell(a, k)] = true;
                        run = 0; outside = 0;
                    }
                }
            }
            Scan(GH, GW, (row, col) => row * GW + col);
            Scan(GW, GH, (col, row) => row * GW + col);
            return rule;
        }
    }

    private sealed partial class LineSweep
    {
        /// <summary>
        /// Straight strokes along rows (horizontal) or columns: runs of strong ink at least
        /// minLen long, bridging gaps up to gapTol, merged over neighbouring rows into one stroke
        /// no thicker than maxThick. Each is (across position of its middle, start, end, colour).
        /// </summary>
        public List<(int c, int a, int b, int clr)> Runs(bool horizontal)
        {
            int across = horizontal ? h : w, along = horizontal ? w : h;
            bool Strong(int c, int a) => horizontal ? strong[c * w + a] : strong[a * w + c];
            var perLine = new List<(int a, int b)>[across];
            for (int c = 0; c < across; c++)
            {
                perLine[c] = new List<(int a, int b)>();
                int start = -1, last = -1;
                for (int a = 0; a <= along; a++)
                {
                    if (a < along && Strong(c, a))
                    {
                        if (start < 0) start = a;
                        last = a;
                        continue;
                    }
                    if (start >= 0 && a < along && a - last <= gapTol) continue;
                    if (start >= 0 && last - start + 1 >= minLen) perLine[c].Add((start, last));
                    start = -1;
                }
            }

            var result = new List<(int c, int a, int b, int clr)>();
            var used = perLine.Select(l => new bool[l.Count]).ToArray();
            for (int c = 0; c < across; c++)
                for (int k = 0; k < perLine[c].Count; k++)
                {
                    if (used[c][k]) continue;
                    used[c][k] = true;
                    var (a0, b0) = perLine[c][k];
                    int c1 = c;
                    // Neighbouring lines whose runs overlap this one by half are the same stroke.
                    while (c1 + 1 < across)
                    {
                        int hit = -1;
                        for (int j = 0; j < perLine[c1 + 1].Count; j++)
                        {
                            var (a1, b1) = perLine[c1 + 1][j];
                            int overlap = Math.Min(b0, b1) - Math.Max(a0, a1) + 1;
                            if (!used[c1 + 1][j] && overlap >= Math.Min(b0 - a0, b1 - a1) / 2) { hit = j; break; }
                        }
                        if (hit < 0) break;
                        used[c1 + 1][hit] = true;
                        var (ha, hb) = perLine[c1 + 1][hit];
                        a0 = Math.Min(a0, ha); b0 = Math.Max(b0, hb);
                        c1++;
                    }
                    // Thicker than a rule: a filled area, not a stroke.
                    if (c1 - c + 1 > maxThick) continue;
                    int mid = (c + c1) / 2;
                    result.Add((mid, a0, b0, (int)(uint)StrokeColor(horizontal, mid, a0, b0)));
                }
            return result;
        }

        /// <summary>Median colour of the strong ink along a stroke's middle line.</summary>
        private SKColor StrokeColor(bool horizontal, int c, int a, int b)
        {
            var colors = new List<SKColor>();
            for (int k = a; k <= b; k++)
            {
                int i = horizontal ? c * w + k : k * w + c;
                if (strong[i]) colors.Add(pv.Get(l + i % w, t + i / w));
            }
            return colors.Count > 0 ? MedianColor(colors) : SKColors.Black;
        }

        /// <summary>
        /// Draws one stroke: its width is the median ink thickness across it (at most maxThick),
        /// the ink it spans is marked covered, and the line is added to drawn in region pixels.
        /// </summary>
        public void Emit(bool horizontal, int c, int a, int b, int clr)
        {
            int across = horizontal ? h : w;
            bool Ink(int cc, int aa) => horizontal ? ink[cc * w + aa] : ink[aa * w + cc];
            var widths = new List<int>();
            int lo = c, hi = c;
            for (int k = a; k <= b; k++)
            {
                if (!Ink(c, k)) continue;
                int up = c, down = c;
                while (up - 1 >= 0 && c - (up - 1) < maxThick && Ink(up - 1, k)) up--;
                while (down + 1 < across && (down + 1) - up < maxThick && Ink(down + 1, k)) down++;
                widths.Add(down - up + 1);
                lo = Math.Min(lo, up); hi = Math.Max(hi, down);
            }
            if (widths.Count == 0) return;
            widths.Sort();
            int width = widths[widths.Count / 2];
            for (int k = Math.Max(0, a - gapTol); k <= Math.Min((horizontal ? w : h) - 1, b + gapTol); k++)
                for (int cc = lo; cc <= hi; cc++)
                    if (Ink(cc, k)) covered[horizontal ? cc * w + k : k * w + cc] = true;
            // The stroke's middle line, not the extent at crossings, places it.
            float centre = c + 0.5f;
            var from = horizontal ? new SKPoint(a, centre) : new SKPoint(centre, a);
            var to = horizontal ? new SKPoint(b + 1, centre) : new SKPoint(centre, b + 1);
            drawn.Add((from, to, width, new SKColor((uint)clr)));
        }
    }
}
