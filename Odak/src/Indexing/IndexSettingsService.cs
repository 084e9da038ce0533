using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Odak.Common;
using Odak.Configuration;
using Odak.Models;

namespace Odak.Indexing;

/// <summary>
/// Tanımlı indeksler. Liste uygulama veri klasöründeki indexes.json dosyasında tutulur; açılışta
/// okunur, <see cref="SaveIndexes"/> ile yazılır.
/// </summary>
public class IndexSettingsService
{
    private static readonly string FilePath = Path.Combine(UserSettingsService.DefaultFolder, "indexes.json");

    private readonly ILogger<IndexSettingsService> _logger;
    private readonly object _saveLock = new();

    public ObservableCollection<IndexDefinition> Indexes { get; } = new();

    public IndexSettingsService(ILogger<IndexSettingsService> logger)
    {
        _logger = logger;
        LoadIndexes();
    }

    public void AddIndex(IndexDefinition definition) => Indexes.Add(definition);

    public void RemoveIndexes(IEnumerable<IndexDefinition> definitions)
    {
        foreach (var definition in definitions.ToList())
            Indexes.Remove(definition);
    }

    public void SaveIndexes()
    {
        lock (_saveLock)
        {
            try
            {
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(Indexes.ToList(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "İndeks listesi kaydedilemedi: {Path}", FilePath);
            }
        }
    }

    private void LoadIndexes()
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            var list = JsonConvert.DeserializeObject<List<IndexDefinition>>(File.ReadAllText(FilePath)) ?? new();
            foreach (var definition in list)
            {
                // Older lists keep a single "SourcePath"; it is folded into SourcePaths here.
                definition.NormalizeSourcePaths();
                Indexes.Add(definition);
            }
        }
        catch (Exception ex)
        {
            // The unreadable list is set aside so the next save does not overwrite it.
            _logger.LogError(ex, "İndeks listesi okunamadı: {Path}", FilePath);
            try { File.Copy(FilePath, FilePath + ".bak", overwrite: true); } catch { }
        }
    }
}
