using Odak.Models;

namespace Odak.Indexing;

/// <summary>İndeks oluşturma, güncelleme ve indeks bilgisi için servis arayüzü.</summary>
public interface IIndexService
{
    StoredIndexMetadata? GetIndexMetadata(string indexPath);

    Task<int> CreateIndex(string indexPath, IReadOnlyList<string> sourcePaths, OcrSettings ocrSettings, AsrSettings asrSettings,
        IEnumerable<string> extensions, CancellationToken token, IProgress<ProgressReportModel> progress,
        bool resume = false, IReadOnlyList<string>? excludedPaths = null);

    /// <summary>Kullanıcının işi kendi ayarlarıyla, otomatik iş indeksin saklı ayarlarıyla güncellenir.</summary>
    Task<UpdateResult> IncrementalUpdate(IndexingJob job, CancellationToken token, IProgress<ProgressReportModel>? progress);

    Task<IndexOverview> GetIndexOverviewAsync(string indexPath, CancellationToken token);

    Task<IndexReductionResult> ApplyIndexReductionAsync(string indexPath, IndexReductionPlan plan,
        IProgress<ProgressReportModel> progress, CancellationToken token);
}
