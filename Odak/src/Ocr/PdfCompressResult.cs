/*
 * Carries byte counts, the rasterized page count and whether the original file was kept.
 */
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Odak.Ocr;

public sealed record PdfCompressResult(
    long OriginalBytes,
    long OutputBytes,
    int RasterizedPages,
    bool KeptOriginal);
