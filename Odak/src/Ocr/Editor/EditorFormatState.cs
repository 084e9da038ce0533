/*
 * Immutable text formatting snapshot; as a record struct, compares by value.
 */
using System.Windows;

namespace Odak.Ocr.Editor;

/// <summary>
/// Font family, size and alignment may be null; the style flags cannot.
/// </summary>
public readonly record struct EditorFormatState(
    string? FontFamily,
    double? FontSizePt,
    bool Bold,
    bool Italic,
    bool Underline,
    TextAlignment? Align);
