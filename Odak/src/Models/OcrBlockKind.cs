namespace Odak.Models;

/// <summary>The kind of a block on an OCR page layout.</summary>
public enum OcrBlockKind
{
    Text,
    Title,
    Heading,
    Caption,
    Header,
    Footer,
    Table,
    Image,
    Chart
}
