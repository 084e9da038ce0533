namespace Odak.Indexing;

/// <summary>
/// Extension sets the single-index update uses to decide which stored records to re-read.
/// The *ByAnalyzer arrays are indexed by analyzer version (1 to 4; slot 0 is empty): each
/// version's set holds the types that version already reads in full, so a record of such a
/// type written under that version is complete.
/// </summary>
public static class AppConstants
{
    public static readonly HashSet<string> AllSpreadsheetExtensions = Set(".xls", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".ods", ".csv", ".tsv");

    public static readonly HashSet<string>[] SpreadsheetExtensionsByAnalyzer =
    {
        Set(),
        Set(".xls", ".xlsx", ".csv"),
        Set(".xls", ".xlsx", ".csv", ".xlsm", ".xlsb"),
        Set(".xls", ".xlsx", ".csv", ".xlsm", ".xlsb", ".ods", ".xltx"),
        AllSpreadsheetExtensions,
    };

    /// <summary>Documents that gather other documents: mail with attachments, web archives, packages, books.</summary>
    public static readonly HashSet<string> AllCollectionExtensions = Set(".msg", ".eml", ".mht", ".mhtml", ".epub", ".eyp");

    public static readonly HashSet<string>[] CollectionExtensionsByAnalyzer =
    {
        Set(),
        Set(".msg", ".eml"),
        Set(".msg", ".eml", ".mht", ".mhtml"),
        Set(".msg", ".eml", ".mht", ".mhtml", ".epub"),
        AllCollectionExtensions,
    };

    private static HashSet<string> Set(params string[] extensions) => new(extensions, StringComparer.OrdinalIgnoreCase);
}
