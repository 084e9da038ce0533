/*
 * Writes a temporary tree of files with known sizes and byte patterns, runs FileAnalysisService
 * over it, and checks the totals, category counts, duplicate groups and the three exports made
 * from the result. Each test instance owns a fresh temporary directory, created when the field
 * initializes and deleted in Dispose. Analyze writes the shared fixture set and blocks on the
 * scan. The export test adds two files before calling it, and the cancellation test scans with a
 * token that is already cancelled.
 */
using Odak.FileAnalysis;
using Odak.Models;

namespace Odak.Tests;

public class FileAnalysisTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odak-fa-").FullName;

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    private string Write(string rel, byte[] data)
    {
        string p = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    private static byte[] Bytes(int size, byte fill)
    {
        var b = new byte[size];
        // Values cycle from fill to fill+6, so fill 1 gives 1,2,…,7,1,2… Equal size and fill give
        // identical content, while a different fill changes the bytes.
        for (int i = 0; i < size; i++) b[i] = (byte)(fill + i % 7);
        return b;
    }

    /// <summary>Two duplicate pairs, a same-size pair that differs only in the middle, an empty file.</summary>
    private FileAnalysisResult Analyze()
    {
        Write("a/photo.jpg", Bytes(1000, 1));
        Write("b/photo copy.jpg", Bytes(1000, 1));
        var big = Bytes(400_000, 3);
        Write("docs/report.pdf", big);
        Write("docs/sub/report (1).pdf", big);
        var middle = (byte[])big.Clone();
        // XOR with 0xFF always changes this byte, so the clip keeps the pdfs' length but not their
        // content.
        middle[200_000] ^= 0xFF;
        Write("docs/other.pdf", Bytes(400_000, 9));
        Write("media/clip.mp4", middle);
        Write("media/song.mp3", Bytes(10, 2));
        // The test expects exactly two duplicate groups, so this pair of empty files must not form
        // a group of its own.
        Write("notes/empty.txt", []);
        Write("notes/empty2.txt", []);
        Write("misc/data.bin", Bytes(5, 4));
        var r = new FileAnalysisService().AnalyzeAsync(_root, true, true, null, CancellationToken.None).Result;
        Assert.NotNull(r);
        return r!;
    }

    [Fact]
    public void AnalyzeFindsCategoriesSizesAndDuplicateGroups()
    {
        var r = Analyze();

        // There are ten files in all. The two empty .txt files count here and among the five
        // documents, which are three .pdf and two .txt files.
        Assert.Equal(10, r.TotalFiles);
        Assert.Equal(2 * 1000 + 4 * 400_000 + 10 + 5, r.TotalBytes);
        Assert.Equal(2, r.Categories[FileAnalysisCategory.Photo].Count);
        Assert.Equal(1, r.Categories[FileAnalysisCategory.Video].Count);
        Assert.Equal(1, r.Categories[FileAnalysisCategory.Audio].Count);
        Assert.Equal(5, r.Categories[FileAnalysisCategory.Document].Count);
        Assert.Equal(1, r.Categories[FileAnalysisCategory.Other].Count);

        // The pdf pair differs from the mp4 only in the middle: same head and tail, other content.
        Assert.Equal(2, r.DuplicateGroups.Count);
        var first = r.DuplicateGroups[0];
        Assert.Equal(1, first.Number);
        Assert.Equal(400_000, first.FileSize);
        Assert.All(first.Files, f => Assert.EndsWith(".pdf", f.FileName));
        // Reclaimable bytes equal one extra copy per group: 400 000 for the pdf pair plus 1000 for
        // the photo pair.
        Assert.Equal(400_000, r.ReclaimableBytes - 1000);
        Assert.Equal(2, r.RedundantCopyCount);
        Assert.Equal(1, r.Categories[FileAnalysisCategory.Document].DuplicateCount);
    }

    [Fact]
    public void ExportsHoldTheRows()
    {
        Write("=cmd.txt", Bytes(77, 5));
        Write("x/=cmd.txt", Bytes(77, 5));
        var r = Analyze();
        string outDir = Directory.CreateTempSubdirectory("odak-fa-out-").FullName;
        try
        {
            string csv = Path.Combine(outDir, "r.csv");
            FileAnalysisExportService.ExportCsv(r, csv);
            string text = File.ReadAllText(csv);
            Assert.Contains("report (1).pdf", text);
            // The test expects a name that starts with '=' to be written with a leading
            // apostrophe, and never to appear directly after a semicolon.
            Assert.Contains("'=cmd.txt", text);
            Assert.DoesNotContain(";=cmd.txt", text);

            string xlsx = Path.Combine(outDir, "r.xlsx");
            FileAnalysisExportService.ExportExcel(r, xlsx);
            using (var wb = new ClosedXML.Excel.XLWorkbook(xlsx))
                Assert.Contains(wb.Worksheets.Last().CellsUsed(), c => c.GetString() == "report (1).pdf");

            string pdf = Path.Combine(outDir, "r.pdf");
            FileAnalysisPdfReport.Write(r, pdf);
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
            Assert.True(doc.NumberOfPages >= 1);
        }
        finally { Directory.Delete(outDir, true); }
    }

    [Fact]
    public void CancelledScanReturnsNull()
    {
        Write("a/x.txt", Bytes(10, 1));
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The scan is expected to return null rather than throw when its token is cancelled before
        // the call.
        Assert.Null(new FileAnalysisService().AnalyzeAsync(_root, true, true, null, cts.Token).Result);
    }
}
