/*
 * Plain mutable data classes describing an OCR page layout: an OcrPageLayout owns a list of
 * OcrBlock entries, and each block can carry text, table geometry, ruling lines, cells, an image
 * or positioned OcrTextPiece entries. No type here has behaviour, and every field is a settable
 * property that any consumer may read or rewrite in place.
 */
using RapidOcrNet;

namespace Odak.Models
{
    public class OcrRuleLine
{
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
    public uint Color { get; set; }
    public bool Edge { get; set; }
}
}

namespace Odak.Models
{
    public class OcrTextPiece
{
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }
    public int Row { get; set; }
    /// <summary>
    /// Starts at -1 rather than 0, so a piece with no column assigned is distinguishable from one
    /// in the first column.
    /// </summary>
    public int Col { get; set; } = -1;
    /// <summary>
    /// Defaults to 1 when no score is assigned.
    /// </summary>
    public float Score { get; set; } = 1f;
    public uint Color { get; set; }
    public bool Bold { get; set; }
    public uint InkRaw { get; set; }
    public uint BackRaw { get; set; }
    public float InkLeft { get; set; }
    public float InkTop { get; set; }
    public float InkRight { get; set; }
    public float InkBottom { get; set; }
    public float InkArea { get; set; }
    public float Rotation { get; set; }
    public float StrokeWidth { get; set; }
    public bool Keep { get; set; }
    public bool Italic { get; set; }
    public float StrokeContrast { get; set; }
    public float SansError { get; set; }
    public float SerifError { get; set; }
    public float FontWeight { get; set; }
    public string Text { get; set; } = string.Empty;
}
}

namespace Odak.Models
{
    public class OcrTableCell
{
    public int Row { get; set; }
    public int Col { get; set; }
    /// <summary>
    /// Spans default to 1, so a cell covers only its own row and column unless widened.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    /// <summary>
    /// Nullable so a cell can have no background colour at all, distinct from every uint colour
    /// value.
    /// </summary>
    public uint? BackgroundColor { get; set; }
}
}

namespace Odak.Models
{
    public class OcrBlock
{
    public OcrBlockKind Kind { get; set; }
    public int Order { get; set; }
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }

    // Text block fields
    public string Text { get; set; } = string.Empty;

    // Table block fields
    public System.Collections.Generic.List<System.Collections.Generic.List<string>> Rows { get; set; }

    public System.Collections.Generic.List<float> ColumnWidths { get; set; }
    public System.Collections.Generic.List<float> RowHeights { get; set; }

    public bool Ruled { get; set; }
    public System.Collections.Generic.List<OcrRuleLine> RuleLines { get; set; }

    public System.Collections.Generic.List<OcrTableCell> Cells { get; set; }

    public System.Collections.Generic.List<uint?> CellBackgrounds { get; set; }

    public float LineHeight { get; set; }
    public float LinePitch { get; set; }
    public int Align { get; set; }

    public string Label { get; set; } = string.Empty;

    public System.Collections.Generic.List<string> Lines { get; set; }

    public byte[] ImagePng { get; set; }

    public bool IsBackground { get; set; }

    public System.Collections.Generic.List<OcrTextPiece> Pieces { get; set; }

    public uint BoxFill { get; set; }
    public uint BoxStroke { get; set; }
    public bool Overlay { get; set; }
}
}

namespace Odak.Models
{
    public class OcrPageLayout
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] BackgroundPng { get; set; }
    public byte[] FramePng { get; set; }
    public bool SerifFont { get; set; }
    /// <summary>
    /// Defaults to 96 when a layout does not set its resolution.
    /// </summary>
    public double Dpi { get; set; } = 96d;

    /// <summary>
    /// Initialized to an empty list, so a new layout can be appended to without a null check.
    /// </summary>
    public System.Collections.Generic.List<OcrBlock> Blocks { get; set; } = new System.Collections.Generic.List<OcrBlock>();
}
}
