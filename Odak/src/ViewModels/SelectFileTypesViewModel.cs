using Odak.Indexing.Extraction;
using Odak.Localization;
using Odak.Models;

namespace Odak.ViewModels;

/// <summary>
/// Dosya türü seçimi penceresinin veri modeli: önerilen grup ve dosya türü grupları. Bir tür
/// birden çok grupta aynı öğeyle görünür, böylece bir yerde işaretlenince her yerde işaretlenir.
/// Seçimde olup hiçbir grupta bulunmayan türler "Diğer" grubunda listelenir.
/// </summary>
public class SelectFileTypesViewModel
{
    private readonly List<FileTypeModel> _items = new();

    /// <summary>Grup adı ve türleri, pencerede gösterildiği sırayla.</summary>
    public List<KeyValuePair<string, List<FileTypeModel>>> Groups { get; } = new();

    public SelectFileTypesViewModel(List<string> selectedExtensions)
    {
        // Types are kept under their selection key, as the engine compares them: ".jpeg" is
        // selected as ".jpg".
        var selected = new HashSet<string>((selectedExtensions ?? new List<string>()).Select(FileProcessor.SelectionKey),
            StringComparer.OrdinalIgnoreCase);
        var byKey = new Dictionary<string, FileTypeModel>(StringComparer.OrdinalIgnoreCase);

        FileTypeModel Item(string ext)
        {
            var key = FileProcessor.SelectionKey(ext);
            if (!byKey.TryGetValue(key, out var item))
            {
                item = new FileTypeModel { Extension = key, IsSelected = selected.Contains(key) };
                byKey[key] = item;
                _items.Add(item);
            }
            return item;
        }

        foreach (var group in FileProcessor.RecommendedGroup.Concat(FileProcessor.FileTypeGroups))
            Groups.Add(new(Loc.T(group.Key), group.Value.Select(Item).Distinct().ToList()));

        var rest = selected.Where(k => k.Length > 0 && !byKey.ContainsKey(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Select(Item).ToList();
        if (rest.Count > 0)
            Groups.Add(new(Loc.T("IndexSettings_OtherTypes"), rest));
    }

    /// <summary>İşaretli türler, her biri bir kez ve listedeki sırayla.</summary>
    public List<string> GetSelectedExtensions() => _items.Where(i => i.IsSelected).Select(i => i.Extension).ToList();
}
