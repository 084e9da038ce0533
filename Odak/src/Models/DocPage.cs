using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace Odak.Models;

/// <summary>One page of the OCR editor: its flow document, paper size, frame image and the
/// objects placed on it.</summary>
public sealed class DocPage
{
    public FlowDocument Document { get; set; } = null!;

    /// <summary>The page width is the document's own page width, so pages built with only a
    /// document and a height still report their width.</summary>
    public double Width
    {
        get => Document.PageWidth;
        set => Document.PageWidth = value;
    }

    public double Height { get; set; }

    public bool IsLandscape => Width > Height;

    /// <summary>Source page number (0 for a blank page) and file name.</summary>
    public int SourcePageNumber { get; set; }
    public string SourceFileName { get; set; } = string.Empty;

    /// <summary>Orientation of the source page, which an Auto page setup follows.</summary>
    public bool SourceLandscape { get; set; }

    /// <summary>Size and padding of the page as first built, the base of later page setups.</summary>
    public double BaseWidth { get; set; }
    public double BaseHeight { get; set; }
    public Thickness BasePadding { get; set; }

    /// <summary>The scan's frame ring as PNG and where it lies on the page.</summary>
    public byte[]? FramePng { get; set; }
    public Rect FrameRect { get; set; } = Rect.Empty;

    /// <summary>True when there is a frame image and its rectangle lies on the page.</summary>
    public bool FrameFits => FramePng is { Length: > 0 } && !FrameRect.IsEmpty
        && FrameRect.Width > 0 && FrameRect.Height > 0
        && FrameRect.Right <= Width + 0.5 && FrameRect.Bottom <= Height + 0.5;

    /// <summary>Where the layout put the flow's text blocks; page objects are moved by how far
    /// the laid-out flow moved them.</summary>
    public List<FlowAnchor> FlowAnchors { get; set; } = new();

    /// <summary>Images placed on the page, in drawing order.</summary>
    public List<PageObject> Objects { get; } = new();
}

/// <summary>A flow block and the top and bottom the layout gave it, in page units.</summary>
public sealed record FlowAnchor(Block Block, double Top, double Bottom);
