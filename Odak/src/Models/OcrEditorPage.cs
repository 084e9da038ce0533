/*
 * Page number, layout, recognized text and optional page settings for one editor page.
 */
namespace Odak.Models;

public sealed record OcrEditorPage(int PageNumber, OcrPageLayout Layout, string Text,
                                   string SourceFileName = "", bool Landscape = false, Odak.Ocr.Editor.PageSetup Setup = null);
