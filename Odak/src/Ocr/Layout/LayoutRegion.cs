namespace Odak.Ocr.Layout;

/// <summary>
/// A region found on the page by the layout model (or made by the page builder), in page pixels.
/// A class, not a struct: callers use regions as dictionary keys and compare them by reference.
/// </summary>
public sealed class LayoutRegion
{
    public string Label { get; set; } = string.Empty;
    public float Score { get; set; }
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }
    /// <summary>Reading order given by the detector; -1 when it gives none.</summary>
    public float Order { get; set; } = -1;
    /// <summary>The region lies behind the page content (e.g. a full-page image).</summary>
    public bool Background { get; set; }
    /// <summary>Fill and stroke of a "shape" region as ARGB; 0 when none.</summary>
    public uint Fill { get; set; }
    public uint Stroke { get; set; }

    public float Area => (Right - Left) * (Bottom - Top);
}
