/*
 * Builds a file-analysis report and writes it either as an Excel workbook through ClosedXML or as
 * a semicolon-separated CSV text file. Both exporters read the same FileAnalysisResult and walk
 * the categories in the fixed Order array, so the category sequence is identical in every section.
 * Each export has a summary block, a category and extension breakdown, and a list of duplicate
 * files grouped by their group number. FormatSize and CategoryTitle turn sizes and categories into
 * localized display text for both outputs. Every cell or field in the CSV passes through Escape.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using Odak.Localization;
using Odak.Models;

namespace Odak.FileAnalysis;

/// <summary>
/// Dosya analizi raporunu Excel ve CSV olarak dışa aktarır. ClosedXML Office otomasyonu kullanmaz.
/// CSV dosyası Türkçe Excel'in otomatik algılayabilmesi için noktalı virgüllü ve UTF-8 BOM'lu yazılır.
/// </summary>
public static class FileAnalysisExportService
{
    /// <summary>
    /// Fixed category sequence used by every loop in both exporters, so the summary table, the
    /// extension sheet and the CSV sections list categories in the same order.
    /// </summary>
    private static readonly FileAnalysisCategory[] Order =
        [FileAnalysisCategory.Video, FileAnalysisCategory.Photo, FileAnalysisCategory.Document, FileAnalysisCategory.Audio, FileAnalysisCategory.Other];

    /// <summary>
    /// Divides by 1024 at each step and stops at the first unit whose value is below 1024, with TB
    /// as the last unit. Values use up to two decimals with the current localization culture, so
    /// 1536 bytes gives kb = 1.5 and prints as "1.5 KB", or "1,5 KB" under a comma-decimal culture.
    /// Values under 1024 are printed as whole bytes.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        CultureInfo culture = Loc.Instance.Culture;
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return kb.ToString("0.##", culture) + " KB";
        }

        double mb = kb / 1024.0;
        if (mb < 1024)
        {
            return mb.ToString("0.##", culture) + " MB";
        }

        double gb = mb / 1024.0;
        return gb < 1024 ? gb.ToString("0.##", culture) + " GB" : (gb / 1024.0).ToString("0.##", culture) + " TB";
    }

    /// <summary>
    /// Maps a category to its localized title; the default arm covers Other and any value not
    /// listed.
    /// </summary>
    public static string CategoryTitle(FileAnalysisCategory c) => c switch
    {
        FileAnalysisCategory.Video => Loc.T("FileAnalysis_CatVideo"),
        FileAnalysisCategory.Photo => Loc.T("FileAnalysis_CatPhoto"),
        FileAnalysisCategory.Document => Loc.T("FileAnalysis_CatDocument"),
        FileAnalysisCategory.Audio => Loc.T("FileAnalysis_CatAudio"),
        _ => Loc.T("FileAnalysis_CatOther")
    };

    /// <summary>
    /// Builds three sheets in order (summary, extensions, duplicates) in one workbook and saves it
    /// only at the end, so nothing is written to path if an earlier step throws.
    /// </summary>
    public static void ExportExcel(FileAnalysisResult r, string path)
    {
        using XLWorkbook wb = new();

        // Özet
        IXLWorksheet ws = wb.Worksheets.Add(SafeSheetName(Loc.T("FileAnalysis_SheetSummary")));
        int row = 1;
        // Local helper that writes a bold label and its value on the current row and then advances
        // the shared row counter, so each call lands on the next line.
        void Pair(string label, XLCellValue value)
        {
            ws.Cell(row, 1).Value = label;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = value;
            row++;
        }

        ws.Cell(row, 1).Value = Loc.T("FileAnalysis_WindowTitle");
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        // Skips one blank row after the title.
        row += 2;
        Pair(Loc.T("FileAnalysis_ExportFolder"), r.RootFolder);
        Pair(Loc.T("FileAnalysis_ExportDate"), r.AnalyzedAt.ToString("dd.MM.yyyy HH:mm"));
        Pair(Loc.T("FileAnalysis_TotalFiles"), r.TotalFiles);
        Pair(Loc.T("FileAnalysis_TotalSize"), FormatSize(r.TotalBytes));
        Pair(Loc.T("FileAnalysis_FolderCount"), r.FolderCount);
        Pair(Loc.T("FileAnalysis_DuplicateGroups"), r.DuplicateGroups.Count);
        Pair(Loc.T("FileAnalysis_DuplicateFiles"), r.DuplicateFileCount);
        Pair(Loc.T("FileAnalysis_RedundantCopies"), r.RedundantCopyCount);
        Pair(Loc.T("FileAnalysis_Reclaimable"), FormatSize(r.ReclaimableBytes));
        // Written a second time as a raw number so it can be summed or sorted, since the formatted
        // text above cannot.
        Pair(Loc.T("FileAnalysis_ReclaimableBytes"), r.ReclaimableBytes);
        if (r.LimitReached)
        {
            Pair(Loc.T("FileAnalysis_TrialTitle"), Loc.F("FileAnalysis_TrialBannerFormat", r.FileLimit));
        }

        // Leaves a blank row between the summary pairs and the category table, and tableStart
        // records where the border range begins.
        row++;
        int tableStart = row;
        string[] headers = [
            Loc.T("FileAnalysis_ColCategory"),
            Loc.T("FileAnalysis_ColCount"),
            Loc.T("FileAnalysis_ColSize"),
            Loc.T("FileAnalysis_ColSizeBytes"),
            Loc.T("FileAnalysis_ColShare"),
            Loc.T("FileAnalysis_ColRedundant"),
            Loc.T("FileAnalysis_Reclaimable")
        ];
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(row, i + 1).Value = headers[i];
        }

        StyleHeader(ws.Range(row, 1, row, headers.Length));
        row++;
        foreach (FileAnalysisCategory c in Order)
        {
            CategoryStat st = r.Categories[c];
            ws.Cell(row, 1).Value = CategoryTitle(c);
            ws.Cell(row, 2).Value = st.Count;
            ws.Cell(row, 3).Value = FormatSize(st.Size);
            // Columns 3 and 4 hold the same size as formatted text and as raw bytes; the numeric
            // column keeps sorting and filtering correct.
            ws.Cell(row, 4).Value = st.Size;
            ws.Cell(row, 5).Value = Math.Round(st.SharePercent, 2);
            ws.Cell(row, 6).Value = st.DuplicateCount;
            ws.Cell(row, 7).Value = FormatSize(st.DuplicateWastedBytes);
            row++;
        }

        // row now points one past the last category row, hence row - 1 as the range end.
        ws.Range(tableStart, 1, row - 1, headers.Length).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // Column widths are fitted to rows 1 through row and clamped between 10 and 70.
        ws.Columns().AdjustToContents(1, row, 10, 70);

        // Uzantılar
        IXLWorksheet ws2 = wb.Worksheets.Add(SafeSheetName(Loc.T("FileAnalysis_SheetTypes")));
        string[] typeHeaders = [
            Loc.T("FileAnalysis_ColCategory"),
            Loc.T("FileAnalysis_ColExtension"),
            Loc.T("FileAnalysis_ColCount"),
            Loc.T("FileAnalysis_ColSize"),
            Loc.T("FileAnalysis_ColSizeBytes")
        ];
        for (int i = 0; i < typeHeaders.Length; i++)
        {
            ws2.Cell(1, i + 1).Value = typeHeaders[i];
        }

        StyleHeader(ws2.Range(1, 1, 1, typeHeaders.Length));
        // Data on this sheet starts under the header row, so the shared counter is reset to 2.
        row = 2;
        foreach (FileAnalysisCategory c in Order)
        {
            foreach (ExtensionStat ext in r.Categories[c].Extensions)
            {
                ws2.Cell(row, 1).Value = CategoryTitle(c);
                ws2.Cell(row, 2).Value = ext.Display;
                ws2.Cell(row, 3).Value = ext.Count;
                ws2.Cell(row, 4).Value = FormatSize(ext.Size);
                ws2.Cell(row, 5).Value = ext.Size;
                row++;
            }
        }

        ws2.SheetView.FreezeRows(1);
        // row is still 2 only when no extension rows were written, so the auto-filter is added
        // only when there is at least one data row.
        if (row > 2)
        {
            ws2.Range(1, 1, row - 1, typeHeaders.Length).SetAutoFilter();
        }

        // Width fitting scans at most 2000 rows, which bounds its cost on large reports.
        ws2.Columns().AdjustToContents(1, Math.Min(row, 2000), 10, 60);

        // Mükerrerler
        IXLWorksheet ws3 = wb.Worksheets.Add(SafeSheetName(Loc.T("FileAnalysis_SheetDuplicates")));
        string[] duplicateHeaders = [
            Loc.T("FileAnalysis_ColGroup"),
            Loc.T("FileAnalysis_ColFileName"),
            Loc.T("FileAnalysis_ColType"),
            Loc.T("FileAnalysis_ColSize"),
            Loc.T("FileAnalysis_ColSizeBytes"),
            Loc.T("FileAnalysis_ColPath"),
            Loc.T("FileAnalysis_ColCreated"),
            Loc.T("FileAnalysis_ColModified"),
            Loc.T("FileAnalysis_ColHash")
        ];
        for (int i = 0; i < duplicateHeaders.Length; i++)
        {
            ws3.Cell(1, i + 1).Value = duplicateHeaders[i];
        }

        StyleHeader(ws3.Range(1, 1, 1, duplicateHeaders.Length));
        row = 2;
        // Toggles once per group so that every second group (the second, fourth and so on) gets a
        // light fill, making the group boundaries visible.
        bool shade = false;
        foreach (DuplicateGroup g in r.DuplicateGroups)
        {
            int groupFirstRow = row;
            foreach (AnalyzedFile f in g.Files)
            {
                ws3.Cell(row, 1).Value = g.Number;
                ws3.Cell(row, 2).Value = f.FileName;
                // Falls back to the extension when no type name is set.
                ws3.Cell(row, 3).Value = string.IsNullOrEmpty(f.TypeName) ? f.Extension : f.TypeName;
                ws3.Cell(row, 4).Value = FormatSize(f.Size);
                ws3.Cell(row, 5).Value = f.Size;
                ws3.Cell(row, 6).Value = f.FullPath;
                // Dates are stored as real date cells with a display format rather than as text,
                // so Excel can sort and filter them.
                ws3.Cell(row, 7).Value = f.Created;
                ws3.Cell(row, 7).Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
                ws3.Cell(row, 8).Value = f.Modified;
                ws3.Cell(row, 8).Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
                ws3.Cell(row, 9).Value = g.Hash;
                row++;
            }

            if (shade)
            {
                ws3.Range(groupFirstRow, 1, row - 1, duplicateHeaders.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F6FC");
            }

            shade = !shade;
        }

        ws3.SheetView.FreezeRows(1);
        if (row > 2)
        {
            ws3.Range(1, 1, row - 1, duplicateHeaders.Length).SetAutoFilter();
        }

        ws3.Columns().AdjustToContents(1, Math.Min(row, 2000), 8, 80);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Writes the same report sections as ExportExcel into one text file, separated by blank lines.
    /// This output has fewer summary fields, and its duplicate section has no hash column.
    /// </summary>
    public static void ExportCsv(FileAnalysisResult r, string path)
    {
        StringBuilder b = new();
        // The byte-order mark is added as the first character, so it is encoded into the file
        // together with the text.
        b.Append('\uFEFF');

        // A single argument produces a one-field line.
        b.AppendLine(Csv(Loc.T("FileAnalysis_WindowTitle")));
        b.AppendLine(Csv(Loc.T("FileAnalysis_ExportFolder"), r.RootFolder));
        b.AppendLine(Csv(Loc.T("FileAnalysis_ExportDate"), r.AnalyzedAt.ToString("dd.MM.yyyy HH:mm")));
        b.AppendLine(Csv(Loc.T("FileAnalysis_TotalFiles"), r.TotalFiles.ToString()));
        b.AppendLine(Csv(Loc.T("FileAnalysis_TotalSize"), FormatSize(r.TotalBytes)));
        b.AppendLine(Csv(Loc.T("FileAnalysis_DuplicateGroups"), r.DuplicateGroups.Count.ToString()));
        b.AppendLine(Csv(Loc.T("FileAnalysis_RedundantCopies"), r.RedundantCopyCount.ToString()));
        b.AppendLine(Csv(Loc.T("FileAnalysis_Reclaimable"), FormatSize(r.ReclaimableBytes)));
        if (r.LimitReached)
        {
            b.AppendLine(Csv(Loc.T("FileAnalysis_TrialTitle"), Loc.F("FileAnalysis_TrialBannerFormat", r.FileLimit)));
        }

        b.AppendLine();
        b.AppendLine(Csv(
            Loc.T("FileAnalysis_ColCategory"),
            Loc.T("FileAnalysis_ColExtension"),
            Loc.T("FileAnalysis_ColCount"),
            Loc.T("FileAnalysis_ColSize"),
            Loc.T("FileAnalysis_ColSizeBytes")));
        foreach (FileAnalysisCategory c in Order)
        {
            CategoryStat st = r.Categories[c];
            // Each category first gets a total row with "*" in the extension column, followed by
            // one row per extension of that category.
            b.AppendLine(Csv(CategoryTitle(c), "*", st.Count.ToString(), FormatSize(st.Size), st.Size.ToString()));
            foreach (ExtensionStat ext in st.Extensions)
            {
                b.AppendLine(Csv(CategoryTitle(c), ext.Display, ext.Count.ToString(), FormatSize(ext.Size), ext.Size.ToString()));
            }
        }

        b.AppendLine();
        b.AppendLine(Csv(
            Loc.T("FileAnalysis_ColGroup"),
            Loc.T("FileAnalysis_ColFileName"),
            Loc.T("FileAnalysis_ColType"),
            Loc.T("FileAnalysis_ColSize"),
            Loc.T("FileAnalysis_ColSizeBytes"),
            Loc.T("FileAnalysis_ColPath"),
            Loc.T("FileAnalysis_ColCreated"),
            Loc.T("FileAnalysis_ColModified")));
        foreach (DuplicateGroup g in r.DuplicateGroups)
        {
            foreach (AnalyzedFile f in g.Files)
            {
                b.AppendLine(Csv(
                    g.Number.ToString(),
                    f.FileName,
                    string.IsNullOrEmpty(f.TypeName) ? f.Extension : f.TypeName,
                    FormatSize(f.Size),
                    f.Size.ToString(),
                    f.FullPath,
                    f.Created.ToString("dd.MM.yyyy HH:mm"),
                    f.Modified.ToString("dd.MM.yyyy HH:mm")));
            }
        }

        // The encoder is built without a preamble because the mark is already the first character;
        // an encoding that emits its own preamble would write the mark twice.
        File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Shared header style for all three sheets: bold white text on a blue fill.
    /// </summary>
    private static void StyleHeader(IXLRange range)
    {
        range.Style.Font.Bold = true;
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#498AF4");
    }

    /// <summary>
    /// Replaces the characters Excel does not allow in sheet names with spaces and cuts the result
    /// to Excel's 31-character limit.
    /// </summary>
    private static string SafeSheetName(string name)
    {
        foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
        {
            name = name.Replace(c, ' ');
        }

        return name.Length <= 31 ? name : name[..31];
    }

    /// <summary>
    /// Escapes each field and joins the fields with semicolons into one line without a line ending.
    /// </summary>
    private static string Csv(params string[] fields) => string.Join(";", fields.Select(Escape));

    private static string Escape(string field)
    {
        // Null and empty fields both become an empty field.
        if (string.IsNullOrEmpty(field))
        {
            return "";
        }

        // Hücrenin formül olarak yorumlanmasını önlemek için başa tek tırnak eklenir
        if (field[0] is '\t' or '\r' or '=' or '@' or '+' or '-')
        {
            field = "'" + field;
        }

        // Embedded quotes are doubled, and the field is wrapped in quotes only when it contains a
        // separator, a quote or a line break. For example, a;b becomes "a;b", and say "hi" becomes
        // "say ""hi""".
        string escaped = field.Replace("\"", "\"\"");
        return escaped.Contains(';') || escaped.Contains('"') || escaped.Contains('\n') || escaped.Contains('\r') ? "\"" + escaped + "\"" : escaped;
    }
}
