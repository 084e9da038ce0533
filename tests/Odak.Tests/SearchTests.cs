/*
 * Tests search from the user's query text to the files found. BuildIndex writes a three-file index
 * part through the indexing tests' helper, and SearchQueryRewriter turns Turkish or English
 * phrases about dates, sizes, types, names and places into Lucene clauses. Find then runs each
 * rewritten query in every SearchMatchMode. Expected descriptions are built with Loc.F from the
 * same format keys, so they follow whatever language is active. The file also covers the term
 * suggester, CSV export, the metadata loader and the SQLite search history.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Odak.Indexing;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;
using Odak.Search;

namespace Odak.Tests;

public sealed class SearchTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder; the index goes in an "idx" child so that
    /// Dispose can delete the whole parent.
    /// </summary>
    private readonly string _idx = Path.Combine(Directory.CreateTempSubdirectory("odak-search-").FullName, "idx");

    public void Dispose() { try { Directory.Delete(Path.GetDirectoryName(_idx)!, true); } catch { } }

    /// <summary>
    /// Gives a lower bound at the first instant of year+1, taken as local time and turned into UTC
    /// ticks, with an open upper end. AfterYear(Y) therefore matches files changed after year Y
    /// ends.
    /// </summary>
    private static string AfterYear(int year) =>
        $"modified_date:[{new DateTime(year + 1, 1, 1).ToUniversalTime().Ticks} TO *]";

    /// <summary>
    /// One part written with the engine's own document builder: notlar.txt (two days old, "kırmızı
    /// elma sepeti") in C:\src, elmalar.pdf (2 MB, seven years old, "elma ağacı") in C:\docs and
    /// butce.docx (from 2021, "yıllık bütçe raporu") in D:\arsiv.
    /// </summary>
    private void BuildIndex()
    {
        // Dates are relative to now, so "last 7 days" catches only notlar.txt (2 days old) and
        // never the seven-year-old PDF.
        var now = DateTime.UtcNow;
        var files = new (string Path, DateTime Modified, long Size, string Text)[]
        {
            (@"C:\src\notlar.txt", now.AddDays(-2), 500, "kırmızı elma sepeti"),
            (@"C:\docs\elmalar.pdf", now.AddYears(-7), 2_000_000, "elma ağacı"),
            (@"D:\arsiv\butce.docx", new DateTime(2021, 6, 1, 0, 0, 0, DateTimeKind.Utc), 3_000, "yıllık bütçe raporu"),
        };
        // The manifest's sources and extensions cover all three paths, and the shard plan is built
        // from the same paths, so each file lands in the part.
        IndexingTests.WritePart(_idx, new ShardManifest
        {
            SourcePaths = new() { @"C:\", @"D:\" },
            Extensions = new() { ".txt", ".pdf", ".docx" },
            Shards = ShardPlanner.BuildPlan(files.Select(f => f.Path).ToList(), 100),
        }, files.Select(f => (f.Path, Path.GetExtension(f.Path), f.Modified.Ticks, f.Size, f.Text)));
    }

    /// <summary>The names of the files the rewritten query finds, as MainViewModel.SearchAsync searches.</summary>
    private async Task<string> Find(string query, SearchMatchMode mode)
    {
        // Only this one index folder is searched, and the result limit of 100 is well above the
        // three files.
        var response = await IndexingTests.NewService()
            .SearchAsync(SearchQueryRewriter.Rewrite(query).Query, new[] { _idx }, 100, mode);
        Assert.Null(response.ErrorMessage);
        // Keeps the text after the last backslash of each path, sorts it and joins it with spaces,
        // giving a stable string such as "elmalar.pdf notlar.txt".
        return string.Join(" ", response.Results.Select(r => r.Path[(r.Path.LastIndexOf('\\') + 1)..]).Order());
    }

    [Fact]
    public async Task DateAndSizePhrases_FindTheirFileInEveryMatchMode()
    {
        // Each query below matches exactly one file: notlar.txt for the last 7 days, elmalar.pdf
        // for elma above 1 MB (2,000,000 > 1,048,576 bytes), and butce.docx for the date range
        // plus its content.
        BuildIndex();
        foreach (var mode in Enum.GetValues<SearchMatchMode>())
        {
            Assert.Equal("notlar.txt", await Find("son 7 günde değiştirilen", mode));
            Assert.Equal("elmalar.pdf", await Find("elma 1 mb'dan büyük", mode));
            // The range and the boosted phrase stay whole beside the operators of the content clause.
            Assert.Equal("butce.docx", await Find("2020 yılından sonra yıllık bütçe içeren", mode));
        }
    }

    /// <summary>
    /// Each row gives a Turkish and an English phrasing that must rewrite to the same clause and
    /// description and find the same files. For example, "*lar" matches both elmalar.pdf and
    /// notlar.txt, and "elmo~" reaches elma in two files.
    /// </summary>
    [Theory]
    [InlineData("pdf hariç elma", "elma without pdf", "elma -ext:pdf", "Ai_ExcludedFormat", "PDF", "notlar.txt")]
    [InlineData("elma içermeyen", "excluding elma", "-content_index:elma", "Ai_ExcludedFormat", "elma", "butce.docx")]
    [InlineData("notlar adlı dosya", "files named notlar", "filename:notlar", "Ai_InFileNameFormat", "notlar", "notlar.txt")]
    [InlineData("elma ile başlayan", "files starting with elma", "filename:elma*", "Ai_InFileNameFormat", "elma*", "elmalar.pdf")]
    [InlineData("lar ile biten", "files ending with lar", "filename:*lar", "Ai_InFileNameFormat", "*lar", "elmalar.pdf notlar.txt")]
    [InlineData("tam olarak elma sepeti", "exact elma sepeti", "\"elma sepeti\"", "Ai_InContentFormat", "\"elma sepeti\"", "notlar.txt")]
    [InlineData("yazım hatalı elmo", "elmo misspelled", "elmo~", "Ai_InContentFormat", "elmo~", "elmalar.pdf notlar.txt")]
    [InlineData(@"c:\src içinde elma", @"elma files in c:\src", "elma path:\"c src\"", "Ai_LocationFormat", @"c:\src", "notlar.txt")]
    [InlineData("d sürücüsünde bütçe", "bütçe on d drive", "bütçe path:d", "Ai_LocationFormat", "D:", "butce.docx")]
    public async Task RewriterFamily_GivesItsClauseAndFindsItsFilesInEveryMode(string turkish, string english, string lucene,
        string format, string shown, string found)
    {
        BuildIndex();
        foreach (string query in new[] { turkish, english })
        {
            var result = SearchQueryRewriter.Rewrite(query);
            Assert.Equal(lucene, result.Query);
            // The description is the format key filled with the shown value, so "c:\src" is shown
            // as typed while the d drive shows as "D:".
            Assert.Equal(Loc.F(format, shown), result.Description);
            foreach (var mode in Enum.GetValues<SearchMatchMode>())
                Assert.Equal(found, await Find(query, mode));
        }
    }

    [Fact]
    public async Task Suggestions_ForATypedNameOrWord_ComeFromTheIndexTermsShortestFirst()
    {
        BuildIndex();
        var service = IndexingTests.NewService();

        // A last part with a non-letter is looked up among the raw terms, a word among the words.
        Assert.Equal("notlar.txt", string.Join("|", await service.SuggestTermsAsync("notlar.t", new[] { _idx }, 10, 10, CancellationToken.None)));
        // Suggestions come back shortest first: elma (4), elmalar (7), elmalar.pdf (11).
        Assert.Equal("elma|elmalar|elmalar.pdf", string.Join("|", await service.SuggestTermsAsync("elm", new[] { _idx }, 10, 10, CancellationToken.None)));
    }

    /// <summary>
    /// A Turkish content phrase of two words becomes a phrase boosted by 4 OR both words joined by
    /// AND, while the single English word stays bare. The clauses come in the order date, size,
    /// content, type.
    /// </summary>
    [Theory]
    [InlineData("2023 yılından sonra 5 mb'dan büyük PDF dosyaları yıllık bütçe içeren", "(\"yıllık bütçe\"^4 OR (yıllık AND bütçe))",
        "2023 yılından sonra", "5 mb'dan büyük", "yıllık, bütçe", "yıllık bütçe")]
    [InlineData("pdf files larger than 5 mb modified after 2023 containing budget", "budget",
        "after 2023", "larger than 5 mb", "budget", "budget")]
    public void Rewrite_TurkishOrEnglishQuery_GivesDateSizeContentAndTypeClauses(string query, string content,
        string date, string size, string shown, string highlight)
    {
        var result = SearchQueryRewriter.Rewrite(query);

        Assert.True(result.HasStructure);
        // 5 MB is 5 × 1024 × 1024 = 5242880 bytes, which becomes an open-ended lower bound.
        Assert.Equal(AfterYear(2023) + " size:[5242880 TO *] " + content + " ext:pdf", result.Query);
        // Each clause adds one localized part, and the parts are joined with "; " in clause order.
        Assert.Equal(string.Join("; ",
            Loc.F("Ai_DateFormat", date),
            Loc.F("Ai_SizeFormat", size),
            Loc.F("Ai_InContentFormat", shown),
            Loc.F("Ai_TypeFormat", "PDF")), result.Description);
        Assert.Equal(highlight, result.HighlightText);
    }

    [Fact]
    public void Rewrite_SuffixedTypeWordAndSmallerThan_GiveExtensionsAndUpperBound()
    {
        // "sunumları" reaches the map key "sunum" through the suffix steps; "küçük" bounds from above.
        var result = SearchQueryRewriter.Rewrite("sunumları 1 gb'dan küçük");

        // 1 GB is 1024³ = 1073741824 bytes as an upper bound, and one type word gives two ext
        // clauses.
        Assert.Equal("size:[* TO 1073741824] ext:ppt ext:pptx", result.Query);
    }

    [Fact]
    public void Rewrite_QueryWithoutStructure_ComesBackAsItWas()
    {
        // With no phrase recognized, the case of the words is kept and no description is made.
        var result = SearchQueryRewriter.Rewrite("Yıllık Bütçe Raporu");

        Assert.False(result.HasStructure);
        Assert.Equal("Yıllık Bütçe Raporu", result.Query);
        Assert.Equal(string.Empty, result.Description);
    }

    [Fact]
    public void CsvExport_QuotesAndGuardsFieldsAsItsCommentsSay()
    {
        // The first row combines a formula-like name containing quotes, a name with a leading
        // space and a path containing the ';' separator; the second row has an empty field and a
        // leading '-'.
        var rows = new[]
        {
            new SearchResult { FileName = "=HYPERLINK(\"x\")", Extension = ".xlsx", Size = 1024, IndexName = " Arşiv", Path = @"C:\a;b\rapor.xlsx" },
            new SearchResult { FileName = "not.txt", Extension = ".txt", Size = 0, IndexName = "", Path = "-c" }
        };

        string csv = new CsvExportService().ExportToCsv(rows);

        string[] lines = csv.Split(Environment.NewLine);
        // The first line is the localized header, preceded by a byte-order mark.
        Assert.Equal("\uFEFF" + Loc.T("Export_CsvHeader"), lines[0]);
        // The '=' field gets a leading apostrophe and its quotes doubled inside quotes; the
        // leading-space name and the ';' path are quoted, while the size stays raw bytes.
        Assert.Equal("\"'=HYPERLINK(\"\"x\"\")\";.xlsx;1024;\" Arşiv\";\"C:\\a;b\\rapor.xlsx\"", lines[1]);
        // The empty index name stays empty, and "-c" gets an apostrophe but no quotes, since it
        // holds no quote, separator or edge space.
        Assert.Equal("not.txt;.txt;0;;'-c", lines[2]);
    }

    [Fact]
    public async Task MetadataLoader_FillsAuthorsAndCreationDateOfTheRow()
    {
        string path = Path.Combine(Path.GetTempPath(), "OdakSearchTests_" + Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            // The docx is a zip with only the core properties part, holding a creator and a
            // last-modified-by.
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("docProps/core.xml").Open()))
                writer.Write("<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                    "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:creator>Ayşe</dc:creator>" +
                    "<cp:lastModifiedBy>Mehmet</cp:lastModifiedBy></cp:coreProperties>");
            var row = new SearchResult { Path = path, ModificationDate = File.GetLastWriteTime(path) };

            // Request does its work in the background, so the loop polls up to 100 × 50 ms, which
            // is 5 seconds, until LastAuthor is filled.
            FileMetadataLoader.Request(row);
            for (int i = 0; i < 100 && row.LastAuthor == null; i++)
                await Task.Delay(50);

            Assert.Equal("Ayşe", row.Author);
            Assert.Equal("Mehmet", row.LastAuthor);
            Assert.NotNull(row.CreationDate);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task History_RecordsSearchesAndListsRecentDistinctOnesNewestFirst()
    {
        string folder = Path.Combine(Path.GetTempPath(), "OdakSearchTests_" + Guid.NewGuid().ToString("N"));
        try
        {
            var history = new SearchHistoryService(folder);
            await history.InitializeDatabaseAsync();
            await history.AddSearchAsync("bütçe");
            // The SQL-looking text must be stored as a literal search, and the table must still be
            // there afterwards.
            await history.AddSearchAsync("rapor 'ek'; DROP TABLE SearchHistory");
            await history.AddSearchAsync("bütçe");

            // The repeated "bütçe" appears once and ranks first because its second add is the
            // newest.
            Assert.Equal(new[] { "bütçe", "rapor 'ek'; DROP TABLE SearchHistory" }, await history.GetRecentSearchesAsync(10));
            Assert.Equal(new[] { "bütçe" }, await history.GetRecentSearchesAsync(1));
            // A second start finds the table and keeps what was recorded.
            await new SearchHistoryService(folder).InitializeDatabaseAsync();
            Assert.Equal(2, (await history.GetRecentSearchesAsync(10)).Count);
        }
        finally
        {
            // Pooled SQLite connections keep the database file open; clearing the pools lets the
            // folder be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }
}
