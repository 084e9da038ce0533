using System.Windows;
using Odak.Configuration;
using Odak.Indexing;
using Odak.Models;
using Serilog;

namespace Odak.Updates;

/// <summary>
/// Otomatik güncelleme: açık ve lisansın izin verdiği sürece (UserSettings.AutoUpdateEnabled,
/// App.CurrentLimits.AutoUpdateAllowed) belirli aralıklarla yeni sürüm arar; bulursa indirir,
/// güncelleyiciyi başlatır ve uygulamayı kapatır. İndeksleme sürerken beklenir. Aynı turda
/// otomatik güncellemesi açık her indeks için kuyruğa otomatik bir güncelleme işi ekler.
/// </summary>
public sealed class AutoUpdateService
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly UpdateService _updateService;
    private readonly UserSettingsService _settingsService;
    private readonly IndexingJobService _jobService;
    private readonly IndexSettingsService _indexSettings;
    private CancellationTokenSource? _cts;

    public AutoUpdateService(UpdateService updateService, UserSettingsService settingsService, IndexingJobService jobService,
        IndexSettingsService indexSettings)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        _jobService = jobService;
        _indexSettings = indexSettings;
    }

    public void Start()
    {
        if (_cts != null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    public void Stop()
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts == null) return;
        cts.Cancel();
        cts.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(FirstCheckDelay, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                if (_settingsService.Settings.AutoUpdateEnabled && App.CurrentLimits.AutoUpdateAllowed)
                {
                    if (await TryUpdateAsync(token).ConfigureAwait(false))
                        return;
                    // İndeks listesi arayüz iş parçacığında değişir; işler de orada eklenir.
                    try { await Application.Current.Dispatcher.InvokeAsync(EnqueueIndexUpdates); }
                    catch (Exception ex) { Log.Warning(ex, "Otomatik indeks güncellemeleri kuyruğa eklenemedi."); }
                }
                await Task.Delay(CheckInterval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Otomatik güncellemesi açık her indeks için, güncelleme penceresinin kurduğu gibi bir
    /// otomatik güncelleme işi kuyruğa ekler; gerisini iş servisi yapar.
    /// </summary>
    internal void EnqueueIndexUpdates()
    {
        foreach (var index in _indexSettings.Indexes.Where(i => i.AutoUpdate).ToList())
        {
            _jobService.Enqueue(new IndexingJob
            {
                Kind = IndexingJobKind.Update,
                IsAutomatic = true,
                IndexName = index.Name,
                IndexPath = index.IndexPath,
                SourcePaths = index.SourcePaths.ToList(),
                Extensions = index.Extensions.ToList(),
                OcrSettings = index.OcrSettings.Clone(),
                AsrSettings = index.AsrSettings.Clone(),
                TargetIndex = index
            });
        }
    }

    /// <summary>Güncelleyici başlatıldıysa (uygulama kapanıyor) true döner.</summary>
    private async Task<bool> TryUpdateAsync(CancellationToken token)
    {
        if (_jobService.HasPendingWork || App.IsIndexingOperationRunning)
            return false;

        try
        {
            var current = typeof(App).Assembly.GetName().Version ?? new Version(0, 0);
            var manifest = await _updateService.CheckForUpdateAsync(current, token).ConfigureAwait(false);
            if (manifest == null)
                return false;
            // Reddedilen bir güncelleme yeniden indirilip uygulanmaz (güncelleyici klasörü yalnızca başarıda siler).
            if (_updateService.HasStagingFolder(manifest))
            {
                Log.Information("Güncelleme {Version} için hazırlık klasörü zaten var; atlanıyor.", manifest.Version);
                return false;
            }

            var staging = await _updateService.DownloadAsync(manifest,
                App.IsStandardEdition ? "standart" : "pro",
                _settingsService.Settings.Language,
                Environment.ProcessId, token).ConfigureAwait(false);
            Log.Information("Güncelleme {Version} indirildi: {Staging}", manifest.Version, staging);

            if (token.IsCancellationRequested || !_updateService.StartUpdater(staging))
                return false;

            // Güncelleyici bu sürecin çıkmasını bekler.
            Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warning(ex, "Otomatik güncelleme denetimi başarısız.");
            return false;
        }
    }
}
