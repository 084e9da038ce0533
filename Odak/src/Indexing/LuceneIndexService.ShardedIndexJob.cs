/*
 * Runs one sharded index update or rebuild. It checks which source roots can be reached, reads the
 * recorded file states of published parts, and rescans either every root or only the changed
 * paths. It then builds or refreshes the pending parts one lease at a time. On rebuild it plans a
 * fresh shard manifest from the scanned files, resets the index folder and saves that manifest
 * before any part is built. Scanned files are sorted into per-shard buckets that feed both the
 * refresh of published parts and the build of pending ones. Progress and scan results are shared
 * through ctx, and a settings revision read from the index stops the part loop when it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Sharding;
using Odak.Models;

namespace Odak.Indexing
{
    public partial class LuceneIndexService
    {
        private sealed partial class ShardedIndexJob
        {
            public async Task RunShardedUpdateAsync()
            {
                // The analyzer is set on the shared context first, because the scans and part
                // builds below read it from ctx.
                ctx.Analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);

                // A root counts as missing only when it exists neither as a directory nor as a
                // file.
                var missingRoots = roots.Where(p => !Directory.Exists(p) && !File.Exists(p)).ToList();
                if (missingRoots.Count > 0)
                {
                    // A missing root is fatal on rebuild or when every root is missing. Otherwise
                    // the run goes on: with three roots and one missing, an update continues and
                    // only that one root's prefix is recorded as failed.
                    if (rebuild || missingRoots.Count == roots.Count)
                        throw new DirectoryNotFoundException(Odak.Localization.Loc.F("Lucene_SourceNotAccessibleFormat", string.Join("\n", missingRoots)));
                    // Erişilemeyen kaynakların indeksteki kayıtları korunur.
                    foreach (var missing in missingRoots)
                    {
                        // Recording the prefix as a failed scan keeps that location's indexed
                        // records instead of treating them as deleted.
                        ctx.FailedScanPrefixes.Add(ToDirPrefix(missing));
                        service._logger.LogWarning("Parçalı güncelleme: Kaynak erişilemiyor, bu konumdaki kayıtlar korunuyor: {Path}", missing);
                    }
                }

                // A scoped run needs all of these: not a rebuild, an update lease, unchanged
                // settings and a non-empty change list. Dropping any one of them falls back to a
                // full scan when an update lease exists.
                var scoped = !rebuild && updateLease != null && !settingsChanged && changeScope != null && changeScope.Count > 0;
                // When this is false and scoped is also false, nothing is scanned up front,
                // buckets stay null and each pending part scans its own range later.
                var fullScan = rebuild || (updateLease != null && !scoped);
                // A rebuild starts from an empty published map, so no old part state is read or
                // merged.
                Dictionary<int, (int Revision, string Root)> published = rebuild ? new Dictionary<int, (int Revision, string Root)>() : ShardLayout.FindPublishedParts(indexPath);
                var existingStates = new Dictionary<int, Dictionary<string, (long ModifiedTicks, long Size)>>();
                var scopePaths = new List<string>();
                HashSet<int>? scopedPartIds = null;
                Func<string, bool>? scopeFilter = null;
                if (scoped)
                {
                    // A path that fails canonicalization is kept as given. Trailing separators are
                    // trimmed so the same folder compares equal with or without one.
                    var canonical = (changeScope ?? [])
                        .Select(p => { try { return ShardPath.ToCanonical(p); } catch { return p; } })
                        .Select(p => Path.TrimEndingDirectorySeparator(p));
                    // Only changed paths that lie at or under a configured root are kept,
                    // deduplicated without regard to case.
                    scopePaths = canonical.Where(p => roots.Any(r => IsSameOrUnder(p, r))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Scoped mode relies on existingManifest being present; its shard ranges
                    // decide which parts the changed paths fall into.
                    scopedPartIds = FindScopePartIds(ShardPlanner.OrderForLookup(existingManifest!.Shards), scopePaths);
                    // The same filter limits both the part state read below and the later update
                    // of published parts to the changed paths.
                    scopeFilter = BuildScopeFilter(scopePaths);
                    service._logger.LogInformation("Kapsamlı güncelleme: {Paths} değişen yol, {Parts} parça. {Path}",
                        scopePaths.Count, scopedPartIds.Count, indexPath);
                }

                // Stored states are read only for update runs that already have published parts.
                if (updateLease != null && published.Count > 0)
                {
                    var knownState = new Dictionary<string, (long ModifiedTicks, long Size)>(StringComparer.OrdinalIgnoreCase);
                    // In scoped mode only the parts touched by the change list are read. Ordering
                    // by id fixes the merge order used below.
                    var partsToRead = published
                        .Where(p => scopedPartIds == null || scopedPartIds.Contains(p.Key))
                        .OrderBy(p => p.Key).ToList();
                    var readStates = new ConcurrentDictionary<int, Dictionary<string, (long ModifiedTicks, long Size)>>();
                    var read = 0;
                    ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_ReadingIndexPartsFormat", 0, partsToRead.Count), force: true);
                    // At most four parts are read at once. Results go into a concurrent dictionary
                    // because the parallel bodies write to it at the same time.
                    await Parallel.ForEachAsync(
                        partsToRead, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, async (part, partReadToken) =>
                        {
                            readStates[part.Key] = await service.ReadPartStateAsync(indexPath, part.Value.Root, part.Key, scopeFilter, partReadToken).ConfigureAwait(false);
                            // Interlocked keeps the progress count correct while several part
                            // reads finish concurrently.
                            var readCount = Interlocked.Increment(ref read);
                            ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_ReadingIndexPartsFormat", readCount, partsToRead.Count), force: true);
                        }).ConfigureAwait(false);
                    // Merging runs sequentially in part id order. TryAdd keeps the entry from the
                    // lowest part id when the same key appears in more than one part.
                    foreach (var part in partsToRead)
                    {
                        var states = readStates[part.Key];
                        existingStates[part.Key] = states;
                        foreach (var state in states)
                            knownState.TryAdd(state.Key, state.Value);
                    }
                    ctx.KnownIndexState = knownState;
                    // The total hint is left at zero for scoped runs, which scan only a subset.
                    // Otherwise it counts known keys, leaving out those that contain "||".
                    ctx.ScanTotalHint = scoped ? 0 : knownState.Keys.Count(k => !k.Contains("||"));
                    // Grouped archive entries are reused only when the extension list is
                    // unchanged.
                    if (!extensionsChanged)
                        ctx.KnownArchiveEntries = GroupArchiveEntries(knownState);
                }

                if (fullScan)
                {
                    // Roots are scanned one after another, with a cancellation check between
                    // roots. Pending archives are processed once all roots are done.
                    ReportScanPhase(ctx, Odak.Localization.Loc.T("Lucene_ScanningFiles"), force: true);
                    foreach (var root in roots)
                    {
                        token.ThrowIfCancellationRequested();
                        await service.ScanFileSystemIterativeAsync(root, ctx, token).ConfigureAwait(false);
                    }

                    service.ScanPendingArchives(ctx, token);
                }
                else if (scoped)
                {
                    // Only the changed paths are walked, which fills ctx.SystemFiles with just
                    // those files.
                    ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_ScanningChangesFormat", scopePaths.Count), force: true);
                    foreach (var scopePath in scopePaths)
                    {
                        token.ThrowIfCancellationRequested();
                        await service.ScanFileSystemIterativeAsync(scopePath, ctx, token).ConfigureAwait(false);
                    }

                    service.ScanPendingArchives(ctx, token);
                }

                // ── Parçalama ──
                ShardManifest manifest;
                if (rebuild)
                {
                    // A rebuild that found no files is refused when an index already exists, so an
                    // empty scan cannot replace it.
                    var hadIndex = ShardLayout.IsShardedIndex(indexPath) || LegacyIndexExists(indexPath);
                    if (ctx.SystemFiles.Count == 0 && hadIndex)
                        throw new InvalidOperationException(Odak.Localization.Loc.T("Lucene_NoFilesKeptIndex"));

                    // The trial limit is applied before planning, so the shard plan is built from
                    // the limited file set.
                    ApplyTrialLimit(ctx, progress);

                    ReportScanPhase(ctx, Odak.Localization.Loc.T("Lucene_PreparingPlan"), force: true);

                    // OCR/ASR açıkken parçalar daha küçük tutulur.
                    var ocrOn = ocrSettings.IsEnabled && App.CurrentLimits.OcrAllowedInIndex;
                    var asrOn = (asrSettings?.IsEnabled ?? false) && App.CurrentLimits.AsrAllowedInIndex;
                    // Parts hold 10,000 files when OCR or ASR is active and allowed, and 20,000
                    // otherwise.
                    var shardSize = (ocrOn || asrOn) ? 10_000 : 20_000;

                    // The plan is cut from the scanned file keys at the chosen size, and the
                    // current settings are cloned into the manifest.
                    manifest = new ShardManifest
                    {
                        FormatVersion = 3,
                        AnalyzerVersion = 4,
                        SettingsRevision = 1,
                        SourcePaths = roots,
                        Extensions = extList,
                        OcrSettings = ocrSettings.Clone(),
                        AsrSettings = (asrSettings ?? new AsrSettings()).Clone(),
                        ExcludedPaths = excludedPaths?.ToList() ?? new List<string>(),
                        CreatedWithVersion = typeof(App).Assembly.GetName().Version?.ToString(),
                        TargetShardSize = shardSize,
                        Shards = ShardPlanner.BuildPlan(ctx.SystemFiles.Keys, shardSize),
                    };

                    // The order matters: confirm no other machine holds a lease, clear the folder,
                    // save the new manifest, and only then release the plan lease.
                    EnsureNoOtherActiveLeases(indexPath, planLease!);
                    service.ResetIndexFolder(indexPath, planLease!);
                    ShardManifestStore.Save(indexPath, manifest);
                    planLease!.Dispose();
                    planLease = null;
                }
                else
                {
                    // Updates keep the existing manifest and its shard layout.
                    manifest = existingManifest!;
                }

                // The same ordered list is used to place files into shards and to count pending
                // parts.
                var ordered = ShardPlanner.OrderForLookup(manifest.Shards);
                ctx.SettingsRevision = manifest.SettingsRevision;
                Dictionary<int, Dictionary<string, (long ModifiedTicks, long Size)>>? buckets = null;

                // Every shard gets a bucket, even an empty one, and each scanned file goes into
                // the shard that FindShard picks for its key. In scoped mode the buckets hold only
                // the rescanned files.
                if (fullScan || scoped)
                {
                    buckets = new Dictionary<int, Dictionary<string, (long ModifiedTicks, long Size)>>();
                    foreach (var range in ordered)
                        buckets[range.Id] = new Dictionary<string, (long ModifiedTicks, long Size)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in ctx.SystemFiles)
                        buckets[ShardPlanner.FindShard(ordered, file.Key).Id][file.Key] = file.Value;
                }

                // Published parts are refreshed only when their stored states were read. Buckets
                // may be null here when nothing was scanned.
                if (updateLease != null && existingStates.Count > 0)
                    await service.UpdatePublishedShardsAsync(indexPath, published, existingStates, buckets, ctx, ocrSettings, previousOcr, previousAsr, updateResult, token, scopeFilter).ConfigureAwait(false);

                service.TouchChangeStamp(indexPath);

                // On rebuild pendingIds stays null, so every shard in the plan is pending.
                HashSet<int>? pendingIds = rebuild ? null : ShardLayout.FindPendingParts(indexPath, manifest);
                var pending = ordered.Where(s => pendingIds == null || pendingIds.Contains(s.Id)).ToList();
                // Scoped runs never build pending parts; they are left for a later full update.
                if (scoped && pending.Count > 0)
                {
                    service._logger.LogInformation("Kapsamlı güncellemede {Count} bekleyen parça atlandı; tam güncellemede işlenecek. {Path}", pending.Count, indexPath);
                    pending.Clear();
                }

                if (buckets != null && !rebuild && App.CurrentLimits.IsTrialMode && pending.Count > 0)
                {
                    // The trial budget is the maximum file count minus the files already in
                    // published parts. Example: a maximum of 1000 with 900 indexed leaves 100.
                    // Buckets of 60 and 70 keep 60, then 40 of the 70, and any later bucket is
                    // emptied.
                    var remaining = Math.Max(0, App.CurrentLimits.MaxIndexFiles - existingStates.Values.Sum(s => s.Count));
                    foreach (var range in pending)
                    {
                        var bucket = buckets[range.Id];
                        if (bucket.Count <= remaining)
                        {
                            remaining -= bucket.Count;
                        }
                        else
                        {
                            foreach (var key in bucket.Keys.Skip(remaining).ToList())
                                bucket.Remove(key);
                            remaining = 0;
                        }
                    }
                }

                if (pending.Count == 0)
                {
                    service._logger.LogInformation("Parçalı indeks: oluşturulacak yeni parça yok. {Path}", indexPath);
                }
                else if (!rebuild && isAutomatic && !service.CanParticipateInSharedIndex(indexPath))
                {
                    service._logger.LogInformation("{Count} parça bekliyor; otomatik güncelleme kapalı olduğu için bu bilgisayar paylaşılan indeks işlemeye katılmıyor. {Path}", pending.Count, indexPath);
                    ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_PartsNotParticipatingFormat", pending.Count), force: true);
                }
                else
                {
                    if (!rebuild && pending.Count > 1)
                    {
                        // A random rotation keeps the order but changes the start. With five
                        // pending parts and offset 2, the order becomes 3, 4, 5, 1, 2, so machines
                        // starting together tend to begin on different parts.
                        var offset = System.Random.Shared.Next(pending.Count);
                        pending = pending.Skip(offset).Concat(pending.Take(offset)).ToList();
                    }
                    Interlocked.Exchange(ref ctx.FileCount, 0);
                    // File and work totals come from the buckets and stay zero when parts scan
                    // their own ranges.
                    ctx.TotalCount = pending.Sum(s => buckets != null ? buckets[s.Id].Count : 0);
                    ctx.WorkOcr = ocrSettings;
                    Interlocked.Exchange(ref ctx.WorkDone, 0);
                    ctx.WorkTotal = buckets == null ? 0 : pending.Sum(s => buckets[s.Id].Sum(f => service.WorkWeight(f.Key, f.Value.Size, ocrSettings)));
                    ctx.ShardsTotal = ordered.Count;
                    // Parts done count every shard that is not pending, so progress starts from
                    // the work already published.
                    ctx.ShardsDone = ordered.Count - pending.Count;
                    ctx.ShardsDoneAtStart = ctx.ShardsDone;
                    ctx.ShardPhaseStartUtc = DateTime.UtcNow;
                    ctx.SettingsRevision = manifest.SettingsRevision;
                    // The first settings revision dates the index from the manifest's creation.
                    // Later revisions use their recorded start, or this phase's start when none is
                    // recorded.
                    ctx.IndexStartedUtc = manifest.SettingsRevision <= 1
                        ? manifest.CreatedAtUtc
                        : (manifest.RevisionStartedUtc ?? ctx.ShardPhaseStartUtc);
                    ctx.CountPublishedParts = true;
                    ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_PartsPendingFormat", pending.Count), force: true);
                    CleanupFinishedWorkDirs(indexPath, manifest);

                    var built = 0;
                    var elsewhere = 0;
                    // The revision seen at loop start. Reading any other value later stops this
                    // machine's part work.
                    var loopRevision = manifest.SettingsRevision;
                    var aborted = false;
                    // Revizyon değişince tüm parça işlerini iptal eden bağlı kaynak.
                    using (var revisionCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // Part work gets the linked token, so a revision change cancels running
                        // builds without cancelling the whole job.
                        var partToken = revisionCts.Token;
                        var queue = new Queue<ShardRange>(pending);
                        while (true)
                        {
                            token.ThrowIfCancellationRequested();

                            // On an empty queue, automatic runs stop. Manual runs wait for parts
                            // released by other machines and requeue them. A null result ends the
                            // loop, marked aborted only if the revision has moved.
                            if (!queue.TryDequeue(out var shard))
                            {
                                if (revisionCts.IsCancellationRequested)
                                {
                                    aborted = true;
                                    break;
                                }
                                if (isAutomatic) break;
                                var released = await service.WaitForOtherMachinesAsync(indexPath, manifest, ordered, loopRevision, ctx, token).ConfigureAwait(false);
                                if (released == null)
                                {
                                    if (TryReadRevision(indexPath, out var current, out _) && current != loopRevision)
                                        aborted = true;
                                    break;
                                }
                                foreach (var next in released)
                                    queue.Enqueue(next);
                                continue;
                            }
                            // A revision change seen by a heartbeat stops the loop before another
                            // part is taken.
                            if (revisionCts.IsCancellationRequested)
                            {
                                aborted = true;
                                break;
                            }
                            // No lease means another machine holds this part. It is counted and
                            // skipped, and comes back only if the wait above releases it.
                            var lease = ShardLeaseManager.TryAcquire(indexPath, ShardLayout.PartName(shard.Id), "build", service._logger);
                            if (lease == null)
                            {
                                elsewhere++;
                                continue;
                            }
                            try
                            {
                                // Published and pending parts are read again under the lease,
                                // because another machine may have finished this part since
                                // planning. The continue still releases the lease in finally.
                                Dictionary<int, (int Revision, string Root)> publishedNow = ShardLayout.FindPublishedParts(indexPath);
                                var pendingNow = ShardLayout.FindPendingParts(indexPath, manifest);
                                ctx.ShardsDone = ordered.Count - pendingNow.Count;
                                if (!pendingNow.Contains(shard.Id))
                                    continue;
                                if (TryReadRevision(indexPath, out var revision, out _) && revision != loopRevision)
                                {
                                    aborted = true;
                                    break;
                                }
                                // The part's display number is one more than the parts already
                                // done.
                                var number = ctx.ShardsDone + 1;
                                var partName = ShardLayout.PartName(shard.Id);
                                service._logger.LogInformation("Parça alındı: {Part}", partName);
                                ctx.CurrentPartStartUtc = default;
                                ctx.CurrentPartAcquiredUtc = DateTime.UtcNow;
                                ctx.CurrentPartId = shard.Id;
                                ctx.ClusterCacheUtc = default;
                                // Each heartbeat first rereads the revision. A change cancels
                                // revisionCts and, through partToken, the part running on this
                                // machine.
                                lease.BeforeBeat = beat =>
                                {
                                    if (TryReadRevision(indexPath, out var beatRevision, out _) && beatRevision != loopRevision)
                                        revisionCts.Cancel();
                                };
                                // An immediate beat runs the revision check before any part work
                                // starts.
                                lease.BeatNow();
                                try
                                {
                                    // A part that is already published but still pending is
                                    // refreshed in place rather than built from scratch.
                                    if (publishedNow.TryGetValue(shard.Id, out var existing))
                                    {
                                        var updated = await service.UpdateOutdatedPartAsync(indexPath, manifest, shard, existing.Root, roots, number, ctx, ocrSettings, lease, updateResult, partToken).ConfigureAwait(false);
                                        ctx.ShardsDone = ordered.Count - ShardLayout.FindPendingParts(indexPath, manifest).Count;
                                        ctx.CurrentPartId = 0;
                                        ctx.ClusterCacheUtc = default;
                                        if (updated) built++;
                                        continue;
                                    }

                                    // Files come from the prepared bucket, or from scanning this
                                    // shard's range when no up-front scan ran.
                                    var files = buckets != null
                                        ? buckets[shard.Id].ToList()
                                        : await service.ScanShardRangeAsync(roots, shard, ctx, partName, partToken, null, false, null).ConfigureAwait(false);
                                    var done = await service.BuildShardAsync(indexPath, manifest, shard, files, number, ctx, ocrSettings, lease, partToken).ConfigureAwait(false);
                                    ctx.ShardsDone = ordered.Count - ShardLayout.FindPendingParts(indexPath, manifest).Count;
                                    ctx.CurrentPartId = 0;
                                    ctx.ClusterCacheUtc = default;
                                    if (done)
                                    {
                                        built++;
                                        if (updateResult != null)
                                        {
                                            // updateResult is locked because other code paths also
                                            // add to its lists.
                                            lock (updateResult) updateResult.Added.AddRange(files.Select(f => f.Key));
                                        }
                                    }
                                }
                                catch (OperationCanceledException) when (!token.IsCancellationRequested && revisionCts.IsCancellationRequested)
                                {
                                    // Only a cancellation caused by a revision change is handled
                                    // here; cancelling the job's own token still propagates.
                                    ctx.CurrentPartId = 0;
                                    ctx.ClusterCacheUtc = default;
                                    aborted = true;
                                    break;
                                }
                            }
                            finally
                            {
                                // The lease is released on every exit from the body, including
                                // continue and break.
                                lease.Dispose();
                            }
                        }
                        if (aborted)
                        {
                            // When the second value read from the revision file equals the loop
                            // revision, the abort is reported as coming from another machine and
                            // flagged on updateResult. Otherwise it is logged as a settings
                            // revision change.
                            if (TryReadRevision(indexPath, out _, out var abortedRevision) && abortedRevision == loopRevision)
                            {
                                service._logger.LogInformation("Güncelleme başka bir bilgisayardan iptal edildi, bu bilgisayardaki işlem durduruldu. {Path}", indexPath);
                                ReportScanPhase(ctx, Odak.Localization.Loc.T("Lucene_UpdateAbortedElsewhere"), force: true);
                                if (updateResult != null) { updateResult.AbortedElsewhere = true; }
                            }
                            else
                            {
                                service._logger.LogInformation("İndeks ayar revizyonu değişti, bu bilgisayardaki parça işleme durduruldu. {Path}", indexPath);
                            }
                        }
                        // Parts skipped because another machine held their lease are reported
                        // once, after the loop.
                        if (elsewhere > 0)
                        {
                            service._logger.LogInformation("{Count} parça diğer bilgisayarlarda işleniyor. {Path}", elsewhere, indexPath);
                            ReportScanPhase(ctx, Odak.Localization.Loc.F("Lucene_PartsElsewhereFormat", elsewhere), force: true);
                        }
                        service._logger.LogInformation("Bu bilgisayarda {Count} parça oluşturuldu. {Path}", built, indexPath);
                    }
                }

                // After an update with changed settings, the manifest is saved at the end, once
                // the part work is finished.
                if (settingsChanged && updateLease != null)
                {
                    ShardManifestStore.Save(indexPath, manifest);
                    service._logger.LogInformation("Parçalı indeks ayarları güncellendi: {Path}", indexPath);
                }
            }
        }
    }
}
