/*
 * Reshapes the parts (shards) of a Lucene index and drives the main indexing loop. ReducePart
 * walks every live document of one part and either deletes it or rewrites it with feature text
 * removed, according to ReductionRules, committing only when something changed.
 * SplitPlanForAddedRootsAsync checks each newly added root folder against the part whose range
 * covers it and, when the folder's key range sits at the part's head, its tail or between existing
 * keys, adds new ranges to the manifest. In the between case PrepareTailMove copies the upper
 * documents into a working index under leases. CompletePlannedMoves later publishes that copy and
 * only then deletes the moved keys from the source. RunIndexingLoopAsync runs plain files and
 * speech-recognition candidates under separate concurrency limits, then archive groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Common;
using Odak.Indexing.Sharding;
using Odak.Localization;
using Odak.Models;

namespace Odak.Indexing
{
    public partial class LuceneIndexService : IIndexService, IDisposable
    {
        /// <summary>
        /// Parçadaki dokümanları kurallara göre siler ya da içeriklerinden
        /// kapatılan özelliklerin metnini kaldırır. Değişiklik yoksa geri alınır.
        /// </summary>
        private (int Deleted, int Stripped) ReducePart(string partPath, int shardId, ReductionRules rules, Analyzer analyzer, Dictionary<string, string> commitData, CancellationToken token)
        {
            // deleted counts every path queued for deletion, including those not yet flushed.
            // stripped counts documents actually rewritten.
            int deleted = 0;
            int stripped = 0;
            using (var partDir = OpenIndexDirectory(partPath))
            {
                // A directory holding no index returns (0, 0) without ever creating a writer.
                if (!DirectoryReader.IndexExists(partDir)) return (0, 0);
                // The reader is opened before the writer, so the loop walks the last committed
                // snapshot and is not affected by the deletes and updates the writer makes along
                // the way.
                using (var reader = DirectoryReader.Open(partDir))
                using (var writer = new IndexWriter(partDir, BuildIndexWriterConfig(analyzer)))
                {
                    // Any failure rolls back the writer, so a part is never left with only some of
                    // its deletes or rewrites committed.
                    try
                    {
                        // Delete terms are batched and sent to the writer in groups of 1000.
                        var pending = new List<Term>(1024);
                        var bytes = new BytesRef();
                        foreach (var context in reader.Leaves)
                        {
                            var ar = context.AtomicReader;
                            var live = ar.LiveDocs;
                            var pathDv = ar.GetBinaryDocValues("path_exact");
                            var pathDocs = ar.GetDocsWithField("path_exact");
                            // The loop runs over every doc id up to MaxDoc, so deleted documents
                            // must be skipped using the live-docs bits.
                            for (int d = 0; d < ar.MaxDoc; d++)
                            {
                                // Cancellation is checked once every 256 documents: (d & 255) is
                                // zero for d = 0, 256, 512 and so on.
                                if ((d & 255) == 0) token.ThrowIfCancellationRequested();
                                if (live != null && !live.Get(d)) continue;
                                string path;
                                // The path comes from binary doc values when this document has
                                // one. Otherwise it is read from the stored field, which loads the
                                // whole stored document.
                                if (pathDv != null && pathDocs != null && pathDocs.Get(d))
                                {
                                    pathDv.Get(d, bytes);
                                    path = bytes.Utf8ToString();
                                }
                                else
                                    path = ar.Document(d).Get("path_exact");
                                // A document without a path cannot be targeted by a path_exact
                                // term, so it is left alone.
                                if (string.IsNullOrEmpty(path)) continue;
                                var action = Classify(path, rules);
                                if (action == RecordAction.Keep) continue;
                                if (action == RecordAction.Delete)
                                {
                                    pending.Add(new Term("path_exact", path));
                                    deleted++;
                                    // Once 1000 terms are queued, they are flushed and the list is
                                    // reused.
                                    if (pending.Count >= 1000)
                                    {
                                        writer.DeleteDocuments(pending.ToArray());
                                        pending.Clear();
                                    }
                                    continue;
                                }
                                // The strip actions need the stored content. RawExt from the
                                // record description tells StripFeatureText which extension's
                                // rules apply.
                                var stored = ar.Document(d);
                                var content = ReadStoredContent(stored);
                                var reduced = StripFeatureText(content, action, DescribeRecord(path).RawExt);
                                // Null or unchanged text means there is nothing to rewrite, so the
                                // document is neither updated nor counted.
                                if (reduced == null || reduced == content) continue;
                                var rebuilt = RebuildDocument(ar, d, stored, path, reduced);
                                // CopyCoverage receives false as its first flag when content or
                                // OCR text was stripped, and false as its second when ASR text was
                                // stripped.
                                bool contentStripped = action is RecordAction.StripContent or RecordAction.StripOcr;
                                CopyCoverage(ar, d, rebuilt, !contentStripped, action != RecordAction.StripAsr);
                                // UpdateDocument removes every document carrying this path term
                                // and adds the rebuilt one in its place.
                                writer.UpdateDocument(new Term("path_exact", path), rebuilt);
                                stripped++;
                            }
                        }
                        // Terms left over from the last partial batch are flushed here.
                        if (pending.Count > 0) writer.DeleteDocuments(pending.ToArray());
                        // When nothing changed, Rollback closes the writer without a new commit,
                        // so the part's existing commit data stays as it was.
                        if (deleted == 0 && stripped == 0)
                        {
                            writer.Rollback();
                            return (0, 0);
                        }
                        // The caller's commit data is copied, not mutated, and gets ShardId added
                        // in invariant-culture digits.
                        writer.SetCommitData(new Dictionary<string, string>(commitData) { ["ShardId"] = shardId.ToString(CultureInfo.InvariantCulture) });
                        writer.Commit();
                    }
                    catch
                    {
                        // Errors from Rollback itself are swallowed, so the original exception is
                        // the one that propagates.
                        try { writer.Rollback(); } catch { }
                        throw;
                    }
                    _logger.LogInformation("İndeks ayarı: {Part} → {Deleted} silindi, {Stripped} metin kaldırıldı", ShardLayout.PartName(shardId), deleted, stripped);
                    return (deleted, stripped);
                }
            }
        }

        /// <summary>
        /// Saklanan alanlardan ve doc value'lardan dokümanı yeni içerikle yeniden kurar.
        /// </summary>
        private static Lucene.Net.Documents.Document RebuildDocument(Lucene.Net.Index.AtomicReader ar, int docId, Lucene.Net.Documents.Document stored, string path, string content)
        {
            // Each number prefers the stored value, then numeric doc values, then falls back to 0.
            long modified = ReadStoredInt64(stored, "modified_date") ?? ar.GetNumericDocValues("modified_date")?.Get(docId) ?? 0L;
            long size = ReadStoredInt64(stored, "size") ?? ar.GetNumericDocValues("size")?.Get(docId) ?? 0L;
            var extension = stored.Get("extension") ?? SafeExtension(path);
            // BuildLuceneDocument creates the base fields. The optional fields below are copied
            // only when the old document actually had them.
            var document = BuildLuceneDocument(path, extension, modified, size, content);
            // The HasValue guard matters because numeric doc values read 0 for a document that has
            // no value. Without the guard, a spurious zero would be written.
            if (HasValue(ar, "settings_rev", docId))
                document.Add(new NumericDocValuesField("settings_rev", ar.GetNumericDocValues("settings_rev").Get(docId)));
            // actual_extension is written both as an unstored indexed StringField and as binary
            // doc values, matching how it is read back here.
            var actualExtension = ReadBinaryDocValue(ar, "actual_extension", docId);
            if (!string.IsNullOrEmpty(actualExtension))
            {
                document.Add(new StringField("actual_extension", actualExtension, Field.Store.NO));
                document.Add(new BinaryDocValuesField("actual_extension", new BytesRef(actualExtension)));
            }
            if (HasValue(ar, "created_date", docId))
                document.Add(new NumericDocValuesField("created_date", ar.GetNumericDocValues("created_date").Get(docId)));
            // author and last_author are carried over only as binary doc values.
            if (HasValue(ar, "author", docId))
                document.Add(new BinaryDocValuesField("author", new BytesRef(ReadBinaryDocValue(ar, "author", docId))));
            if (HasValue(ar, "last_author", docId))
                document.Add(new BinaryDocValuesField("last_author", new BytesRef(ReadBinaryDocValue(ar, "last_author", docId))));
            return document;
        }

        /// <summary>
        /// This is false when the segment has no docs-with-field bitset for the field, or when this
        /// document's bit is clear.
        /// </summary>
        private static bool HasValue(Lucene.Net.Index.AtomicReader ar, string field, int docId)
        {
            var docs = ar.GetDocsWithField(field);
            return docs != null && docs.Get(docId);
        }

        /// <summary>
        /// Canlı dokümanlardan yol anahtarı koşula uyanları işaretler ve
        /// yollarını listeye ekler.
        /// </summary>
        private static Lucene.Net.Util.FixedBitSet SelectDocsByKey(Lucene.Net.Index.AtomicReader ar, Func<string, bool> include, List<string> selected)
        {
            // The bitset is sized to MaxDoc and has bits set only for selected live documents.
            // Paths are appended to the caller's list in doc-id order, so the caller can count how
            // many this leaf added.
            var bits = new Lucene.Net.Util.FixedBitSet(ar.MaxDoc);
            var live = ar.LiveDocs;
            var pathDv = ar.GetBinaryDocValues("path_exact");
            var pathDocs = ar.GetDocsWithField("path_exact");
            var bytes = new Lucene.Net.Util.BytesRef();
            for (int d = 0; d < ar.MaxDoc; d++)
            {
                if (live != null && !live.Get(d)) continue;
                string path;
                if (pathDv != null && pathDocs != null && pathDocs.Get(d))
                {
                    pathDv.Get(d, bytes);
                    path = bytes.Utf8ToString();
                }
                else if (!TryReadStoredState(ar, d, out path, out _, out _, out _))
                    continue;
                if (string.IsNullOrEmpty(path)) continue;
                // The filter is applied to ShardPlanner.KeyOf(path), the same key form used for
                // shard ranges, not to the raw path.
                if (!include(ShardPlanner.KeyOf(path))) continue;
                bits.Set(d);
                selected.Add(path);
            }
            return bits;
        }

        /// <summary>
        /// Kaynak parçada fromKey ve sonrasındaki dokümanları yeni hedef parça için
        /// çalışma klasörüne kopyalar. Kiralar alınamazsa ya da hata olursa null döner.
        /// </summary>
        private PlannedPartMove PrepareTailMove(string indexPath, ShardManifest manifest, ShardRange source, string sourcePath, string fromKey, int targetId, bool network, IndexingContext ctx)
        {
            var cmp = ShardPlanner.KeyComparer;
            // The target range runs from fromKey up to the source's old EndKey. A network index
            // builds in the app temp folder, while a local one builds beside the part's version-1
            // directory with a .tmp suffix.
            var move = new PlannedPartMove
            {
                Source = source,
                Target = new ShardRange { Id = targetId, StartKey = fromKey, EndKey = source.EndKey },
                Network = network,
                WorkDir = network
                    ? Path.Combine(App.TempFolderPath, "shards", manifest.IndexId, ShardLayout.PartName(targetId))
                    : ShardLayout.PartVersionDir(indexPath, targetId, 1) + ".tmp",
            };
            try
            {
                // Both the source and target leases must be held. If either one is missing, the
                // move is disposed and the root stays in the existing part.
                move.SourceLease = ShardLeaseManager.TryAcquire(indexPath, ShardLayout.PartName(source.Id), "build", _logger);
                move.TargetLease = ShardLeaseManager.TryAcquire(indexPath, ShardLayout.PartName(targetId), "build", _logger);
                if (move.SourceLease == null || move.TargetLease == null)
                {
                    _logger.LogInformation("Parça kirası alınamadı, yeni klasör mevcut parçaya eklenecek: {Part}", ShardLayout.PartName(source.Id));
                    move.Dispose();
                    return null;
                }
                // A leftover working directory is deleted first, so the new index starts out
                // empty.
                if (Directory.Exists(move.WorkDir)) Directory.Delete(move.WorkDir, true);
                Directory.CreateDirectory(move.WorkDir);
                using (var sourceDir = OpenIndexDirectory(sourcePath))
                using (var reader = DirectoryReader.Open(sourceDir))
                using (var taskAnalyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, false))
                using (var workDir = OpenIndexDirectory(move.WorkDir))
                using (var writer = new IndexWriter(workDir, BuildIndexWriterConfig(taskAnalyzer)))
                {
                    // Each leaf that has selected documents is wrapped in a
                    // LiveDocsFilteredReader, so AddIndexes copies only documents whose key is at
                    // or above fromKey.
                    var parts = new List<IndexReader>();
                    foreach (var context in reader.Leaves)
                    {
                        var ar = context.AtomicReader;
                        int before = move.MovedKeys.Count;
                        var bits = SelectDocsByKey(ar, k => cmp.Compare(k, fromKey) >= 0, move.MovedKeys);
                        int moved = move.MovedKeys.Count - before;
                        if (moved > 0)
                            parts.Add(new LiveDocsFilteredReader(ar, bits, moved));
                    }
                    // The commit happens even when no documents matched, so the working directory
                    // always holds a valid index with its shard commit data.
                    if (parts.Count > 0) writer.AddIndexes(parts.ToArray());
                    writer.SetCommitData(ShardCommitData(ctx, targetId));
                    writer.Commit();
                }
                // Only the copy is made here. The source part keeps these documents until
                // CompletePlannedMoves deletes them.
                move.Target.PlannedCount = move.MovedKeys.Count;
                _logger.LogInformation("Parça taşıması hazırlandı: {Source} → {Target} ({Count} doküman)",
                    ShardLayout.PartName(source.Id), ShardLayout.PartName(targetId), move.MovedKeys.Count);
                return move;
            }
            catch (Exception ex)
            {
                // Any failure during preparation disposes the move and returns null, which the
                // caller treats as keeping the root in the existing part.
                _logger.LogWarning(ex, "Parça taşıması hazırlanamadı, yeni klasör mevcut parçaya eklenecek: {Part}", ShardLayout.PartName(source.Id));
                move.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Hazırlanan taşımaları tamamlar: önce hedef parça yayımlanır, ardından
        /// taşınan dokümanlar kaynak parçadan silinir. Hatalar denetim kaydına yazılır.
        /// </summary>
        private void CompletePlannedMoves(string indexPath, ShardManifest manifest, List<PlannedPartMove> moves, IndexingContext ctx)
        {
            // The published parts are looked up once, before the loop, and that snapshot is reused
            // for every move.
            if (moves.Count == 0) return;
            var published = ShardLayout.FindPublishedParts(indexPath);
            foreach (var move in moves)
            {
                var sourceName = ShardLayout.PartName(move.Source.Id);
                var targetName = ShardLayout.PartName(move.Target.Id);
                try
                {
                    // The target lease is checked before publishing, so a working copy is never
                    // published by a process that lost its lease.
                    if (move.TargetLease == null || !move.TargetLease.VerifyOwnership())
                        throw new IOException("Hedef parça kirası kaybedildi: " + targetName);
                    if (!PublishShard(move.WorkDir, ShardLayout.PartVersionDir(indexPath, move.Target.Id, 1), move.Network))
                        throw new IOException("Hedef parça yayımlanamadı: " + targetName);
                    // Published is set right after the target goes live. If a later step fails,
                    // the moved documents exist in both parts rather than in neither.
                    move.Published = true;
                    ShardLayout.WritePartRevision(indexPath, move.Target.Id, manifest.SettingsRevision);
                    TouchChangeStamp(indexPath);
                    // The source lease is checked only after publishing, just before the source
                    // part is modified.
                    if (move.SourceLease == null || !move.SourceLease.VerifyOwnership())
                        throw new IOException("Kaynak parça kirası kaybedildi: " + sourceName);
                    if (!published.TryGetValue(move.Source.Id, out var current))
                        throw new IOException("Kaynak parça bulunamadı: " + sourceName);
                    using (var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, false))
                    using (var sourceDir = OpenIndexDirectory(current.Path))
                    using (var writer = new IndexWriter(sourceDir, BuildIndexWriterConfig(analyzer)))
                    {
                        // Moved paths are deleted from the source in batches of 1000 terms.
                        foreach (var chunk in move.MovedKeys.Chunk(1000))
                            writer.DeleteDocuments(chunk.Select(k => new Term("path_exact", k)).ToArray());
                        writer.SetCommitData(ShardCommitData(ctx, move.Source.Id));
                        writer.Commit();
                    }
                    ShardLayout.WritePartRevision(indexPath, move.Source.Id, manifest.SettingsRevision);
                    TouchChangeStamp(indexPath);
                    Odak.Common.AppLog.Audit("Parça taşıması tamamlandı: {Source} → {Target} ({Count} doküman)",
                        sourceName, targetName, move.MovedKeys.Count);
                }
                catch (Exception ex)
                {
                    // A failed move is written to the audit log and the loop carries on with the
                    // remaining moves. The exception is not rethrown.
                    Odak.Common.AppLog.Audit("Parça taşıması tamamlanamadı; ilgili parçalar bekleyen kaldı ve işlendiğinde düzeltilecek: {Source} → {Target} ({Error})",
                        sourceName, targetName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Eklenen kök klasörler mevcut bir parçanın başına, sonuna ya da ortasına
        /// denk geliyorsa yeni parçalara ayrılır; küçük klasörler mevcut parçaya eklenir.
        /// </summary>
        /// <returns>Yeni parçalara ayrılan kökler ve hazırlanan parça taşımaları.</returns>
        private async Task<(HashSet<string> Handled, List<PlannedPartMove> Moves)> SplitPlanForAddedRootsAsync(string indexPath, ShardManifest manifest, IReadOnlyList<string> addedRoots, IndexingContext ctx, CancellationToken token)
        {
            // handled is case-insensitive, matching how Windows paths compare.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var moves = new List<PlannedPartMove>();
            // In trial mode, or with no added roots, nothing is split and both collections come
            // back empty.
            if (App.CurrentLimits.IsTrialMode || addedRoots.Count == 0)
                return (handled, moves);
            var cmp = ShardPlanner.KeyComparer;
            // A non-positive TargetShardSize in the manifest falls back to 20000 documents per
            // part.
            int target = manifest.TargetShardSize > 0 ? manifest.TargetShardSize : 20000;
            bool network;
            // If network detection throws, the index is treated as local.
            try { network = ShardPath.IsNetworkPath(indexPath); } catch { network = false; }
            try
            {
                foreach (var root in addedRoots)
                {
                    token.ThrowIfCancellationRequested();
                    // A root that trims down to nothing, or that no longer exists, is skipped.
                    var trimmed = root.TrimEnd('\\', '/');
                    if (trimmed.Length == 0 || !Directory.Exists(root)) continue;
                    // low is the root plus a backslash. high is the root plus ']', the next
                    // character after the backslash in ordinal order. With an ordinal comparer,
                    // every key under the root therefore falls in [low, high). For C:\Data that
                    // gives C:\Data\ and C:\Data].
                    var low = trimmed + "\\";
                    var high = trimmed + "]";
                    var part = ShardPlanner.FindShard(ShardPlanner.OrderForLookup(manifest.Shards), low);
                    // A root whose range runs past the covering part's EndKey would span parts, so
                    // it is left to the normal path.
                    if (part.EndKey != null && cmp.Compare(high, part.EndKey) > 0) continue;
                    bool before = false, after = false, inside = false;
                    string partPath = ShardLayout.FindPublishedParts(indexPath).TryGetValue(part.Id, out var placement) ? placement.Path : null;
                    if (partPath != null)
                    {
                        try
                        {
                            // Existing keys are classed as below low or at/above high. Any key
                            // already inside the root's range means it cannot be split off
                            // cleanly, so the scan stops early.
                            foreach (var path in GetIndexState(partPath, null).Keys)
                            {
                                var key = ShardPlanner.KeyOf(path);
                                if (cmp.Compare(key, low) < 0) before = true;
                                else if (cmp.Compare(key, high) >= 0) after = true;
                                else
                                {
                                    inside = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Parça okunamadı, yeni klasör mevcut parçaya eklenecek: {Root}", trimmed);
                            continue;
                        }
                    }
                    if (inside) continue;
                    // Tail case: no existing key at or above high, and the part starts below low.
                    // The new chunks take over the part's upper end from low onward.
                    bool tail = !after && cmp.Compare(part.StartKey, low) < 0;
                    // Head case is checked only when the tail case does not apply. No existing key
                    // is below low, and the part's end is open or above high, so the new chunks
                    // take the lower end up to high.
                    bool head = !tail && !before && (part.EndKey == null || cmp.Compare(part.EndKey, high) > 0);
                    // Middle case: keys lie on both sides. It needs a published path because the
                    // documents above high must be moved into their own part.
                    bool middle = !tail && !head && before && after && partPath != null;
                    if (!tail && !head && !middle) continue;
                    ReportScanPhase(ctx, Loc.F("Lucene_PlanningNewFolderFormat", trimmed), true);
                    // A fresh context scans only this root while sharing progress and filters with
                    // the main run, so its SystemFiles holds only this folder's files.
                    var scanCtx = new IndexingContext { Progress = ctx.Progress, ExtHashSet = ctx.ExtHashSet, ArchiveExts = ctx.ArchiveExts, StartTime = DateTime.UtcNow, IndexDirPrefix = ctx.IndexDirPrefix, ExcludedPrefixes = ctx.ExcludedPrefixes };
                    await ScanFileSystemIterativeAsync(root, scanCtx, token).ConfigureAwait(false);
                    var files = scanCtx.SystemFiles.Keys
                        .Where(p => { var key = ShardPlanner.KeyOf(p); return cmp.Compare(key, low) >= 0 && cmp.Compare(key, high) < 0; })
                        .ToList();
                    // Folders with fewer than half the target size stay in the existing part. With
                    // the default 20000, that means fewer than 10000 files.
                    if (files.Count < target / 2)
                    {
                        _logger.LogInformation("Yeni klasör küçük ({Count} dosya), mevcut parçaya eklenecek: {Root}", files.Count, trimmed);
                        continue;
                    }
                    var chunks = ShardPlanner.BuildPlan(files, target);
                    // New ids start one above the highest existing id. After the loop, id is the
                    // next free id, which the tail target receives in the middle case.
                    int id = manifest.Shards.Max(s => s.Id) + 1;
                    foreach (var chunk in chunks) chunk.Id = id++;
                    PlannedPartMove tailMove = null;
                    if (middle)
                    {
                        token.ThrowIfCancellationRequested();
                        tailMove = PrepareTailMove(indexPath, manifest, part, partPath, high, id, network, ctx);
                        if (tailMove == null) continue;
                    }
                    // The old range and count are saved so the part can be restored if validation
                    // fails.
                    var oldStart = part.StartKey;
                    var oldEnd = part.EndKey;
                    var oldPlanned = part.PlannedCount;
                    // Example for the tail case: a part [A, open) with root range [low, high)
                    // becomes [A, low), and the new chunks cover [low, open).
                    if (tail)
                    {
                        chunks[0].StartKey = low;
                        chunks[^1].EndKey = oldEnd;
                        part.EndKey = low;
                    }
                    else if (head)
                    {
                        chunks[0].StartKey = oldStart;
                        chunks[^1].EndKey = high;
                        part.StartKey = high;
                    }
                    else
                    {
                        // In the middle case the chunks cover exactly [low, high), the old part
                        // ends at low, and the tail target covers [high, old end). The part's
                        // planned count drops by the moved count, clamped at 0.
                        chunks[0].StartKey = low;
                        chunks[^1].EndKey = high;
                        part.EndKey = low;
                        part.PlannedCount = Math.Max(0, oldPlanned - tailMove.MovedKeys.Count);
                    }
                    manifest.Shards.AddRange(chunks);
                    if (tailMove != null) manifest.Shards.Add(tailMove.Target);
                    // If the new plan is invalid, the added ranges are removed, the tail move is
                    // disposed and the part's old bounds are restored. The root then falls back to
                    // the existing part.
                    if (!ShardPlanner.ValidatePlan(manifest.Shards, out var error))
                    {
                        foreach (var chunk in chunks) manifest.Shards.Remove(chunk);
                        if (tailMove != null)
                        {
                            manifest.Shards.Remove(tailMove.Target);
                            tailMove.Dispose();
                        }
                        part.StartKey = oldStart; part.EndKey = oldEnd; part.PlannedCount = oldPlanned;
                        _logger.LogWarning("Yeni klasör için parça planı geçersiz, mevcut parçaya eklenecek: {Root} {Error}", trimmed, error);
                    }
                    else
                    {
                        if (tailMove != null) moves.Add(tailMove);
                        // PlanRevision rises once per root that was successfully split.
                        manifest.PlanRevision++;
                        handled.Add(root);
                        Odak.Common.AppLog.Audit("Yeni klasör {Count} dosya ile {Parts} yeni parçaya ayrıldı ({First}-{Last}); {Part} daraltıldı{Tail}. {Root}",
                            files.Count, chunks.Count, chunks[0].Id, chunks[^1].Id, ShardLayout.PartName(part.Id), tailMove != null ? ", kuyruk " + ShardLayout.PartName(tailMove.Target.Id) + " parçasına taşınacak" : string.Empty, trimmed);
                    }
                }
            }
            catch
            {
                // On any exception, including cancellation, every move prepared so far is disposed
                // before rethrowing.
                foreach (var move in moves) move.Dispose();
                throw;
            }
            return (handled, moves);
        }

        /// <summary>
        /// Düz dosyaları ve ses tanıma adaylarını ayrı eşzamanlılık sınırlarıyla,
        /// ardından arşivleri tek tek işler.
        /// </summary>
        private async Task RunIndexingLoopAsync(IndexingContext ctx, OcrSettings ocrSettings, CancellationToken token)
        {
            // sem caps plain files and archive tasks at the computed degree of parallelism.
            // asrGate separately limits speech-recognition candidates to 2 at a time.
            int maxDegree = GetMaxDegreeOfParallelism(ocrSettings);
            using var sem = new SemaphoreSlim(maxDegree);
            using var asrGate = new SemaphoreSlim(2);

            _logger.LogInformation("Paralellik: {Workers} eşzamanlı dosya, {Cores} mantıksal çekirdek.", maxDegree, Environment.ProcessorCount);
            var tasks = new List<Task>();
            // The finally block waits for every task collected in tasks and ignores their errors,
            // so no task is still using the semaphores when they are disposed at the end of the
            // method.
            try
            {
            var plainFiltered = new List<KeyValuePair<string, (long ModifiedDate, long Size)>>();
            var asrCandidates = new List<KeyValuePair<string, (long ModifiedDate, long Size)>>();
            var asrEnabled = _currentAsrSettings.IsEnabled && App.CurrentLimits.AsrAllowedInIndex;
            foreach (var kvp in ctx.SystemFiles)
            {
                // Keys containing "||" are archive entries and are handled in the archive stage
                // below.
                if (kvp.Key.Contains("||")) continue;

                var ext = Path.GetExtension(kvp.Key).ToLowerInvariant();
                // A file is an ASR candidate only when ASR is enabled and licensed, its extension
                // is allowed, and it is at most 2 GiB (2,147,483,648 bytes). Everything else goes
                // to the plain list.
                if (asrEnabled
                    && IsAsrCandidateExtension(ext) && FeatureExtAllowed(_currentAsrSettings.Extensions, ext) && kvp.Value.Size <= 2L * 1024 * 1024 * 1024)
                    asrCandidates.Add(kvp);
                else
                    plainFiltered.Add(kvp);
            }

            // Both lists are sorted by path, ignoring case, so files are processed in path order.
            plainFiltered.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            asrCandidates.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

            // Both groups run at the same time, each under its own semaphore, and both receive the
            // shared tasks list.
            await Task.WhenAll(
                ProcessFilesMetadataIndexingAsync(plainFiltered, sem, ctx, ocrSettings, tasks, token),
                ProcessFilesMetadataIndexingAsync(asrCandidates, asrGate, ctx, ocrSettings, tasks, token)).ConfigureAwait(false);

            // Archive entries are grouped by the text before the first "||", so each archive
            // becomes one unit of work.
            var archiveGroups = ctx.SystemFiles.Keys
                .Where(k => k.Contains("||"))
                .GroupBy(k => k.Split(new[] { "||" }, StringSplitOptions.None)[0], StringComparer.OrdinalIgnoreCase);

            foreach (var group in archiveGroups)
            {
                token.ThrowIfCancellationRequested();
                // Waits happen in a fixed order: RAM throttling, then _archiveLock, then sem. If
                // the sem wait is cancelled, _archiveLock is released before rethrowing so it is
                // not left held.
                await ThrottleIfRamCriticalAsync(token).ConfigureAwait(false);
                await _archiveLock.WaitAsync(token).ConfigureAwait(false);
                try { await sem.WaitAsync(token).ConfigureAwait(false); } catch { _archiveLock.Release(); throw; }

                var archivePath = group.Key;
                var keys = group.ToList();
                // The task starts with CancellationToken.None so its finally always runs and
                // releases both locks. The real token is passed to ProcessArchiveTask instead.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        await ProcessArchiveTask(archivePath, keys, ctx, token).ConfigureAwait(false);
                    }
                    finally
                    {
                        _archiveLock.Release();
                        sem.Release();
                        // Every entry of the archive is counted as processed under ctx.Lock,
                        // whether or not processing succeeded.
                        lock (ctx.Lock)
                        {
                            ctx.ProcessedFiles += keys.Count;
                            ReportProgress(ctx, RelevanceConfigHelper.GetSystemFileName(archivePath) + " (Arşiv)");
                        }
                    }
                }, CancellationToken.None));
            }
            }
            finally
            {
                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            }
        }
    }
}
