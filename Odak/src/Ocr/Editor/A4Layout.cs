using System;
using System.Windows;

namespace Odak.Ocr.Editor;

// Pure A4 page-geometry helpers: orientation detection (rotation-aware),
// natural page size in pixels for a given DPI, and a centered "contain" fit.
// A4 paper held portrait is 8.27 x 11.69 in, landscape 11.69 x 8.27 in.
public static class A4Layout
{
    public const double WidthInches  = 8.267716535433072;   // 210 mm in inches
    public const double HeightInches = 11.692913385826772;  // 297 mm in inches

    // Landscape when (rotation-adjusted) width exceeds height.
    public static bool IsLandscape(int pixelWidth, int pixelHeight, int rotation = 0)
    {
        // Zero or negative sizes count as portrait.
        if (pixelWidth <= 0 || pixelHeight <= 0) return false;

        // Double modulo keeps negative rotations valid: -90 becomes 270, and 270 % 180 is nonzero,
        // so the axes are swapped.
        bool odd = ((rotation % 360) + 360) % 180 != 0;   // 90/270 swaps the axes
        return odd ? (pixelHeight > pixelWidth) : (pixelWidth > pixelHeight);
    }

    // Natural output size in pixels: portrait W=8.27,H=11.69; landscape W=11.69,H=8.27.
    public static (int Width, int Height) PageSize(bool landscape, double dpi)
    {
        int portraitW = (int)Math.Round(WidthInches  * dpi);
        int portraitH = (int)Math.Round(HeightInches * dpi);
        // Landscape only swaps the portrait pair, so both orientations round identically; at 96
        // dpi, 794x1123 becomes 1123x794.
        return landscape ? (portraitH, portraitW) : (portraitW, portraitH);
    }

    // Centered "contain" rect (aspect preserved, no distortion) in page coordinates.
    public static Rect Fit(double imageWidth, double imageHeight, double pageWidth, double pageHeight)
    {
        // An empty image fills the whole page.
        if (imageWidth <= 0 || imageHeight <= 0)
            return new Rect(0, 0, pageWidth, pageHeight);

        // The smaller ratio keeps both sides inside the page; a 1000x500 image on 800x800 scales
        // by 0.8, giving 800x400 offset 200 down.
        double scale = Math.Min(pageWidth / imageWidth, pageHeight / imageHeight);
        double w = imageWidth * scale;
        double h = imageHeight * scale;
        return new Rect((pageWidth - w) / 2, (pageHeight - h) / 2, w, h);
    }
}
