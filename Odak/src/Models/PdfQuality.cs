namespace Odak.Models;

/// <summary>Raster quality of a saved PDF (see PdfSaveOptions for the DPI and JPEG quality of each).</summary>
public enum PdfQuality
{
    Low,
    Medium,
    High
}
