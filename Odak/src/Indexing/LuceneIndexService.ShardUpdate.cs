/*
 * Applies an incremental update to an already published, sharded Lucene index.
 * UpdatePublishedShardsAsync compares each shard's stored file states with the fresh scan buckets
 * to plan adds, updates, deletes, feature extensions and case renames. It then pairs deleted paths
 * with added paths that share a file name, size and modified time as moves, caps new files in
 * trial mode, and updates each changed shard in ascending id order through UpdateShardAsync.
 * UpdateShardAsync drives one IndexWriter per shard and hands plain files and archive members to
 * ApplyFileOpsAsync, which runs them concurrently under a semaphore. Old copies of moved documents
 * are deleted only after every shard update has finished.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Microsoft.Extensions.Logging;
using Odak.Localization;
using Odak.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using static System.StringComparer;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>
        /// Only shards present in partStates get operations, so a shard that appears only in
        /// buckets is ignored here. inScope limits which stored paths may be deleted or checked for
        /// case renames; it does not filter adds.
        /// </summary>
        private async Task UpdatePublishedShardsAsync(
            string indexPath,
            Dictionary<int, (int fileCount, string tempPartPath)> published,
            Dictionary<int, Dictionary<string, (long size, long lastModified)>> partStates,
            Dictionary<int, Dictionary<string, (long size, long lastModified)>> buckets,
            IndexingContext ctx,
            OcrSettings ocrSettings,
            OcrSettings previousOcr,
            AsrSettings previousAsr,
            UpdateResult updateResult,
            CancellationToken token,
            Func<string, bool>? inScope = null)
        {
            ReportScanPhase(ctx, Loc.T("Lucene_DetectingChanges"), true, null);
            // Duplicates are removed ignoring case, so each failed prefix is tested only once per
            // stored path.
            string[] failedPrefixes = ctx.FailedScanPrefixes.Distinct(OrdinalIgnoreCase).ToArray();

            // 1. Find changes between scan buckets and existing shards (add/update/delete)
            Dictionary<int, ShardOps> opsById = new();
            // Counts stored paths that the scan did not see but that are kept because they lie
            // under a failed prefix; the total is logged after planning.
            int skippedUnerasable = 0;
            foreach (var (shardId, state) in partStates)
            {
                ShardOps ops = new();
                // A shard with no bucket is treated as having no files on disk, so each of its
                // in-scope stored paths becomes a delete candidate unless it lies under a failed
                // prefix.
                Dictionary<string, (long size, long lastModified)> fresh = buckets.TryGetValue(shardId, out var fr) ? fr : new(OrdinalIgnoreCase);
                // Coverage is only loaded for published shards; when it is null, no extension
                // plans are made for this shard.
                Dictionary<string, CoverageEntry>? existingCoverage = published.TryGetValue(shardId, out var pub)
                    ? LoadCoverageIfLimitRaised(pub.tempPartPath, ocrSettings, previousOcr, previousAsr) : null;

                foreach (var fk in fresh)
                {
                    // Each fresh path lands in at most one list, tested in this order: unknown
                    // path → add; size or time differs → update; feature reprocess → update;
                    // extension plan → extend. Example: stored (100, 5) against fresh (100, 7)
                    // becomes an update, even if OCR settings also changed.
                    if (!state.TryGetValue(fk.Key, out var current))
                        ops.Adds.Add(fk.Key);
                    else if (fk.Value.size != current.size || fk.Value.lastModified != current.lastModified)
                        ops.Updates.Add(fk.Key);
                    else if (NeedsFeatureReprocess(fk.Key, fk.Value.lastModified, ocrSettings, previousOcr, previousAsr))
                        ops.Updates.Add(fk.Key); // OFF→ON of OCR/ASR → reprocess
                    else if (existingCoverage != null && TryPlanExtension(fk.Key, fk.Value.lastModified, existingCoverage, ocrSettings, previousOcr, previousAsr, out var extendPlan))
                        ops.Extends[fk.Key] = extendPlan; // Limit increase → enhance existing content
                }

                // A case-insensitive copy of the planned updates, handed to NoteCaseRename
                // together with the CaseRenames map.
                HashSet<string> updateSet = new(ops.Updates, OrdinalIgnoreCase);
                foreach (var key in state.Keys)
                {
                    // Out-of-scope stored paths are left untouched: they are neither deleted nor
                    // checked for a case rename.
                    if (inScope != null && !inScope(key)) continue;

                    if (fresh.ContainsKey(key))
                    {
                        // The file is still present; the index may store its path with a different letter case than the file system.
                        NoteCaseRename(updateSet, key, ops.CaseRenames);
                        continue;
                    }
                    // Not seen by the scan, but it lies under a folder or archive that could not be scanned completely
                    // (FailedScanPrefixes) → keep its document.
                    if (failedPrefixes.Length > 0 && IsUnderFailedPrefix(key, failedPrefixes)) { skippedUnerasable++; continue; }
                    // The path is missing from the scan and not protected by a failed prefix, so
                    // its document is removed.
                    ops.Deletes.Add(key);
                }

                opsById[shardId] = ops;
            }

            // 2. Detect moves across shards: a file path that disappeared from shard A and a new file with the same "name|size|modified"
            //    in shard B → the document is MOVED instead of being re-extracted (the only difference is the path).
            Dictionary<string, Queue<(string path, int shard)>> movedOut = new(OrdinalIgnoreCase);
            // Deleted plain paths are grouped by a "name|size|modified" signature. A queue keeps
            // several old paths with the same signature, so each matching new file consumes
            // exactly one of them. Example: a deleted "a.txt" of size 10 and time 5 gives the
            // signature "a.txt|10|5".
            foreach (var (shardId, ops) in opsById)
                foreach (var path in ops.Deletes)
                {
                    // Paths containing "||" are archive members (ApplyFileOpsAsync groups them by
                    // archive), and they take no part in move matching on either side.
                    if (path.Contains("||", StringComparison.Ordinal)) continue; // archive items are not "moved"
                    var old = partStates[shardId][path];
                    string sig = $"{Path.GetFileName(path)}|{old.size}|{old.lastModified}";
                    if (!movedOut.TryGetValue(sig, out var q)) movedOut[sig] = q = new();
                    q.Enqueue((path, shardId));
                }
            int movedCount = 0;
            // Adds is iterated through a ToList copy because matched paths are removed from it
            // inside the loop.
            if (movedOut.Count > 0)
            {
                foreach (var (shardId, ops) in opsById)
                    foreach (string newPath in ops.Adds.ToList())
                    {
                        if (newPath.Contains("||", StringComparison.Ordinal)) continue;
                        var f = buckets[shardId][newPath];
                        string sig = $"{Path.GetFileName(newPath)}|{f.size}|{f.lastModified}";
                        if (!movedOut.TryGetValue(sig, out var q) || q.Count == 0) continue;
                        // The old path can come from any shard, including the same shard, so a
                        // folder move inside one shard is also reused.
                        var (oldPath, oldShard) = q.Dequeue();
                        ops.Adds.Remove(newPath);
                        ops.MovesIn.Add((newPath, f.size, f.lastModified, oldPath, published[oldShard].tempPartPath));
                        // The old path leaves Deletes, so the shard update does not remove it.
                        // Step 5 removes it only after the new document is committed.
                        opsById[oldShard].Deletes.Remove(oldPath);
                        opsById[oldShard].MovedOutDeletes.Add(oldPath);
                        movedCount++;
                    }
            }

            // 3. Trial mode: only up to MaxIndexFiles files are kept; further new files are skipped.
            if (App.CurrentLimits.IsTrialMode)
            {
                // Kept files are the stored total minus planned deletes. Example: a limit of 1000,
                // 990 stored files and 5 deletes leave 985 kept, so 15 new files are allowed.
                // Moves are no longer in Adds, so they do not use up the allowance.
                int total = partStates.Values.Sum(s => s.Count);
                int removals = opsById.Values.Sum(o => o.Deletes.Count);
                int allowedNew = Math.Max(0, App.CurrentLimits.MaxIndexFiles - (total - removals));
                int skipped = 0;
                // Shards are visited in ascending id order, so lower shard ids receive the
                // remaining allowance first. Updates and extensions are never trimmed.
                foreach (var ops in opsById.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                    foreach (var path in ops.Adds.ToList())
                    {
                        if (allowedNew > 0) { allowedNew--; continue; }
                        ops.Adds.Remove(path);
                        skipped++;
                    }
                if (skipped > 0)
                {
                    _logger.LogInformation("Kısıtlı mod: {Skipped} yeni dosya {Max} dosya sınırı nedeniyle eklenmedi.", skipped, App.CurrentLimits.MaxIndexFiles);
                    ctx.Progress?.Report(new ProgressReportModel { Message = Loc.F("Lucene_TrialSkippedFormat", skipped, App.CurrentLimits.MaxIndexFiles), IsIndeterminate = true });
                }
            }

            if (skippedUnerasable > 0)
                _logger.LogWarning("Güncelleme: {Count} dosya taranamayan klasör/arşiv altında olduğu için silinmedi.", skippedUnerasable);
            if (movedCount > 0)
                _logger.LogInformation("Taşınma tespiti: {Count} dosya taşınmış/yeniden adlandırılmış görünüyor.", movedCount);

            // 4. Update the shards that have changes, one after another.
            var changed = opsById.Where(kv => kv.Value.Count > 0).OrderBy(kv => kv.Key).ToList();
            // Only shards with at least one planned operation are opened. Their ids are ordered so
            // that shards are processed and numbered deterministically.
            if (changed.Count > 0)
            {
                var noFiles = new Dictionary<string, (long size, long lastModified)>(OrdinalIgnoreCase);
                // The shared progress counters are reset for the update phase. Counters that
                // worker tasks may touch are reset with Interlocked operations.
                Interlocked.Exchange(ref ctx.FileCount, 0);
                ctx.TotalCount = changed.Sum(c => c.Value.Count);
                ctx.WorkOcr = ocrSettings;
                Interlocked.Exchange(ref ctx.WorkDone, 0L);
                // A shard without a bucket is measured against an empty file map.
                ctx.WorkTotal = changed.Sum(c => OpsWork(c.Value, buckets.GetValueOrDefault(c.Key, noFiles), ocrSettings));
                ctx.ShardsTotal = changed.Count;
                ctx.ShardsDone = 0;
                ctx.ShardsDoneAtStart = 0;
                ctx.ShardPhaseStartUtc = DateTime.UtcNow;
                _logger.LogInformation("Parçalı güncelleme: {Parts} parçada {Ops} değişiklik. {Path}", changed.Count, ctx.TotalCount, indexPath);

                int ordinal = 0;
                foreach (var (shardId, ops) in changed)
                {
                    // Cancellation is checked between shards. Shards updated earlier stay
                    // committed, and step 5 is then skipped.
                    token.ThrowIfCancellationRequested();
                    await UpdateShardAsync(published[shardId].tempPartPath, shardId, ops, buckets.GetValueOrDefault(shardId, noFiles), ++ordinal, changed.Count,
                        ctx, ocrSettings, updateResult, token).ConfigureAwait(false);
                    Interlocked.Increment(ref ctx.ShardsDone);
                    // The change stamp is touched after every shard, so each committed shard is
                    // visible as a change even if a later shard fails.
                    TouchChangeStamp(indexPath);
                }
            }
            else
            {
                _logger.LogInformation("Parçalı indeks: mevcut parçalarda değişiklik yok. {Path}", indexPath);
            }

            // 5. Move-out: clean up the old shard only after the new shard has committed the item (crash safety).
            foreach (var (shardId, ops) in opsById.Where(kv => kv.Value.MovedOutDeletes.Count > 0))
            {
                // If any earlier step threw, this loop is never reached, so an old document
                // survives rather than a moved file being missing from both shards.
                token.ThrowIfCancellationRequested();
                using var dir = OpenIndexDirectory(published[shardId].tempPartPath);
                // A separate writer is opened on the old shard, because its own update writer was
                // already disposed at the end of UpdateShardAsync.
                using var writer = new IndexWriter(dir, BuildIndexWriterConfig(ctx.Analyzer));
                writer.DeleteDocuments(ops.MovedOutDeletes.Select(p => new Term("path_exact", p)).ToArray());
                // The shard's commit data is set again on this commit, as on every other commit in
                // this file.
                writer.SetCommitData(ShardCommitData(ctx, shardId));
                writer.Commit();
                // updateResult is locked at every write, because worker tasks in ApplyFileOpsAsync
                // also add to it.
                if (updateResult != null)
                    lock (updateResult) updateResult.Deleted.AddRange(ops.MovedOutDeletes);
            }
        }

        /// <summary>
        /// The shard's operations are applied through one writer in a fixed order: deletes, moves,
        /// reanalysis, extensions, then adds and updates. Moves, reanalysis and extensions can push
        /// paths into Adds or Updates, so they must run before ApplyFileOpsAsync.
        /// </summary>
        private async Task UpdateShardAsync(string partPath, int shardId, ShardOps ops, Dictionary<string, (long size, long lastModified)> currentFiles,
            int ordinal, int total, IndexingContext parent, OcrSettings ocrSettings, UpdateResult? updateResult, CancellationToken token)
        {
            // Computed once, so that the normal commit and the commit after cancellation write the
            // same metadata.
            Dictionary<string, string> commitData = ShardCommitData(parent, shardId);
            IndexingContext shardCtx = new()
            {
                Progress = parent.Progress,
                ExtHashSet = parent.ExtHashSet,
                Analyzer = parent.Analyzer,
                StartTime = DateTime.UtcNow,
                IndexDirPrefix = parent.IndexDirPrefix,
                ExcludedPrefixes = parent.ExcludedPrefixes,
                Parent = parent,
                MessagePrefix = Loc.F("Lucene_UpdatePrefixFormat", ordinal, total, Sharding.ShardLayout.PartName(shardId)),
                ShardId = shardId,
                TotalCount = ops.Count,
                CommitUserData = commitData,
                WorkOcr = ocrSettings,
                WorkTotal = OpsWork(ops, currentFiles, ocrSettings),
            };
            // The shard's current scan entries are copied into the child context for the file
            // operations that follow.
            foreach (var file in currentFiles)
                shardCtx.SystemFiles[file.Key] = file.Value;

            // The parent exposes the active shard context only for the duration of this update;
            // the finally block clears it even on failure.
            parent.CurrentShard = shardCtx;
            ReportScanPhase(parent, Loc.F("Lucene_UpdatePartFormat", ordinal, total, Sharding.ShardLayout.PartName(shardId), ops.Count), true, null);
            try
            {
                using var dir = OpenIndexDirectory(partPath);
                using (shardCtx.Writer = new IndexWriter(dir, BuildIndexWriterConfig(parent.Analyzer)))
                {
                    try
                    {
                        // Deletes go by the exact-path term, which is the same key used for
                        // moved-out documents in step 5.
                        if (ops.Deletes.Count > 0)
                        {
                            shardCtx.Writer.DeleteDocuments(ops.Deletes.Select(p => new Term("path_exact", p)).ToArray());
                            AddDoneCount(shardCtx, ops.Deletes.Count);
                            if (updateResult != null)
                                lock (updateResult) updateResult.Deleted.AddRange(ops.Deletes);
                        }

                        // Moved files: reuse the stored content of the old shard instead of extracting again.
                        foreach (var (newPath, size, lastModified, oldPath, oldPartPath) in ops.MovesIn)
                        {
                            token.ThrowIfCancellationRequested();
                            // When no stored content is returned, the path falls back into Adds,
                            // so ApplyFileOpsAsync extracts it in full later in this method.
                            string? content = TryGetStoredContentForMove(oldPartPath, oldPath, out var coverage);
                            if (content != null)
                            {
                                Document doc = BuildLuceneDocument(newPath, Path.GetExtension(newPath), size, lastModified, content);
                                coverage.ApplyTo(doc, true, true);
                                shardCtx.Writer.AddDocument(doc);
                                AddDoneCount(shardCtx, 1);
                                if (updateResult != null)
                                    lock (updateResult) updateResult.Added.Add(newPath);
                            }
                            else
                            {
                                ops.Adds.Add(newPath);
                            }
                        }

                        // Paths returned from reanalysis are added to Updates so that they are
                        // processed again.
                        if (ops.Reanalyze.Count > 0)
                            ops.Updates.AddRange(ReanalyzeFromStored(partPath, shardCtx, ops.Reanalyze, token));

                        if (ops.Extends.Count > 0)
                        {
                            // Extension returns the paths it could not extend in place; these are
                            // added to Updates and processed in full.
                            List<string> toUpdate = await ExtendFeaturesAsync(partPath, shardCtx, ops.Extends, ocrSettings, updateResult, token).ConfigureAwait(false);
                            ops.Updates.AddRange(toUpdate);
                        }

                        await ApplyFileOpsAsync(shardCtx, ops.Adds, ops.Updates, ocrSettings, updateResult, token, ops.CaseRenames).ConfigureAwait(false);
                        // This check runs after the file operations, so a cancellation reaches the
                        // handler below, which keeps the partial work.
                        token.ThrowIfCancellationRequested();
                        shardCtx.Writer.SetCommitData(commitData);
                        shardCtx.Writer.Commit();
                    }
                    catch (OperationCanceledException)
                    {
                        // When cancelled, the work written so far is committed with the shard's
                        // commit data and the cancellation is rethrown. A failing commit is
                        // ignored so that the cancellation is still what propagates.
                        try
                        {
                            shardCtx.Writer.SetCommitData(commitData);
                            shardCtx.Writer.Commit();
                        }
                        catch { }
                        _logger.LogInformation("Parça güncellemesi iptal edildi → kısmi kayıt: {Part}", Sharding.ShardLayout.PartName(shardId));
                        throw;
                    }
                    catch
                    {
                        // Any other error rolls back every uncommitted change to this shard and
                        // rethrows; rollback errors are swallowed.
                        try { shardCtx.Writer.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            finally
            {
                parent.CurrentShard = null;
            }

            // Logs the child context's file count, not the planned operation count.
            _logger.LogInformation("Parça güncellendi: {Part} ({Count} işlem)", Sharding.ShardLayout.PartName(shardId), shardCtx.FileCount);
        }

        /// <summary>
        /// Each path is treated as an update if it is in updates, and as an add otherwise. The
        /// method returns only after every task it started has finished.
        /// </summary>
        private async Task ApplyFileOpsAsync(IndexingContext ctx, HashSet<string> adds, List<string> updates, OcrSettings ocrSettings, UpdateResult? updateResult, CancellationToken token, IReadOnlyDictionary<string, string>? caseRenames = null)
        {
            HashSet<string> updateSet = new(updates, OrdinalIgnoreCase);
            var all = adds.Concat(updates).ToList();
            // Plain files run in parallel; the members of one archive are handled together in a single task per archive.
            List<string> filePaths = all.Where(p => !p.Contains("||", StringComparison.Ordinal))
                .OrderBy(p => p, OrdinalIgnoreCase).ToList();
            // Archive members are grouped by the key ShardPlanner.KeyOf returns, so that one task
            // handles all members of one archive.
            List<IGrouping<string, string>> archiveGroups = all.Where(p => p.Contains("||", StringComparison.Ordinal))
                .GroupBy(Sharding.ShardPlanner.KeyOf, OrdinalIgnoreCase).ToList();

            int maxDegree = GetMaxDegreeOfParallelism(ocrSettings);
            using var sem = new SemaphoreSlim(maxDegree);
            var tasks = new List<Task>();
            try
            {
                // Each file task holds one semaphore permit; archive tasks additionally hold _archiveLock.
                foreach (string path in filePaths)
                {
                    token.ThrowIfCancellationRequested();
                    // Memory throttling happens before a permit is taken, so a waiting loop does
                    // not hold a permit.
                    await ThrottleIfRamCriticalAsync(token).ConfigureAwait(false);
                    // The permit is taken before the task starts, so at most maxDegree tasks are
                    // in flight. The task releases the permit in its finally block.
                    await sem.WaitAsync(token).ConfigureAwait(false);
                    // A failure of one file is logged at debug level and swallowed, so the other
                    // files still run. CancellationToken.None ensures the body runs and releases
                    // its permit.
                    TrackTask(tasks, Task.Run(async () =>
                    {
                        try { await ApplyFileOpAsync(ctx, path, updateSet.Contains(path), ocrSettings, updateResult, token, caseRenames).ConfigureAwait(false); }
                        catch (Exception ex) { _logger.LogDebug(ex, "File failed: {Path}", path); }
                        finally { sem.Release(); }
                    }, CancellationToken.None));
                }
                // Archive groups are scheduled only after every plain file has been scheduled, and
                // they share the same semaphore.
                foreach (IGrouping<string, string> group in archiveGroups)
                {
                    token.ThrowIfCancellationRequested();
                    await ThrottleIfRamCriticalAsync(token).ConfigureAwait(false);
                    // Take _archiveLock first, then a semaphore permit; release the lock if waiting for the permit fails.
                    await _archiveLock.WaitAsync(token).ConfigureAwait(false);
                    try { await sem.WaitAsync(token).ConfigureAwait(false); }
                    catch { _archiveLock.Release(); throw; }
                    string archivePath = group.Key;
                    List<string> keys = group.ToList();
                    tasks.Add(Task.Run(async () => // CancellationToken.None: the task always runs, so the permit and the lock are released
                    {
                        try
                        {
                            try { await ApplyArchiveChangesAsync(ctx, archivePath, keys, updateSet, ocrSettings, updateResult, token, caseRenames).ConfigureAwait(false); }
                            catch (Exception ex) { _logger.LogDebug(ex, "Archive failed: {Path}", archivePath); }
                        }
                        finally { sem.Release(); _archiveLock.Release(); }
                    }, CancellationToken.None));
                }
            }
            finally
            {
                // All started tasks are awaited even when scheduling threw, so no task is still
                // writing when the caller commits or disposes the writer. Aggregate exceptions are
                // discarded here.
                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            }
        }
    }
}
