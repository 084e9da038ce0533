/*
 * Renders edited OCR pages and plain text into PDF files with SkiaSharp. WritePdf subsets the
 * fonts the texts need, then converts each page's pixel coordinates to points. On each page it
 * paints a white base, the compressed background, fills, texts and placed objects in that order,
 * so later layers cover earlier ones. Once the document is closed, the file is reopened to
 * overwrite the version in its header. WriteTextPdf word-wraps plain text onto A4 pages, and
 * CleanBackground whitens light pixels in a PNG.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Odak.Models;

namespace Odak.Ocr.Editor;

/// <summary>Düzenlenmiş sayfaları ve düz metni PDF olarak dışa aktarır.</summary>
public static class OcrExport
{
    /// <summary>Arka plandaki açık pikselleri beyaza çevirir.
    /// <paramref name="includeColored"/> açıkken yeterince açık her piksel (renkli olsa da) beyazlatılır;
    /// kapalıyken yalnız açık ve renksiz pikseller beyazlatılır.</summary>
    public static byte[] CleanBackground(byte[] png, bool includeColored)
    {
        using var bitmap = SKBitmap.Decode(png) ?? throw new InvalidOperationException("Arka plan çözülemedi.");
        // The loop edits this array, and the assignment after it stores the result back into the
        // bitmap before encoding.
        var pixels = bitmap.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            int max = Math.Max(color.Red, Math.Max(color.Green, color.Blue));
            int min = Math.Min(color.Red, Math.Min(color.Green, color.Blue));
            // Integer luma with 0.299/0.587/0.114 weights. Example: (200,180,160) gives gray 183
            // and spread 40, so it is whitened in both modes. (230,120,120) gives gray 152 and
            // spread 110, so it is kept in both.
            int gray = (color.Red * 299 + color.Green * 587 + color.Blue * 114) / 1000;
            bool whiten = includeColored
                ? gray >= 170
                : gray >= 150 && max - min <= 40;
            if (whiten) pixels[i] = SKColors.White;
        }
        bitmap.Pixels = pixels;
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static void WritePdf(string path, IReadOnlyList<OcrExportPage> pages, string title, PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        // The stream is disposed at the end of this block, so the file is released before
        // PatchPdfVersion reopens it.
        using (var stream = File.Create(path))
        {
            var metadata = new SKDocumentPdfMetadata((float)options.RasterDpi, options.JpegQuality)
            {
                Title = title,
                Creator = "Odak",
                Producer = "Odak",
                Creation = DateTime.Now,
                Modified = DateTime.Now,
                PdfA = options.PdfA
            };
            using var document = SKDocument.CreatePdf(stream, metadata);
            // Kullanılan yazı tipleri yalnız kullanılan glyph'lerle alt kümelenerek gömülür.
            using var fonts = new FontCache();
            // Subsetting runs before any page is drawn, so DrawText's calls to Get already receive
            // the subset typefaces.
            fonts.Subset(pages.SelectMany(p => p.Texts));
            using var fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = false };
            foreach (var page in pages)
            {
                // PDF units are 1/72 inch, so pixel sizes are multiplied by 72/Dpi; a 2480x3508
                // page at 300 dpi becomes about 595x842 points. After canvas.Scale, everything
                // below is drawn in page pixels.
                float scale = (float)(72d / page.Dpi);
                var canvas = document.BeginPage(page.Width * scale, page.Height * scale);
                canvas.Scale(scale);
                canvas.Clear(SKColors.White);
                if (page.BackgroundPng != null)
                {
                    using var compressed = CompressImage(page.BackgroundPng, options);
                    // A background that does not decode is skipped, and the page keeps its white
                    // base.
                    if (compressed != null)
                    {
                        // A positive placed rectangle is used as given; otherwise the background
                        // is stretched over the whole page.
                        var target = page.ImageWidth > 0 && page.ImageHeight > 0
                            ? SKRect.Create((float)page.ImageX, (float)page.ImageY, (float)page.ImageWidth, (float)page.ImageHeight)
                            : new SKRect(0, 0, page.Width, page.Height);
                        canvas.DrawImage(compressed, target);
                    }
                }
                foreach (var fill in page.Fills) DrawFill(canvas, fill, fillPaint);
                foreach (var text in page.Texts) DrawText(canvas, text, fonts);
                foreach (var image in page.Objects) DrawObject(canvas, image);
                document.EndPage();
            }
            document.Close();
        }
        PatchPdfVersion(path, options.EffectiveVersion);
    }

    /// <summary>Dosyanın başlık satırındaki PDF sürümünü seçilen sürüme yamar (yalnız üç karakterlik
    /// sürümler; dosya boyutu değişmez).</summary>
    private static void PatchPdfVersion(string path, string version)
    {
        // Only a three-character version such as 1.7 fits over the three bytes after %PDF- without
        // shifting anything, which keeps the byte offsets in the cross-reference table valid.
        if (version.Length != 3) return;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        var header = new byte[8];
        if (stream.Read(header, 0, 8) != 8) return;
        if (Encoding.ASCII.GetString(header, 0, 5) != "%PDF-") return;
        stream.Position = 5;
        stream.Write(Encoding.ASCII.GetBytes(version), 0, 3);
    }

    private static SKImage? CompressImage(byte[] encoded, PdfSaveOptions options)
    {
        using var source = SKBitmap.Decode(encoded);
        if (source == null) return null;
        // Saydam alanlar önce beyaz zemine düzlenir, sonra JPEG'e çevrilir; JPEG daha büyükse
        // özgün veri kullanılır.
        using var flat = new SKBitmap(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(flat))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, 0, 0);
        }
        using var jpeg = SKImage.FromBitmap(flat);
        using var data = jpeg.Encode(SKEncodedImageFormat.Jpeg, options.JpegQuality);
        // The JPEG is kept only when it is smaller than the original bytes; otherwise the original
        // data is wrapped as is. The caller disposes the returned image.
        return data != null && data.Size < encoded.Length ? SKImage.FromEncodedData(data.ToArray()) : SKImage.FromEncodedData(encoded);
    }

    public static void WriteTextPdf(string path, string text, string title)
    {
        using var stream = File.Create(path);
        var metadata = new SKDocumentPdfMetadata(300, 90)
        {
            Title = title,
            Creator = "Odak",
            Producer = "Odak",
            Creation = DateTime.Now,
            Modified = DateTime.Now,
            PdfA = true
        };
        using var document = SKDocument.CreatePdf(stream, metadata);
        using var typeface = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 11, 1, 0);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // A4 is 595x842 points, and 56-point margins on both sides leave 483 points of line width.
        float width = 595 - 112;
        var lines = new List<string>();
        // Null or empty text becomes one empty line, so the do-while below always writes at least
        // one page. Empty source lines are kept as blank lines.
        foreach (string sourceLine in (string.IsNullOrEmpty(text) ? string.Empty : text).Replace("\r\n", "\n").Split('\n'))
        {
            if (sourceLine.Length == 0)
            {
                lines.Add(string.Empty);
                continue;
            }
            var builder = new StringBuilder();
            foreach (string part in sourceLine.Split(' '))
            {
                string candidate = builder.Length == 0 ? part : builder + " " + part;
                // A word starts a new line only when the line already has content, so a single
                // word wider than the margin stays whole on its own line.
                if (builder.Length > 0 && font.MeasureText(candidate) > width)
                {
                    lines.Add(builder.ToString());
                    builder.Clear();
                    builder.Append(part);
                }
                else
                {
                    builder.Clear();
                    builder.Append(candidate);
                }
            }
            lines.Add(builder.ToString());
        }
        // With 15-point spacing from 56, the 48th baseline falls at 776, leaving the bottom margin
        // clear.
        const int perPage = 48;
        int index = 0;
        do
        {
            var canvas = document.BeginPage(595, 842);
            for (int i = 0; i < perPage && index < lines.Count; i++, index++)
                canvas.DrawText(lines[index], 56, 56 + 15f * (i + 1), font, paint);
            document.EndPage();
        } while (index < lines.Count);
        document.Close();
    }

    private static void DrawFill(SKCanvas canvas, OcrExportFill fill, SKPaint paint)
    {
        var destination = new SKRect((float)fill.X, (float)fill.Y, (float)(fill.X + fill.W), (float)(fill.Y + fill.H));
        // An image fill is stretched into the rectangle. A missing or undecodable image falls back
        // to a solid rectangle in fill.Color, a packed ARGB value such as 0xFFFF0000 for opaque
        // red.
        if (fill.Png != null)
        {
            using var image = SKImage.FromEncodedData(fill.Png);
            if (image != null)
            {
                canvas.DrawImage(image, destination);
                return;
            }
        }
        paint.Color = new SKColor(fill.Color);
        canvas.DrawRect(destination, paint);
    }

    private static void DrawObject(SKCanvas canvas, OcrExportObject image)
    {
        // Empty image data or a non-positive size draws nothing.
        if (image.Png.Length == 0 || image.W <= 0 || image.H <= 0) return;
        using var decoded = SKImage.FromEncodedData(image.Png);
        if (decoded == null) return;
        // Drawing the image centred on a translated origin makes rotation and flipping turn about
        // the object's centre. For example, X 10, Y 20, W 100, H 50 gives the centre (60,45) and
        // the drawn rectangle (-50,-25,100,50).
        float cx = (float)(image.X + image.W / 2d);
        float cy = (float)(image.Y + image.H / 2d);
        canvas.Save();
        canvas.Translate(cx, cy);
        if (image.Rotation != 0d) canvas.RotateDegrees((float)image.Rotation);
        if (image.FlipX || image.FlipY) canvas.Scale(image.FlipX ? -1 : 1, image.FlipY ? -1 : 1);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(decoded, SKRect.Create((float)(-image.W / 2d), (float)(-image.H / 2d), (float)image.W, (float)image.H), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        canvas.Restore();
    }

    private static void DrawText(SKCanvas canvas, OcrExportText text, FontCache fonts)
    {
        using var font = new SKFont(fonts.Get(text.FontFamily, text.Bold, text.Italic), (float)text.Size, 1, 0);
        using var paint = new SKPaint { Color = new SKColor(text.Color), IsAntialias = true };
        canvas.Save();
        // Rotation and the horizontal ScaleX stretch apply about the box's top-left corner, and
        // Save/Restore confine them to this text.
        canvas.Translate((float)text.Left, (float)text.Top);
        if (text.Rotation != 0d) canvas.RotateDegrees((float)text.Rotation);
        if (Math.Abs(text.ScaleX - 1) > 0.001)
            canvas.Scale((float)text.ScaleX, 1);
        string display = text.Text.Replace("\r\n", "\n");
        string[] lines = display.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Each baseline is BaselineOffset plus i line heights, so offset 14 and height 18 put
            // lines at 14, 32 and 50. Inset shifts every line right.
            float baselineY = (float)(text.BaselineOffset + i * text.LineHeight);
            canvas.DrawText(lines[i], (float)text.Inset, baselineY, font, paint);
            if (text.Underline)
            {
                float width = font.MeasureText(lines[i]);
                // Thickness is size/16 but at least 0.5, so size 12 gives 0.75, drawn from 1.125
                // below the baseline across the measured line width.
                float thickness = Math.Max(0.5f, (float)text.Size / 16);
                canvas.DrawRect((float)text.Inset, baselineY + thickness * 1.5f, width, thickness, paint);
            }
        }
        canvas.Restore();
    }

    /// <summary>
    /// Caches one typeface per (family, bold, italic), with Arial standing in for a null family. It
    /// can swap cached faces for glyph subsets, and it disposes every face it holds.
    /// </summary>
    private sealed class FontCache : IDisposable
    {
        private readonly Dictionary<(string Family, bool Bold, bool Italic), SKTypeface> _faces = [];
        /// <summary>
        /// Originals replaced by subsets are kept here so Dispose still releases them after they
        /// leave _faces.
        /// </summary>
        private readonly List<SKTypeface> _replaced = [];

        /// <summary>Her yazı tipi yalnız kullanılan glyph'leri taşıyan bir alt kümeyle değiştirilir;
        /// glyph kimlikleri değişmediğinden çizim aynı kalır, dosya boyutu düşer.</summary>
        public void Subset(IEnumerable<OcrExportText> texts)
        {
            // Grouping uses the same null-to-Arial key as Get, so later lookups return the subset
            // stored here. Empty texts need no glyphs and are skipped.
            foreach (var bucket in texts.Where(t => t.Text.Length > 0).GroupBy(t => (t.FontFamily ?? "Arial", t.Bold, t.Italic)))
            {
                var typeface = Get(bucket.Key.Item1, bucket.Key.Item2, bucket.Key.Item3);
                using var font = new SKFont(typeface, 12, 1, 0);
                var glyphs = new HashSet<ushort>();
                foreach (var text in bucket)
                    foreach (ushort glyph in font.GetGlyphs(text.Text))
                        glyphs.Add(glyph);
                using var stream = typeface.OpenStream(out int index);
                // Any failure from here on leaves the full typeface cached, so drawing still
                // works. Failures include no font stream, a face inside a collection, a short
                // read, or no subset.
                if (stream == null || index != 0) continue;
                var data = new byte[stream.Length];
                if (stream.Read(data, data.Length) != data.Length) continue;
                var subset = FontSubsetter.Subset(data, glyphs);
                if (subset == null) continue;
                using var copy = SKData.CreateCopy(subset);
                var replacement = SKTypeface.FromData(copy, 0);
                if (replacement == null) continue;
                _replaced.Add(typeface);
                _faces[(bucket.Key.Item1, bucket.Key.Item2, bucket.Key.Item3)] = replacement;
            }
        }

        public SKTypeface Get(string? family, bool bold, bool italic)
        {
            var key = (family ?? "Arial", bold, italic);
            if (_faces.TryGetValue(key, out var cached)) return cached;
            // Önce istenen aile, olmazsa Arial, o da yoksa varsayılan yazı tipi.
            var slant = italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, slant);
            // The fallback is cached under the requested key, so a missing family is resolved only
            // once per style.
            var typeface = SKTypeface.FromFamilyName(key.Item1, style)
                ?? SKTypeface.FromFamilyName("Arial", style)
                ?? SKTypeface.Default;
            return _faces[key] = typeface;
        }

        public void Dispose()
        {
            foreach (var face in _faces.Values) face.Dispose();
            foreach (var face in _replaced) face.Dispose();
            _faces.Clear();
            _replaced.Clear();
        }
    }
}
