/*
 * Tests text extraction and parts of the Lucene index engine against files built on the fly: Word,
 * PDF, Excel, nested ZIP, ISO images, RTF under a wrong extension and legacy Office property
 * streams. FileProcessor is called through the Extract helper. The engine's private scan,
 * part-update and re-analysis methods are reached by reflection over a LuceneIndexService built
 * without its other services, with its private context objects created and filled the same way.
 * The class joins the non-parallel CrashGuard collection, because one test loads a quarantine into
 * the process-wide guard.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging.Abstractions;
using Odak.Common;
using Odak.Indexing;
using Odak.Indexing.Extraction;
using Odak.Models;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PdfPoint = UglyToad.PdfPig.Core.PdfPoint;

namespace Odak.Tests;

/// <summary>CrashGuard's quarantine is process-wide, so these run apart from the parallel tests.</summary>
[CollectionDefinition(nameof(CrashGuard), DisableParallelization = true)]
public class CrashGuardCollection { }

/// <summary>
/// Needed because the part-update test reinitialises the process-wide CrashGuard from this class's
/// folder.
/// </summary>
[Collection(nameof(CrashGuard))]
public sealed class ExtractionTests : IDisposable
{
    /// <summary>
    /// Every test writes into this fresh folder, which is deleted with all its contents afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("odak-extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The extension is passed apart from the path, so a virtual archive path or a misnamed file
    /// can be read as a chosen type. The returned type is null for a docx read as .docx and ".rtf"
    /// for an RTF read as .xls.
    /// </summary>
    private static Task<(string Text, string? Type)> Extract(string path, string ext, OcrSettings? ocr = null)
        => FileProcessor.ExtractTextWithTypeAsync(path, ext, ocr, null, 1, 1, CancellationToken.None);

    /// <summary>The engine's scan and part update run below App; their context types are private.</summary>
    private static readonly LuceneIndexService Engine = new(NullLogger<LuceneIndexService>.Instance, null!, null!, null!);

    /// <summary>
    /// Creates a private nested type of LuceneIndexService through its non-public constructor and
    /// sets the named public fields. A misspelt type or field ends in a NullReferenceException.
    /// </summary>
    private static object NewPrivate(string type, params (string Field, object Value)[] fields)
    {
        var o = Activator.CreateInstance(typeof(LuceneIndexService).GetNestedType(type, BindingFlags.NonPublic)!, true)!;
        foreach (var (name, value) in fields) o.GetType().GetField(name)!.SetValue(o, value);
        return o;
    }

    /// <summary>
    /// Reads a public field of such an object by name.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name)!.GetValue(o)!;

    /// <summary>
    /// Invokes a private instance method of the shared engine; exceptions thrown inside arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(string method, params object?[] args)
        => typeof(LuceneIndexService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Engine, args);

    private string MakeDocx(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // A minimal package: one main part with one paragraph of one run.
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        }
        return path;
    }

    [Fact]
    public async Task Docx_text_is_extracted_unless_content_indexing_is_off()
    {
        var path = MakeDocx("rapor.docx", "Müşteri sözleşmesi imzalandı");

        var (text, type) = await Extract(path, ".docx");
        Assert.Contains("Müşteri sözleşmesi imzalandı", text);
        // A null type means the file was read as the extension it was given.
        Assert.Null(type);

        // "Metadata only" indexing: no content is read.
        var (off, _) = await Extract(path, ".docx", new OcrSettings { IndexContent = false });
        Assert.Equal(string.Empty, off);
    }

    [Fact]
    public async Task Pdf_pages_are_separated_by_form_feeds()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Both texts sit at the same spot on separate A4 pages.
        builder.AddPage(PageSize.A4).AddText("First page invoice", 12, new PdfPoint(40, 700), font);
        builder.AddPage(PageSize.A4).AddText("Second page receipt", 12, new PdfPoint(40, 700), font);
        var path = Path.Combine(_dir, "belge.pdf");
        File.WriteAllBytes(path, builder.Build());

        var (text, _) = await Extract(path, ".pdf");

        // Exactly one form feed between the two pages, none trailing.
        var pages = text.Split('\f');
        Assert.Equal(2, pages.Length);
        Assert.Contains("invoice", pages[0]);
        Assert.Contains("receipt", pages[1]);
    }

    [Fact]
    public void Low_text_pages_send_a_pdf_to_ocr()
    {
        var full = new string('a', 400);
        // Three pages of 400 characters each, none of which counts as low.
        Assert.False(FileProcessor.TextHasLowTextPages(full + "\f" + full + "\f" + full, 30, 0.2, 300));
        // One page in three is a scan without text.
        Assert.True(FileProcessor.TextHasLowTextPages(full + "\f \f" + full, 30, 0.2, 300));
    }

    [Fact]
    public async Task Xlsx_shared_strings_and_numbers_are_extracted()
    {
        var path = Path.Combine(_dir, "tablo.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Fatura");
            ws.Cell(1, 1).Value = "Tedarikçi";
            ws.Cell(1, 2).Value = 1234.5;
            ws.Cell(2, 1).Value = "Kırtasiye";
            wb.SaveAs(path);
        }

        var (text, _) = await Extract(path, ".xlsx");

        Assert.Contains("Tedarikçi", text);
        // The number comes out as 1234.5, with a decimal point.
        Assert.Contains("1234.5", text);
        Assert.Contains("Kırtasiye", text);

        // A macro-enabled template goes through the same OpenXML reader.
        File.Copy(path, Path.Combine(_dir, "tablo.xltm"));
        // The same bytes under .xltm, so only the extension differs.
        Assert.Contains("Tedarikçi", (await Extract(Path.Combine(_dir, "tablo.xltm"), ".xltm")).Text);

        // An empty shared string written as <si/> still takes its index, so a cell's index finds
        // the string after it.
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sheet = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing writes
        // the ZIP directory that reading needs.
        using (var zip = new ZipArchive(sheet, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, xml) in new[]
                     {
                         ("xl/sharedStrings.xml", $"<sst xmlns=\"{ns}\"><si/><si><t>Tedarikçi</t></si><si><t>Kırtasiye</t></si></sst>"),
                         ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData><row><c t=\"s\"><v>1</v></c></row></sheetData></worksheet>"),
                     })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        // The cell holds index 1. With <si/> counted as index 0, it resolves to Tedarikçi, not
        // Kırtasiye.
        Assert.Equal("Tedarikçi", OpenXmlZipText.ReadExcel(sheet, 1000).Trim());
    }

    [Fact]
    public async Task Entries_of_nested_zips_are_read_through_their_virtual_path()
    {
        var innerBytes = new MemoryStream();
        // The inner archive and its entry are disposed before the bytes are copied, so the inner
        // ZIP is complete; the encoding without a BOM keeps the text exact.
        using (var inner = new ZipArchive(innerBytes, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(inner.CreateEntry("notlar/toplanti.txt").Open(), new UTF8Encoding(false)))
            w.Write("Toplantı tutanağı");
        // The inner ZIP is stored as an entry named ic.zip of the outer file.
        var path = Path.Combine(_dir, "paket.zip");
        using (var outer = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using var s = outer.CreateEntry("ic.zip").Open();
            s.Write(innerBytes.ToArray());
        }

        // "||" separates each level of the virtual path: outer file, inner zip, entry.
        var (text, _) = await Extract(path + "||ic.zip||notlar/toplanti.txt", ".txt");
        Assert.Equal("Toplantı tutanağı", text);

        // An entry that does not exist reads as empty text rather than throwing.
        var (missing, _) = await Extract(path + "||ic.zip||yok.txt", ".txt");
        Assert.Equal(string.Empty, missing);
    }

    [Fact]
    public async Task Iso_image_files_are_listed_and_read_by_key()
    {
        var content = Encoding.ASCII.GetBytes("disk image note");
        // 21 sectors of 2048 bytes: sector 16 is the volume descriptor, 17 the terminator, 18 the
        // root folder, 19 DOCS and 20 the file's data.
        var iso = new byte[21 * 2048];
        // Writes one directory record. The length byte is 33 plus the name, plus one padding byte
        // when the name length is even, so "." and ".." take 34 bytes each and the next record
        // starts at 68. Extent and size are written little-endian only.
        void Record(int pos, int extent, int size, bool dir, string name)
        {
            // "." and ".." are stored as the single bytes 0 and 1, as ISO 9660 does.
            var n = name == "." ? new byte[] { 0 } : name == ".." ? new byte[] { 1 } : Encoding.ASCII.GetBytes(name);
            iso[pos] = (byte)(33 + n.Length + (n.Length % 2 == 0 ? 1 : 0));
            BitConverter.GetBytes(extent).CopyTo(iso, pos + 2);
            BitConverter.GetBytes(size).CopyTo(iso, pos + 10);
            // Date bytes of the record, which the assertion below reads back.
            iso[pos + 18] = 124; iso[pos + 19] = 3; iso[pos + 20] = 15; iso[pos + 21] = 10;
            // Flag 2 marks a directory.
            iso[pos + 25] = (byte)(dir ? 2 : 0);
            iso[pos + 32] = (byte)n.Length;
            n.CopyTo(iso, pos + 33);
        }
        void Descriptor(int sector, byte type) { iso[sector * 2048] = type; Encoding.ASCII.GetBytes("CD001").CopyTo(iso, sector * 2048 + 1); }
        Descriptor(16, 1);
        // The root record sits at byte 156 of the primary descriptor and points at sector 18.
        Record(16 * 2048 + 156, 18, 2048, true, ".");
        Descriptor(17, 255);
        Record(18 * 2048, 18, 2048, true, ".");
        Record(18 * 2048 + 34, 18, 2048, true, "..");
        Record(18 * 2048 + 68, 19, 2048, true, "DOCS");
        Record(19 * 2048, 19, 2048, true, ".");
        // The parent record in DOCS points back to the root at sector 18.
        Record(19 * 2048 + 34, 18, 2048, true, "..");
        // The ";1" version suffix must be dropped from the listed key.
        Record(19 * 2048 + 68, 20, content.Length, false, "NOTE.TXT;1");
        content.CopyTo(iso, 20 * 2048);
        var path = Path.Combine(_dir, "arsiv.iso");
        File.WriteAllBytes(path, iso);

        using (var image = new IsoImage(path))
        {
            // Only the file is listed, not the folders or the "." and ".." records.
            var (key, size, date) = Assert.Single(image.EnumerateFiles());
            Assert.Equal("DOCS/NOTE.TXT", key);
            Assert.Equal(content.Length, size);
            Assert.Equal(new DateTime(2024, 3, 15, 10, 0, 0), date);
        }
        // Inside an image, the virtual path uses the folder/file key that EnumerateFiles returns.
        var (text, _) = await Extract(path + "||DOCS/NOTE.TXT", ".txt");
        Assert.Equal("disk image note", text);

        // A recovered ".file" holding the image: the scan lists its entries by its content, and they are read.
        var recovered = Path.Combine(_dir, "f0002.file");
        File.Copy(path, recovered);
        // A scan context that accepts .file and .txt and treats the archive extensions as
        // archives.
        var ctx = NewPrivate("IndexingContext", ("ExtHashSet", new HashSet<string> { ".file", ".txt" }),
            ("ArchiveExts", new HashSet<string>(FileProcessor.ArchiveContentExtensions)));
        // ScanItem must spot the image by its content despite the .file name; ScanPendingArchives
        // then lists its entries into SystemFiles.
        Call("ScanItem", recovered, ctx, CancellationToken.None);
        Call("ScanPendingArchives", ctx, CancellationToken.None);
        Assert.True(Field<IDictionary>(ctx, "SystemFiles").Contains(recovered + "||DOCS/NOTE.TXT"));
        Assert.Equal("disk image note", (await Extract(recovered + "||DOCS/NOTE.TXT", ".txt")).Text);
    }

    [Fact]
    public async Task Archive_entries_of_a_part_update_pass_the_crash_guard_and_a_changed_one_counts_as_updated()
    {
        var zip = Path.Combine(_dir, "paket.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "eski.txt", "yeni.txt" })
                using (var w = new StreamWriter(archive.CreateEntry(name).Open())) w.Write("gizli hazine");
        // Virtual paths of the two entries: the first is handled as an update and the second as an
        // add.
        string changed = zip + "||eski.txt", added = zip + "||yeni.txt";
        // Both entries once killed the process, so only their names are indexed (which also keeps
        // this run off the OCR/ASR checks that name App).
        Directory.CreateDirectory(Path.Combine(_dir, "crashguard"));
        // The quarantine file is written by hand, with keys built from the same two numbers the
        // files dictionary gives each entry, so both match when Initialize loads it.
        File.WriteAllLines(Path.Combine(_dir, "crashguard", "quarantine.txt"), new[] { CrashGuard.MakeKey(changed, 1, 12), CrashGuard.MakeKey(added, 1, 12) });
        // Loads that quarantine into the process-wide guard.
        CrashGuard.Initialize(_dir, _ => { });

        // Changed entries go in Updates and new ones in Adds.
        var ops = NewPrivate("ShardOps");
        Field<List<string>>(ops, "Updates").Add(changed);
        Field<HashSet<string>>(ops, "Adds").Add(added);
        using var analyzer = new LuceneIndexService.TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
        // The parent context carries only an analyzer.
        var parent = NewPrivate("IndexingContext", ("Analyzer", analyzer));
        var files = new Dictionary<string, (long, long)> { [changed] = (1, 12), [added] = (1, 12) };
        var result = new UpdateResult();
        var part = Path.Combine(_dir, "part");
        // Writes part 1 under "part"; the reflected call returns a Task, which is awaited here.
        await (Task)Call("UpdateShardAsync", part, 1, ops, files, 1, 1, parent, new OcrSettings(), result, CancellationToken.None)!;

        // The changed entry is counted as updated and the new one as added, even though neither
        // entry's content was read.
        Assert.Equal(new[] { changed }, result.Updated);
        Assert.Equal(new[] { added }, result.Added);
        using var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(part));
        // Both entries become documents, each with an empty content_index field.
        Assert.Equal(2, reader.NumDocs);
        Assert.All(Enumerable.Range(0, reader.MaxDoc), i => Assert.Equal(string.Empty, reader.Document(i).Get("content_index")));
    }

    [Fact]
    public void Reanalysis_rebuilds_stored_documents_and_sends_one_with_a_cut_stored_text_to_its_file()
    {
        string small = Path.Combine(_dir, "a.txt"), large = Path.Combine(_dir, "b.txt");
        // The large text is longer than the stored head and rest together, so its stored copy is cut.
        IndexingTests.WritePart(_dir, new ShardManifest { Shards = Odak.Indexing.Sharding.ShardPlanner.BuildPlan(new[] { small, large }, 10) }, new[] { (small, ".txt", 1L, 12L, "gizli hazine"), (large, ".txt", 1L, 12L, new string('x', 5_000_000)) });
        // Folder of part 1, version 1, where the rebuilt documents go.
        var part = Odak.Indexing.Sharding.ShardLayout.PartVersionDir(_dir, 1, 1);
        using var analyzer = new LuceneIndexService.TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
        using var writer = new IndexWriter(Lucene.Net.Store.FSDirectory.Open(part), new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer));
        // The context carries only the writer.
        var ctx = NewPrivate("IndexingContext", ("Writer", writer));

        // Rebuilds each listed document from its stored fields and returns those whose stored text
        // was cut, since they need their source file.
        var needsSource = (List<string>)Call("ReanalyzeFromStored", part, ctx, new List<string> { small, large }, CancellationToken.None)!;

        Assert.Equal(new[] { large }, needsSource);
        // Only the small file was rebuilt from storage.
        Assert.Equal(1, Field<int>(ctx, "FileCount"));
    }

    [Fact]
    public async Task Content_type_wins_over_a_wrong_or_recovered_extension()
    {
        // A recovered file keeps no extension of its own; its type comes from the content.
        var docx = MakeDocx("x.docx", "kurtarıldı");
        var recovered = Path.Combine(_dir, "f0001.file");
        File.Move(docx, recovered);
        Assert.True(FileProcessor.IsRecoveredExtension(".file"));
        // With no usable extension, the type comes from the content: a docx package.
        Assert.Equal(".docx", FileProcessor.DetectFileType(recovered));

        // An RTF saved as .xls: the .xls reader fails, the content is read as RTF and reported so.
        var rtf = Path.Combine(_dir, "liste.xls");
        // ansicpg1254 names the code page. The \'f0 and \'fd escapes must be read through it to
        // give the letters of bağlantı, and the font table must not leak into the text.
        File.WriteAllText(rtf, @"{\rtf1\ansi\ansicpg1254{\fonttbl{\f0 Arial;}}\f0 Stok listesi\par ba\'f0lant\'fd}");
        var (text, type) = await Extract(rtf, ".xls");
        // The reported type is the one the content was actually read as.
        Assert.Equal(".rtf", type);
        Assert.Contains("Stok listesi", text);
        Assert.Contains("bağlantı", text);
        Assert.DoesNotContain("Arial", text);
    }

    [Fact]
    public void Legacy_office_authors_are_read_from_the_summary_stream()
    {
        var path = Path.Combine(_dir, "eski.doc");
        // A compound file holding only the summary property stream.
        using (var root = OpenMcdf.RootStorage.Create(path))
        using (var stream = root.CreateStream("\u0005SummaryInformation"))
        {
            // "Şükrü Işık" in code page 1254 (Turkish), which .NET knows only through the code
            // pages provider.
            var author = new byte[] { 0xDE, 0xFC, (byte)'k', (byte)'r', 0xFC, (byte)' ', (byte)'I', 0xFE, 0xFD, (byte)'k', 0 };
            stream.Write(SummaryInformation(1254, author, "Ayşe Yılmaz"));
        }

        var meta = DocumentMetadataReader.Read(path);

        // The 8-bit author needs the property set's code page 1254; the UTF-16 last author does
        // not.
        Assert.Equal("Şükrü Işık", meta.Author);
        Assert.Equal("Ayşe Yılmaz", meta.LastAuthor);
    }

    /// <summary>
    /// A property set stream with one section: code page (PID 1), author (PID 4) as an 8-bit
    /// string in that code page and last author (PID 8) as UTF-16.
    /// </summary>
    private static byte[] SummaryInformation(int codePage, byte[] ansi, string lastAuthor)
    {
        // Values are built first, so each property's offset within the section is known.
        var values = new MemoryStream();
        var v = new BinaryWriter(values);
        var offsets = new List<(int Pid, int Offset)>();
        // Section header: 8 bytes for size and count, plus 3 (PID, offset) pairs of 8 bytes each,
        // 32 bytes in all. Offsets count from the section's start.
        const int sectionHeader = 8 + 3 * 8;

        offsets.Add((1, sectionHeader + (int)values.Length));
        // Code-page value: type 2 and padding, then the 16-bit code page and 2 more bytes to keep
        // 4-byte alignment.
        v.Write((ushort)0x0002); v.Write((ushort)0); v.Write((ushort)codePage); v.Write((ushort)0);

        offsets.Add((4, sectionHeader + (int)values.Length));
        // 8-bit string: type, then the byte length including the trailing 0, the bytes, and
        // padding to 4.
        v.Write(0x1E); v.Write(ansi.Length); v.Write(ansi); Pad(v);

        offsets.Add((8, sectionHeader + (int)values.Length));
        var wide = Encoding.Unicode.GetBytes(lastAuthor + "\0");
        // UTF-16 string: its length is in characters, terminator included, hence bytes / 2.
        v.Write(0x1F); v.Write(wide.Length / 2); v.Write(wide); Pad(v);

        var result = new MemoryStream();
        var w = new BinaryWriter(result);
        // Stream header, ending with a section count of 1.
        w.Write((ushort)0xFFFE); w.Write((ushort)0); w.Write(0x00020006); w.Write(new byte[16]); w.Write(1);
        // The section's format ID and its offset: 2 + 2 + 4 + 16 + 4 + 16 + 4 = 48 bytes, so the
        // section starts right after this table.
        w.Write(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9").ToByteArray()); w.Write(48);
        // Section size is header plus values, followed by the property count and the (PID, offset)
        // table.
        w.Write(sectionHeader + (int)values.Length); w.Write(offsets.Count);
        foreach (var (pid, offset) in offsets) { w.Write(pid); w.Write(offset); }
        w.Write(values.ToArray());
        return result.ToArray();

        // Pads the values stream with zero bytes to a multiple of 4. Since the section starts at
        // 48 and the values at 32 within it, this aligns every property.
        static void Pad(BinaryWriter bw)
        {
            while (bw.BaseStream.Length % 4 != 0) bw.Write((byte)0);
        }
    }
}
