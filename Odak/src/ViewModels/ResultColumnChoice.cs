using Odak.Localization;

namespace Odak.ViewModels;

/// <summary>
/// Sonuç tablosunun seçilebilir bir sütunu: <see cref="Key"/>, SearchResult'taki özelliğin adıdır.
/// Gösterilen sütunlar ve sıraları UserSettings.ResultColumns'ta tutulur. FileName yalnızca
/// tablodadır (her zaman ilk sütun); listelerde yer almaz.
/// </summary>
public sealed class ResultColumnChoice
{
    public const string FileNameKey = "FileName";

    /// <summary>Ayar boşsa gösterilen sütunlar.</summary>
    public static readonly string[] DefaultKeys =
        { "Extension", "Size", "ModificationDate", "DirectoryPath", "IndexName" };

    public static readonly IReadOnlyList<ResultColumnChoice> All = new[]
    {
        new ResultColumnChoice("Extension"),
        new ResultColumnChoice("FileType"),
        new ResultColumnChoice("Size"),
        new ResultColumnChoice("ModificationDate"),
        new ResultColumnChoice("CreationDate"),
        new ResultColumnChoice("Author"),
        new ResultColumnChoice("LastAuthor"),
        new ResultColumnChoice("DirectoryPath"),
        new ResultColumnChoice("IndexName"),
    };

    private ResultColumnChoice(string key) => Key = key;

    public string Key { get; }

    public string Header => HeaderOf(Key);

    public static string HeaderOf(string key) => Loc.T("ResultColumn_" + key);

    public override string ToString() => Header;

    /// <summary>Kayıtlı anahtarlardan gösterilecek sütunlar; bilinmeyenler atlanır, ayar yoksa (null) varsayılanlar.</summary>
    public static List<ResultColumnChoice> FromKeys(IEnumerable<string>? keys)
    {
        return (keys ?? DefaultKeys)
            .Select(k => All.FirstOrDefault(c => c.Key == k))
            .Where(c => c != null)
            .Select(c => c!)
            .Distinct()
            .ToList();
    }
}
