using System.IO;
using Microsoft.Data.Sqlite;
using Odak.Localization;
using Odak.Models;
using Odak.Search;

namespace Odak.Tests;

public class SearchTests
{
    private static string AfterYear(int year) =>
        $"modified_date:[{new DateTime(year + 1, 1, 1).ToUniversalTime().Ticks} TO *]";

    [Fact]
    public void Rewrite_TurkishQuery_GivesDateSizeContentAndTypeClauses()
    {
        var result = SearchQueryRewriter.Rewrite("2023 yılından sonra 5 mb'dan büyük PDF dosyaları yıllık bütçe içeren");

        Assert.True(result.HasStructure);
        Assert.Equal(AfterYear(2023) + " size:[5242880 TO *] (\"yıllık bütçe\"^4 OR (yıllık AND bütçe)) ext:pdf", result.Query);
        Assert.Equal(string.Join("; ",
            Loc.F("Ai_DateFormat", "2023 yılından sonra"),
            Loc.F("Ai_SizeFormat", "5 mb'dan büyük"),
            Loc.F("Ai_InContentFormat", "yıllık, bütçe"),
            Loc.F("Ai_TypeFormat", "PDF")), result.Description);
        Assert.Equal("yıllık bütçe", result.HighlightText);
    }

    [Fact]
    public void Rewrite_EnglishQuery_GivesDateSizeContentAndTypeClauses()
    {
        var result = SearchQueryRewriter.Rewrite("pdf files larger than 5 mb modified after 2023 containing budget");

        Assert.True(result.HasStructure);
        Assert.Equal(AfterYear(2023) + " size:[5242880 TO *] budget ext:pdf", result.Query);
        Assert.Equal(string.Join("; ",
            Loc.F("Ai_DateFormat", "after 2023"),
            Loc.F("Ai_SizeFormat", "larger than 5 mb"),
            Loc.F("Ai_InContentFormat", "budget"),
            Loc.F("Ai_TypeFormat", "PDF")), result.Description);
        Assert.Equal("budget", result.HighlightText);
    }

    [Fact]
    public void Rewrite_SuffixedTypeWordAndSmallerThan_GiveExtensionsAndUpperBound()
    {
        // "sunumları" reaches the map key "sunum" through the suffix steps; "küçük" bounds from above.
        var result = SearchQueryRewriter.Rewrite("sunumları 1 gb'dan küçük");

        Assert.Equal("size:[* TO 1073741824] ext:ppt ext:pptx", result.Query);
    }

    [Fact]
    public void Rewrite_QueryWithoutStructure_ComesBackAsItWas()
    {
        var result = SearchQueryRewriter.Rewrite("Yıllık Bütçe Raporu");

        Assert.False(result.HasStructure);
        Assert.Equal("Yıllık Bütçe Raporu", result.Query);
        Assert.Equal(string.Empty, result.Description);
    }

    [Fact]
    public void CsvExport_QuotesAndGuardsFieldsAsItsCommentsSay()
    {
        var rows = new[]
        {
            new SearchResult { FileName = "=HYPERLINK(\"x\")", Extension = ".xlsx", Size = 1024, IndexName = " Arşiv", Path = @"C:\a;b\rapor.xlsx" },
            new SearchResult { FileName = "not.txt", Extension = ".txt", Size = 0, IndexName = "", Path = "-c" }
        };

        string csv = new CsvExportService().ExportToCsv(rows);

        string[] lines = csv.Split(Environment.NewLine);
        Assert.Equal("\uFEFF" + Loc.T("Export_CsvHeader"), lines[0]);
        Assert.Equal("\"'=HYPERLINK(\"\"x\"\")\";.xlsx;1024;\" Arşiv\";\"C:\\a;b\\rapor.xlsx\"", lines[1]);
        Assert.Equal("not.txt;.txt;0;;'-c", lines[2]);
    }

    [Fact]
    public async Task MetadataLoader_FillsAuthorsAndCreationDateOfTheRow()
    {
        string path = Path.Combine(Path.GetTempPath(), "OdakSearchTests_" + Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("docProps/core.xml").Open()))
                writer.Write("<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                    "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:creator>Ayşe</dc:creator>" +
                    "<cp:lastModifiedBy>Mehmet</cp:lastModifiedBy></cp:coreProperties>");
            var row = new SearchResult { Path = path, ModificationDate = File.GetLastWriteTime(path) };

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
            await history.AddSearchAsync("rapor 'ek'; DROP TABLE SearchHistory");
            await history.AddSearchAsync("bütçe");

            Assert.Equal(new[] { "bütçe", "rapor 'ek'; DROP TABLE SearchHistory" }, await history.GetRecentSearchesAsync(10));
            Assert.Equal(new[] { "bütçe" }, await history.GetRecentSearchesAsync(1));
            // A second start finds the table and keeps what was recorded.
            await new SearchHistoryService(folder).InitializeDatabaseAsync();
            Assert.Equal(2, (await history.GetRecentSearchesAsync(10)).Count);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }
}
