/*
 * Plain data holders that describe one page for WritePdf: its pixel size and DPI, an optional
 * placed background, and the fills, texts and image objects drawn over it in that order.
 */
using System;
using System.Collections.Generic;

namespace Odak.Ocr.Editor;

/// <summary>Dışa aktarılan sayfadaki tek bir metin kutusu.</summary>
public sealed class OcrExportText
{
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Horizontal offset of every drawn line from Left.
    /// </summary>
    public double Inset { get; set; }
    public double Width { get; set; }
    public double Size { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string? FontFamily { get; set; }
    /// <summary>
    /// Packed ARGB value as SKColor takes it, for example 0xFF000000 for opaque black.
    /// </summary>
    public uint Color { get; set; }
    public double Rotation { get; set; }
    public double BaselineOffset { get; set; }
    public double LineHeight { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// At the default of 1, DrawText applies no horizontal stretch.
    /// </summary>
    public double ScaleX { get; set; } = 1d;
}

/// <summary>Dışa aktarılan sayfadaki renkli ya da görselli dolgu alanı.</summary>
public sealed class OcrExportFill
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public uint Color { get; set; }
    public byte[]? Png { get; set; }
}

/// <summary>Dışa aktarılan sayfaya yerleştirilmiş görsel nesne.</summary>
public sealed class OcrExportObject
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double Rotation { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    /// <summary>
    /// Empty by default, which DrawObject treats as nothing to draw.
    /// </summary>
    public byte[] Png { get; set; } = Array.Empty<byte>();
}

/// <summary>Dışa aktarılan tek sayfa: arka plan görseli, dolgular, metinler ve nesneler.</summary>
public sealed class OcrExportPage
{
    /// <summary>
    /// Page size in pixels at Dpi; WritePdf multiplies it by 72/Dpi to get points.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[]? BackgroundPng { get; set; }
    public double ImageX { get; set; }
    public double ImageY { get; set; }
    /// <summary>
    /// A zero or negative placed size stretches the background over the whole page.
    /// </summary>
    public double ImageWidth { get; set; }
    public double ImageHeight { get; set; }
    /// <summary>
    /// At the default of 96, one pixel becomes 0.75 points.
    /// </summary>
    public double Dpi { get; set; } = 96d;
    public List<OcrExportText> Texts { get; } = new List<OcrExportText>();
    public List<OcrExportFill> Fills { get; } = new List<OcrExportFill>();
    public List<OcrExportObject> Objects { get; } = new List<OcrExportObject>();
}
