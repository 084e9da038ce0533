/*
 * Runs index create and incremental update jobs one at a time on a single background worker.
 * Enqueue adds a Queued job and starts WorkerLoopAsync if none is running. The loop takes the
 * first Queued job, marks it Running and awaits RunJobAsync. RunJobAsync calls the index service
 * on the thread pool, sets the final state, writes the settings through the UI dispatcher, then
 * stamps FinishedAt and raises the events. Cancel closes queued jobs at once but only signals the
 * token of a running job, which the worker later finishes. Progress is read from
 * LuceneIndexService only when that is the concrete service.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Odak.Common;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;

namespace Odak.Indexing;

/// <summary>
/// İndeks oluşturma ve güncelleme işlerini bu makinede sırayla çalıştıran kuyruk.
/// Aynı anda yalnızca bir iş çalışır; işlerin durumu ve ilerlemesi olaylarla bildirilir.
/// </summary>
public sealed class IndexingJobService
{
    /// <summary>Bitmiş işlerin listede kalacağı üst sınır; daha eskileri geçmişten atılır.</summary>
    private const int MaxFinishedJobsKept = 20;

    private readonly IIndexService _indexService;
    private readonly IndexSettingsService _settingsService;
    private readonly ILogger<IndexingJobService> _logger;
    /// <summary>
    /// Guards _jobs and _workerRunning, and the state changes made in Enqueue, Cancel and the
    /// worker's pickup of the next job.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds unfinished jobs plus up to MaxFinishedJobsKept finished ones, in insertion order. The
    /// worker takes queued jobs in this order, first in first out.
    /// </summary>
    private readonly List<IndexingJob> _jobs = new();
    /// <summary>
    /// Set in Enqueue and cleared by the loop itself, both under _lock. A job added just as the
    /// loop is about to exit is therefore either seen by that loop or starts a new one.
    /// </summary>
    private bool _workerRunning;

    /// <summary>
    /// Raised on every status or progress change, also from the progress callback and after
    /// ConfigureAwait(false) awaits, so it can arrive off the UI thread.
    /// </summary>
    public event Action<IndexingJob>? JobChanged;
    /// <summary>
    /// Raised when a job reaches a final state: from Cancel or Enqueue for a queued job, or from
    /// RunJobAsync's finally block.
    /// </summary>
    public event Action<IndexingJob>? JobFinished;

    public IndexingJobService(IIndexService indexService, IndexSettingsService settingsService, ILogger<IndexingJobService> logger)
    {
        _indexService = indexService;
        _settingsService = settingsService;
        _logger = logger;
    }

    public IReadOnlyList<IndexingJob> Jobs
    {
        // Returns a copy of the list so callers can enumerate it without holding the lock; the job
        // objects themselves are shared.
        get { lock (_lock) { return _jobs.ToList(); } }
    }

    public IndexingJob? ActiveJob
    {
        // With a single worker loop, only the job it picked up is Running, so this finds that one
        // job.
        get { lock (_lock) { return _jobs.FirstOrDefault(j => j.State == IndexingJobState.Running); } }
    }

    public bool HasPendingWork
    {
        // Unfinished means Queued or Running.
        get { lock (_lock) { return _jobs.Any(j => !j.IsFinished); } }
    }

    public int PendingCount
    {
        get { lock (_lock) { return _jobs.Count(j => !j.IsFinished); } }
    }

    /// <summary>
    /// İş için bölüm ilerlemesi (0..1). Bilinmiyorsa -1.
    /// </summary>
    public double GetProgressFraction(IndexingJob job)
    {
        // Progress is read from the index service's global counters, not from the job. This is
        // only meaningful because only the running job can be reporting.
        if (job.State != IndexingJobState.Running || job.StartedAt == null)
        {
            return -1d;
        }

        // Only LuceneIndexService exposes progress counters; any other implementation reports
        // unknown (-1).
        if (_indexService is not LuceneIndexService lucene)
        {
            return -1d;
        }

        // Only the shard total and the shard fraction are used from this tuple.
        var (_, total, fraction, _) = lucene.GetShardProgress();
        // In the shard build phase, cluster-wide progress is preferred. Otherwise this shard's
        // fraction is used, but only when total is positive.
        if (lucene.IsShardBuildPhase())
        {
            var cluster = lucene.GetClusterProgress();
            if (cluster != null)
            {
                return Math.Clamp(cluster.OverallFraction, 0, 1);
            }

            if (total <= 0)
            {
                return -1d;
            }

            return Math.Clamp(fraction, 0, 1);
        }

        // Outside the shard build phase, a non-negative overall work fraction is returned as it
        // is. Unlike the other branches, it is not clamped.
        var workFraction = lucene.GetOverallWorkFraction();
        if (workFraction >= 0)
        {
            return workFraction;
        }

        // Fallback when no overall fraction is available: same total check as in the shard build
        // branch.
        if (total <= 0)
        {
            return -1d;
        }

        return Math.Clamp(fraction, 0, 1);
    }

    /// <summary>0.0–1.0 ilerlemeyi yüzde tam sayıya çevirir (-1 → -1).</summary>
    public static int ToPercent(double fraction)
    {
        if (fraction < 0)
        {
            return -1;
        }

        // Floors rather than rounds, so 0.999 gives 99 and 0.4567 gives 45. 100 is reached only at
        // 1.0 or above.
        return Math.Clamp((int)Math.Floor(fraction * 100d), 0, 100);
    }

    public int GetProgressPercent(IndexingJob job) => ToPercent(GetProgressFraction(job));

    /// <summary>Bu klasör için bitmiş olan işler dışında devam eden bir iş var mı?</summary>
    public IndexingJob? FindUnfinishedJob(string indexPath)
    {
        lock (_lock)
        {
            // SamePath lets different spellings of the same folder match, such as a trailing slash
            // or different letter case.
            return _jobs.FirstOrDefault(j => !j.IsFinished && SamePath(j.IndexPath, indexPath));
        }
    }

    /// <summary>
    /// İşi kuyruğa ekler; arka plan kuyruk döngüsü başlamamışsa başlatır.
    /// Aynı klasör için zaten devam eden iş varsa onu döndürür.
    /// </summary>
    public IndexingJob Enqueue(IndexingJob job)
    {
        // canceledNow is a replaced queued job that ends here. stoppingJob is a replaced running
        // job that the worker finishes later. Both raise their events only after the lock is
        // released, so no handler runs under _lock.
        IndexingJob? canceledNow = null;
        IndexingJob? stoppingJob = null;

        lock (_lock)
        {
            // At most one unfinished job is kept per index folder.
            var existing = _jobs.FirstOrDefault(j => !j.IsFinished && SamePath(j.IndexPath, job.IndexPath));
            if (existing != null)
            {
                // Only a replaceable existing job gives way, and only to a non-automatic new job.
                // In every other case the caller gets the existing job back and the passed job is
                // never queued.
                if (existing.IsReplaceable && !job.IsAutomatic)
                {
                    // Bekleyen otomatik tarama, kullanıcının Ayarlar'dan başlattığı işle yer değiştirir.
                    existing.StatusMessage = Loc.T("IndexingJob_ReplacedByManual");
                    // The token is cancelled before the state check so that a running job also
                    // sees the request.
                    try { existing.Cts.Cancel(); } catch { /* zaten iptal edilmiş olabilir */ }

                    // A queued job must be closed here because the worker only picks Queued jobs.
                    // A running job stays Running until it observes the token.
                    if (existing.State == IndexingJobState.Queued)
                    {
                        existing.State = IndexingJobState.Canceled;
                        existing.FinishedAt = DateTime.Now;
                        canceledNow = existing;
                    }
                    else
                    {
                        stoppingJob = existing;
                    }
                }
                else
                {
                    return existing;
                }
            }

            // Counted before the new job is added. A replaced running job still counts; a replaced
            // queued job, now Canceled, does not. For example, one running job and one other
            // queued job give the message the number 2.
            var waitingCount = _jobs.Count(j => !j.IsFinished);
            job.State = IndexingJobState.Queued;
            job.StatusMessage = waitingCount > 0
                ? Loc.F("IndexingJob_QueuedFormat", waitingCount)
                : Loc.T("IndexingJob_Starting");
            _jobs.Add(job);
            // Pruning here keeps the finished history bounded, including a queued job just
            // canceled above.
            PruneFinishedJobs();

            // Starting the worker under the same lock as the loop's exit check is what keeps
            // exactly one loop alive.
            if (!_workerRunning)
            {
                _workerRunning = true;
                _ = Task.Run(WorkerLoopAsync);
            }
        }

        if (canceledNow != null)
        {
            RaiseChanged(canceledNow);
            RaiseFinished(canceledNow);
        }
        else if (stoppingJob != null)
        {
            RaiseChanged(stoppingJob);
        }

        _logger.LogInformation("İş kuyruğa eklendi: {Kind}{Auto} {IndexName}",
            job.Kind, job.IsAutomatic ? " (otomatik)" : "", job.IndexName);
        // The new job is announced after any replaced job's events.
        RaiseChanged(job);
        return job;
    }

    /// <summary>
    /// İşlemi kullanıcı kendi isteğiyle iptal eder.
    /// Bu indeks için otomatik güncelleme kapatılır.
    /// Bunu yapmayan iptaller <see cref="Cancel"/> metodunu kullanır.
    /// </summary>
    public void CancelByUser(IndexingJob job)
    {
        // Set before Cancel so the flag is already visible to code that reads it, such as
        // AddCreatedIndex.
        job.CanceledByUser = true;
        Cancel(job);
        // The settings change runs on the UI dispatcher without being awaited; OnUiAsync logs any
        // failure.
        _ = OnUiAsync(() => DisableAutoUpdateAfterUserCancel(job));
    }

    private void DisableAutoUpdateAfterUserCancel(IndexingJob job)
    {
        // Matches by case-insensitive string equality only, without the full-path normalization
        // SamePath does.
        var index = _settingsService.Indexes.FirstOrDefault(i =>
            string.Equals(i.IndexPath, job.IndexPath, StringComparison.OrdinalIgnoreCase));
        // Nothing changes when no definition exists or auto update is already off.
        if (index == null || !index.AutoUpdate)
        {
            return;
        }

        index.AutoUpdate = false;
        _logger.LogInformation("İşlem kullanıcı tarafından iptal edildi; bu indeks için otomatik güncelleme kapatıldı: {Name}",
            index.Name);
    }

    /// <summary>
    /// Kuyrukta bekleyen işi hemen iptal eder; çalışan işe iptal isteği gönderir.
    /// İptal edilen bekleyen oluşturma işinin yarım klasörü temizlenir.
    /// </summary>
    public void Cancel(IndexingJob job)
    {
        // Records whether the job reached a final state inside this call, which decides the
        // cleanup and the Finished event.
        var canceledNow = false;

        lock (_lock)
        {
            // Repeated calls, for example from CancelAll after a single Cancel, return here.
            if (job.IsFinished)
            {
                return;
            }

            // Only a queued job is finalized here. A running job's final state is set by
            // RunJobAsync when the service returns or throws.
            if (job.State == IndexingJobState.Queued)
            {
                job.State = IndexingJobState.Canceled;
                job.FinishedAt = DateTime.Now;
                job.StatusMessage = Loc.T("IndexingJob_Canceled");
                canceledNow = true;
            }
            else
            {
                job.StatusMessage = Loc.T("IndexingJob_Canceling");
            }
        }

        // Arka işlem güvenli noktalarda iptal bayrağını izler.
        try { job.Cts.Cancel(); } catch { /* zaten iptal edilmiş olabilir */ }

        // Folder cleanup here covers only queued create jobs. A running create job is cleaned up
        // in RunJobAsync once CreateIndex returns.
        if (canceledNow && job.Kind == IndexingJobKind.Create)
        {
            CleanupIncompleteIndexFolder(job);
        }

        // Events are raised after the lock is released so handlers can call back into this
        // service.
        RaiseChanged(job);
        if (canceledNow)
        {
            RaiseFinished(job);
        }
    }

    public void CancelAll()
    {
        // Iterates a snapshot, so each Cancel takes the lock on its own and raises its events
        // outside it.
        foreach (var job in Jobs.Where(j => !j.IsFinished))
        {
            Cancel(job);
        }
    }

    public void CancelAutomatic()
    {
        // Same as CancelAll, but limited to automatic jobs.
        foreach (var job in Jobs.Where(j => !j.IsFinished && j.IsAutomatic))
        {
            Cancel(job);
        }
    }

    /// <summary>Bu indeks için yarım kalan dağıtık güncellemeyi geri alır.</summary>
    public UpdateAbortResult CheckUpdateAbort(string indexPath)
    {
        // Without a LuceneIndexService there is no distributed update state to inspect.
        if (_indexService is not LuceneIndexService lucene)
        {
            return UpdateAbortResult.NothingToAbort;
        }

        // dryRun: true is passed here, while AbortUpdateEverywhereAsync passes false after
        // waiting for the job to stop.
        return lucene.AbortDistributedUpdate(indexPath, dryRun: true);
    }

    /// <summary>
    /// Güncelleme işini iptal eder, bitmesini en fazla iki dakika bekler ve ardından dağıtık güncellemeyi geri alır.
    /// </summary>
    public async Task<UpdateAbortResult> AbortUpdateEverywhereAsync(IndexingJob job)
    {
        // Bekleyen iş hemen iptal edilir; çalışan iş bir sonraki güvenli noktada durur.
        Cancel(job);

        // Polls FinishedAt every 250 ms, up to 480 times in two minutes. FinishedAt is set by
        // Cancel for a queued job or by RunJobAsync's finally block for a running one. After the
        // deadline the abort goes ahead even if the job is still running.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (job.FinishedAt == null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250).ConfigureAwait(false);
        }

        if (_indexService is not LuceneIndexService lucene)
        {
            return UpdateAbortResult.NothingToAbort;
        }

        // The real abort (dryRun: false) runs on the thread pool because AbortDistributedUpdate is
        // synchronous.
        var result = await Task.Run(() => lucene.AbortDistributedUpdate(job.IndexPath, dryRun: false))
            .ConfigureAwait(false);
        // The definition is resynced only when the previous settings were restored; for other
        // results the saved definition is left as it is.
        if (result == UpdateAbortResult.Aborted)
        {
            await SyncTargetFromStoredAsync(job).ConfigureAwait(false);
        }

        // Audited for every outcome, including NothingToAbort.
        AppLog.Audit("Güncelleme iptali: {IndexName} | Sonuç: {Result}", job.IndexName, result);
        return result;
    }

    private async Task WorkerLoopAsync()
    {
        while (true)
        {
            IndexingJob? job;
            lock (_lock)
            {
                // Picks the oldest queued job. When none is left, the flag is cleared under the
                // lock and the loop ends.
                job = _jobs.FirstOrDefault(j => j.State == IndexingJobState.Queued);
                if (job == null)
                {
                    _workerRunning = false;
                    return;
                }

                // Setting Running under the lock makes a concurrent Cancel send only the token
                // instead of finalizing the job.
                job.State = IndexingJobState.Running;
                job.StartedAt = DateTime.Now;
            }

            try
            {
                // Awaiting here is what keeps jobs sequential: the next job is picked only after
                // this one has finished.
                await RunJobAsync(job).ConfigureAwait(false);
            }
            catch (Exception ex) // RunJobAsync içindeki hatalar normalde kendi içinde Failed'a çekilir
            {
                // Unexpected errors are logged and the loop moves on to the next queued job.
                _logger.LogError(ex, "İş çalıştırılırken beklenmeyen hata: {IndexName}", job.IndexName);
            }
        }
    }

    private async Task RunJobAsync(IndexingJob job)
    {
        // A report without a message keeps the previous StatusMessage, and a null CurrentFile
        // clears the field. Every report raises JobChanged on the thread the index service reports
        // from.
        var progress = new JobProgress(report =>
        {
            if (!string.IsNullOrEmpty(report.Message))
            {
                job.StatusMessage = report.Message!;
            }

            job.CurrentFile = report.CurrentFile ?? string.Empty;
            RaiseChanged(job);
        });

        // Automatic create jobs register their definition before the build starts; manual ones do
        // so only after success. AddCreatedIndex skips existing paths, so its second call below
        // adds nothing for automatic jobs.
        if (job.Kind == IndexingJobKind.Create && job.IsAutomatic)
        {
            await OnUiAsync(() => AddCreatedIndex(job)).ConfigureAwait(false);
        }

        try
        {
            switch (job.Kind)
            {
                case IndexingJobKind.Create:
                    {
                        // CreateIndex is synchronous and runs on the thread pool. The resume flag
                        // and excluded paths are passed through from the job.
                        var count = await Task.Run(() => _indexService.CreateIndex(job.IndexPath, job.SourcePaths, job.OcrSettings, job.AsrSettings, job.Extensions, job.Cts.Token, progress, resume: job.Resume, excludedPaths: job.ExcludedPaths)).ConfigureAwait(false);
                        job.ResultCount = count;
                        job.State = IndexingJobState.Succeeded;
                        job.StatusMessage = Loc.F("IndexingJob_CreateCompletedFormat", count);

                        // CreateIndex can return normally after a cancel request, so the token is
                        // checked after the call and overrides the Succeeded state set just above.
                        if (job.Cts.IsCancellationRequested)
                        {
                            job.State = IndexingJobState.Canceled;
                            job.StatusMessage = Loc.T("IndexingJob_Canceled");
                            // May keep a resumable sharded index or delete the folder; see
                            // CleanupIncompleteIndexFolder.
                            CleanupIncompleteIndexFolder(job);
                        }
                        else
                        {
                            LogJobCompleted(job);
                            await OnUiAsync(() => AddCreatedIndex(job)).ConfigureAwait(false);
                        }
                    }
                    break;

                case IndexingJobKind.Update:
                    {
                        // IncrementalUpdate receives the whole job as well as its token and the
                        // progress sink.
                        var result = await Task.Run(() => _indexService.IncrementalUpdate(job, job.Cts.Token, progress)).ConfigureAwait(false);

                        job.UpdateResult = result;
                        job.ResultCount = result.ItemCount;

                        // A cancelled update gets no folder cleanup, and SaveUpdatedIndex below
                        // still runs for it.
                        if (result.Cancelled)
                        {
                            job.State = IndexingJobState.Canceled;
                            job.StatusMessage = Loc.T("IndexingJob_CanceledPartialKept");
                        }
                        else
                        {
                            job.State = IndexingJobState.Succeeded;
                            job.StatusMessage = Loc.F("IndexingJob_UpdateCompletedFormat", result.Added.Count, result.Updated.Count, result.Deleted.Count);
                            LogJobCompleted(job);
                        }

                        // Runs for both the succeeded and cancelled outcomes but not after an
                        // exception, which skips straight to catch.
                        await OnUiAsync(() => SaveUpdatedIndex(job)).ConfigureAwait(false);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends as Failed, including an OperationCanceledException thrown by the
            // service.
            job.State = IndexingJobState.Failed;
            job.ErrorMessage = ex.Message;
            job.StatusMessage = Loc.F("IndexingJob_FailedFormat", ex.Message);
            AppLog.Error(ex, "İndekste başarısız: {IndexName} ({Kind})", job.IndexName, job.Kind);
        }
        finally
        {
            job.CurrentFile = string.Empty;
            // FinishedAt is set under the lock. It is the value AbortUpdateEverywhereAsync polls,
            // and PruneFinishedJobs orders by it.
            lock (_lock) { job.FinishedAt = DateTime.Now; PruneFinishedJobs(); }
            RaiseChanged(job);
            RaiseFinished(job);
            // Called last, after both events have been raised.
            LuceneIndexService.ClearCancellationOwnership(job.Cts);
        }
    }

    /// <summary>
    /// Used only in the update audit line; create jobs use a fixed text there.
    /// </summary>
    private static string KindText(IndexingJob job) => job.Kind switch
    {
        IndexingJobKind.Create => "Oluşturma",
        _ => job.IsAutomatic ? "Otomatik güncelleme" : "Güncelleme"
    };

    private static void LogJobCompleted(IndexingJob job)
    {
        // A missing StartedAt gives an elapsed time of zero.
        var elapsed = AppLog.Duration(DateTime.Now - (job.StartedAt ?? DateTime.Now));

        if (job.Kind == IndexingJobKind.Create)
        {
            AppLog.Audit("İndeksleme tamamlandı: Oluşturma | {IndexName} | Bu bilgisayarda işlenen: {Count} dosya | Süre: {Elapsed}",
                job.IndexName, job.ResultCount, elapsed);
            return;
        }

        // A missing UpdateResult counts as zero changes.
        var added = job.UpdateResult?.Added.Count ?? 0;
        var updated = job.UpdateResult?.Updated.Count ?? 0;
        var deleted = job.UpdateResult?.Deleted.Count ?? 0;

        // Otomatik güncellemede değişikliği olmayan turlar denetim günlüğünü doldurmasın.
        if (job.IsAutomatic && added + updated + deleted == 0)
        {
            return;
        }

        AppLog.Audit("İndeksleme tamamlandı: {Kind} | {IndexName} | Eklenen: {Added}, Güncellenen: {Updated}, Silinen: {Deleted} | Süre: {Elapsed}",
            KindText(job), job.IndexName, added, updated, deleted, elapsed);
    }

    /// <summary>Oluşturulan indeksi ayarlardaki indeks listesine kaydeder.</summary>
    private void AddCreatedIndex(IndexingJob job)
    {
        // Aynı klasör için zaten bir tanım varsa ikinci kayıt açılmaz.
        if (_settingsService.Indexes.Any(i => string.Equals(i.IndexPath, job.IndexPath, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // ToList copies the source paths and extensions into the new definition. AutoUpdate starts
        // off when the user canceled.
        var definition = new IndexDefinition
        {
            Name = job.IndexName,
            IndexPath = job.IndexPath,
            SourcePaths = job.SourcePaths.ToList(),
            OcrSettings = job.OcrSettings.Clone(),
            AsrSettings = job.AsrSettings.Clone(),
            Extensions = job.Extensions.ToList(),
            IsSelected = true,
            // Kullanıcı işi iptal ettiyse otomatik güncelleme kapalı gelir.
            AutoUpdate = !job.CanceledByUser
        };

        _settingsService.AddIndex(definition);
        _settingsService.SaveIndexes();
        // Marks that this job created the entry, so RemoveRegisteredIndex removes only entries it
        // added itself.
        job.RegisteredByJob = true;
    }

    /// <summary>Yarım kalan oluşturma işinin kaydettiği indeksi listeden kaldır.</summary>
    private void RemoveRegisteredIndex(IndexingJob job)
    {
        // Definitions that existed before the job are left in place.
        if (!job.RegisteredByJob)
        {
            return;
        }

        var toRemove = _settingsService.Indexes
            .FirstOrDefault(i => string.Equals(i.IndexPath, job.IndexPath, StringComparison.OrdinalIgnoreCase));
        if (toRemove != null)
        {
            _settingsService.RemoveIndexes(new List<IndexDefinition> { toRemove });
        }

        job.RegisteredByJob = false;
    }

    private void SaveUpdatedIndex(IndexingJob job)
    {
        // Without a target definition there is nothing to save.
        var index = job.TargetIndex;
        if (index == null)
        {
            return;
        }

        // Otomatik güncelleme, tanımın OCR/ASR/uzantı/kaynak ayarlarını değiştirmez.
        if (!job.IsAutomatic)
        {
            // Only manual updates copy the job's OCR, ASR, extension and source settings into the
            // definition.
            index.OcrSettings = job.OcrSettings.Clone();
            index.AsrSettings = job.AsrSettings.Clone();
            index.Extensions = job.Extensions.ToList();
            index.SourcePaths = job.SourcePaths.ToList();
        }
        var result = job.UpdateResult;
        // LastUpdateDate moves only when something was added, updated or deleted. LastCheckDate
        // moves on every saved run, including cancelled ones.
        if (result != null && (result.Added.Count > 0 || result.Updated.Count > 0 || result.Deleted.Count > 0))
        {
            index.LastUpdateDate = DateTime.Now;
        }

        index.LastCheckDate = DateTime.Now;
        _settingsService.SaveIndexes();
    }

    /// <summary>
    /// İndekste saklanan meta veriyi okuyup hedef indeks tanımını onunla eşitler.
    /// </summary>
    private async Task SyncTargetFromStoredAsync(IndexingJob job)
    {
        var index = job.TargetIndex;
        if (index == null)
        {
            return;
        }

        StoredIndexMetadata? meta = null;
        var sharded = false;
        try
        {
            // Read on the calling thread; a failure is logged and leaves the definition as it is.
            sharded = ShardLayout.IsShardedIndex(job.IndexPath);
            meta = _indexService.GetIndexMetadata(job.IndexPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "İndeks ayarları okunamadı, tanım eşitlenmedi: {Path}", job.IndexPath);
        }

        // Metadata without source paths is ignored completely.
        if (meta == null || meta.SourcePaths.Count == 0)
        {
            return;
        }

        await OnUiAsync(() =>
        {
            index.SourcePaths = meta.SourcePaths.ToList();
            // Extensions are overwritten only when the stored list is non-empty.
            if (meta.Extensions.Count > 0)
            {
                index.Extensions = meta.Extensions.ToList();
            }

            // Excluded paths, OCR and ASR are taken from the metadata only for sharded indexes.
            // ASR keeps the definition's own UseGpu and ModelPath values.
            if (sharded)
            {
                index.ExcludedPaths = meta.ExcludedPaths.ToList();
                if (meta.OcrSettings != null)
                {
                    index.OcrSettings = meta.OcrSettings.Clone();
                }

                if (meta.AsrSettings != null)
                {
                    var a = meta.AsrSettings.Clone();
                    if (index.AsrSettings != null)
                    {
                        a.UseGpu = index.AsrSettings.UseGpu;
                        a.ModelPath = index.AsrSettings.ModelPath;
                    }

                    index.AsrSettings = a;
                }
            }

            _settingsService.SaveIndexes();
        }).ConfigureAwait(false);
    }

    /// <summary>İptal edilen oluşturma işinde oluşan klasörü temizle.</summary>
    private void CleanupIncompleteIndexFolder(IndexingJob job)
    {
        // True when a sharded index has published parts, active leases or resumable work. Any
        // exception leaves it false, so the cleanup goes ahead.
        var hasManifest = false;
        try
        {
            hasManifest = ShardLayout.IsShardedIndex(job.IndexPath)
                          && (ShardLayout.FindPublishedParts(job.IndexPath).Count > 0
                              || ShardLeaseManager.GetActiveLeases(job.IndexPath, null).Count > 0
                              || LuceneIndexService.HasResumableWork(job.IndexPath));
        }
        catch { }

        if (hasManifest)
        {
            // Both the folder and its definition are kept in this case.
            _logger.LogInformation("Tamamlanan parçalar korundu; indeks 'Güncelle' ile tamamlanabilir: {Path}", job.IndexPath);
            return;
        }

        // The registration is removed even when the folder itself is kept because it already had
        // content.
        _ = OnUiAsync(() => RemoveRegisteredIndex(job));
        // When the job recorded that the folder had content, the directory is not deleted.
        if (job.FolderHadContent)
        {
            return;
        }

        try
        {
            ((_indexService as LuceneIndexService))?.InvalidateSearcherCache(job.IndexPath);
            // The searcher cache for the path is invalidated first, then the folder is deleted
            // recursively. A failure is only logged.
            if (Directory.Exists(job.IndexPath))
            {
                Directory.Delete(job.IndexPath, recursive: true);
            }

            _logger.LogInformation("Yarım kalan indeks klasörü silindi: {Path}", job.IndexPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yarım kalan indeks klasörü silinemedi: {Path}", job.IndexPath);
        }
    }

    private void PruneFinishedJobs()
    {
        // Oldest first by FinishedAt. For example, 23 finished jobs remove the 3 oldest. Callers
        // hold _lock.
        var finished = _jobs.Where(j => j.IsFinished).OrderBy(j => j.FinishedAt).ToList();
        var excess = finished.Count - MaxFinishedJobsKept;
        for (var i = 0; i < excess; i++)
        {
            _jobs.Remove(finished[i]);
        }
    }

    private void RaiseChanged(IndexingJob job)
    {
        // Handler exceptions are logged so a faulty subscriber cannot stop the worker or Cancel.
        // If job.RaiseChanged throws, JobChanged is skipped.
        try
        {
            job.RaiseChanged();
            JobChanged?.Invoke(job);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "JobChanged olay işleyicisinde hata.", Array.Empty<object>());
        }
    }

    private void RaiseFinished(IndexingJob job)
    {
        try
        {
            // Same isolation as RaiseChanged, for the JobFinished subscribers.
            JobFinished?.Invoke(job);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "JobFinished olay işleyicisinde hata.", Array.Empty<object>());
        }
    }

    private async Task OnUiAsync(Action action)
    {
        // With no WPF Application or a dispatcher that is shutting down, the action runs inline on
        // the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        try
        {
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                action();
                return;
            }

            // Errors that reach this method are logged and not rethrown, so callers that discard
            // the task lose nothing unobserved.
            await dispatcher.InvokeAsync(action);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş sonrası ayarlar kaydedilemedi.", Array.Empty<object>());
        }
    }

    public static bool SamePath(string a, string b)
    {
        try
        {
            // Both paths are made absolute, trailing separators are trimmed, and case is ignored.
            // For example, "C:\Idx\" equals "c:\idx". Relative paths resolve against the current
            // directory.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // When GetFullPath throws on an invalid path, the raw strings are compared instead.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the context it captured, Report calls the handler
    /// at once on the reporting thread.
    /// </summary>
    private sealed class JobProgress : IProgress<ProgressReportModel>
    {
        private readonly Action<ProgressReportModel> _handler;

        public JobProgress(Action<ProgressReportModel> handler)
        {
            _handler = handler;
        }

        public void Report(ProgressReportModel value)
        {
            _handler(value);
        }
    }
}
