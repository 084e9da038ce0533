/*
 * Computes a summary of a sharded Lucene index and narrows its settings (source roots, excluded
 * folders, extensions, OCR and ASR) while removing records that no longer fit. BuildOverview scans
 * every published part in parallel and sorts each record's path with DescribeRecord into per-type,
 * per-archive and per-folder tallies. ApplyIndexReductionAsync holds an update lease and writes a
 * journal with the previous and target settings before saving the new manifest. It then reduces
 * each part in id order, recording finished parts in the journal so a later call with a null plan
 * resumes. Classify and StripFeatureText decide, from the rules BuildRules derives from that
 * journal, whether a record is deleted, stripped of OCR/ASR text or kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Extraction;
using Odak.Indexing.Sharding;
using Odak.Models;

namespace Odak.Indexing;

public partial class LuceneIndexService : IIndexService, IDisposable
{
        /// <summary>
        /// Unsharded indexes get only their stored metadata and a blocker message and are not
        /// scanned; sharded ones are read part by part.
        /// </summary>
        private Odak.Models.IndexOverview BuildOverview(string indexPath, System.Threading.CancellationToken token) {
            if (!Odak.Indexing.Sharding.ShardLayout.IsShardedIndex(indexPath)) {
                var legacyMeta = GetIndexMetadata(indexPath);
                return new Odak.Models.IndexOverview {
                    IndexPath = indexPath,
                    IsSharded = false,
                    SourcePaths = legacyMeta?.SourcePaths ?? new System.Collections.Generic.List<string>(),
                    Extensions = legacyMeta?.Extensions ?? new System.Collections.Generic.List<string>(),
                    OcrSettings = legacyMeta?.OcrSettings ?? new Odak.Models.OcrSettings(),
                    AsrSettings = legacyMeta?.AsrSettings ?? new Odak.Models.AsrSettings(),
                    CreatedLocal = legacyMeta?.CreationDate,
                    LastUpdateLocal = legacyMeta?.LastUpdateDate,
                    Blocker = Odak.Localization.Loc.T("IndexSettings_LegacyNotSupported")
                };
            }
            // Roots and settings come from the manifest, but records are counted only from the
            // parts FindPublishedParts returns.
            var manifest = Odak.Indexing.Sharding.ShardManifestStore.Load(indexPath);
            var parts = Odak.Indexing.Sharding.ShardLayout.FindPublishedParts(indexPath);
            var roots = manifest.SourcePaths.ToList();
            // Concurrent dictionaries because up to four parts update these maps at once; keys
            // compare case-insensitively, so "A.PDF" and "a.pdf" paths share a folder count.
            var byType = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var byArchive = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var folders = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            // Maps a folder to the set of its direct subfolders that hold records; the byte value
            // is unused and the inner dictionary acts as a concurrent set.
            var children = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>>(System.StringComparer.OrdinalIgnoreCase);
            // These counters are changed only through Interlocked from the parallel body.
            int files = 0, entries = 0;
            long sourceBytes = 0, indexBytes = 0;
            System.DateTime? lastUpdate = null;
            // A nullable DateTime cannot be updated with Interlocked, so the newest part write
            // time is compared and stored under this lock.
            var lastLock = new object();

            // At most four parts are read at once; cancelling the token stops scheduling and also
            // surfaces from the per-document check below.
            System.Threading.Tasks.Parallel.ForEach(parts.Values, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, part => {
                long partBytes = 0;
                try {
                    // EnumerateFiles is not recursive, so only files directly in the part folder
                    // count toward IndexBytes; an I/O error is swallowed and leaves the sum and
                    // the write time partial.
                    foreach (var f in new System.IO.DirectoryInfo(part.Path).EnumerateFiles()) partBytes += f.Length;
                    var writeTime = System.IO.Directory.GetLastWriteTime(part.Path);
                    lock (lastLock) { if (lastUpdate == null || writeTime > lastUpdate) lastUpdate = writeTime; }
                } catch { }
                // Added even when the try block failed part-way, so IndexBytes can include a
                // partial sum for that part.
                System.Threading.Interlocked.Add(ref indexBytes, partBytes);

                using var fsDir = OpenIndexDirectory(part.Path);
                // A part folder without a Lucene index adds its bytes but no records.
                if (!DirectoryReader.IndexExists(fsDir)) return;
                using var reader = DirectoryReader.Open(fsDir);
                var refBuf = new BytesRef();
                // Each segment is read separately and its doc ids run from zero to its MaxDoc.
                foreach (var leaf in reader.Leaves) {
                    var ar = leaf.AtomicReader;
                    // A null LiveDocs means the segment has no deletions; otherwise deleted
                    // documents are skipped.
                    var live = ar.LiveDocs;
                    var pathDv = ar.GetBinaryDocValues("path_exact");
                    // Tells which documents actually carry the path_exact doc value, so the binary
                    // value is read only for those.
                    var pathField = ar.GetDocsWithField("path_exact");
                    var sizeDv = ar.GetNumericDocValues("size");
                    // Stored fields pahalı (sıkıştırma çözme); doc values tercih edilir.
                    // path_exact doc value'su olmayan belgelerde stored alana düş.
                    for (int doc = 0; doc < ar.MaxDoc; doc++) {
                        // Cancellation is checked when the doc id is a multiple of 1024 (0, 1024,
                        // 2048, ...), keeping the check cheap inside the tight loop.
                        if ((doc & 1023) == 0) token.ThrowIfCancellationRequested();
                        if (live != null && !live.Get(doc)) continue;
                        string path;
                        long size = 0;
                        // Fast path: path and size both come from doc values.
                        if (pathDv != null && pathField != null && pathField.Get(doc)) {
                            pathDv.Get(doc, refBuf);
                            path = refBuf.Utf8ToString();
                            // A missing size doc value counts as 0.
                            size = sizeDv != null ? sizeDv.Get(doc) : 0;
                        }
                        else {
                            // Stored-field fallback reads no size, so such records add 0 to
                            // SourceBytes.
                            path = ar.Document(doc).Get("path_exact");
                        }
                        // Documents with no path are left out of every count.
                        if (string.IsNullOrEmpty(path)) continue;
                        var info = DescribeRecord(path);
                        // Every record counts toward its type, whether a plain file or an archive
                        // entry.
                        byType.AddOrUpdate(info.TypeKey, 1, (_, v) => v + 1);
                        // Archive entries are counted separately by container extension and never
                        // add to SourceBytes; only plain files add their size.
                        if (info.IsEntry) {
                            System.Threading.Interlocked.Increment(ref entries);
                            byArchive.AddOrUpdate(info.ContainerExt, 1, (_, v) => v + 1);
                        } else {
                            System.Threading.Interlocked.Increment(ref files);
                            System.Threading.Interlocked.Add(ref sourceBytes, size);
                        }
                        // Folder counts use the outer path, so an archive entry counts in the
                        // folder of its archive.
                        AddFolderCounts(info.Outer, roots, folders, children);
                    }
                }
            });

            // PartCount comes from the manifest's shard list, not from the number of parts
            // scanned; the concurrent maps are copied into ordinary case-insensitive dictionaries
            // and child folder lists are sorted by current culture.
            return new Odak.Models.IndexOverview {
                IndexPath = indexPath,
                IsSharded = true,
                SourcePaths = roots,
                ExcludedPaths = manifest.ExcludedPaths.ToList(),
                Extensions = manifest.Extensions.ToList(),
                OcrSettings = manifest.OcrSettings.Clone(),
                AsrSettings = (manifest.AsrSettings ?? new Odak.Models.AsrSettings()).Clone(),
                PartCount = manifest.Shards.Count,
                IndexBytes = indexBytes,
                FileCount = files,
                ArchiveEntryCount = entries,
                SourceBytes = sourceBytes,
                CreatedLocal = manifest.CreatedAtUtc.ToLocalTime(),
                LastUpdateLocal = lastUpdate,
                RecordsByType = new System.Collections.Generic.Dictionary<string, int>(byType, System.StringComparer.OrdinalIgnoreCase),
                ArchiveEntriesByType = new System.Collections.Generic.Dictionary<string, int>(byArchive, System.StringComparer.OrdinalIgnoreCase),
                FolderCounts = new System.Collections.Generic.Dictionary<string, int>(folders, System.StringComparer.OrdinalIgnoreCase),
                FolderChildren = children.ToDictionary(kv => kv.Key, kv => kv.Value.Keys.OrderBy(k => k, System.StringComparer.CurrentCultureIgnoreCase).ToList(), System.StringComparer.OrdinalIgnoreCase),
                HasPendingReduction = HasPendingReduction(indexPath),
                Blocker = GetReductionBlocker(indexPath)
            };
        }

        /// <summary>
        /// "||" separates an archive path from the entry inside it. For "C:\a\x.zip||dir\doc.PDF":
        /// outer "C:\a\x.zip", entry true, extension ".pdf", container ".zip". With nesting,
        /// "a.zip||b.rar||c.docx" takes ".docx" from after the last "||" and ".zip" from the outer
        /// path.
        /// </summary>
        private static RecordInfo DescribeRecord(string path) {
            var sep = path.IndexOf("||", System.StringComparison.Ordinal);
            bool isEntry = sep >= 0;
            var outer = isEntry ? path.Substring(0, sep) : path;
            var ext = SafeExtension(isEntry ? path.Substring(path.LastIndexOf("||", System.StringComparison.Ordinal) + 2) : path);
            var containerExt = isEntry ? SafeExtension(outer) : string.Empty;
            return new RecordInfo(outer, isEntry, ext, Odak.Indexing.Extraction.FileProcessor.SelectionKey(ext), containerExt);
        }

        /// <summary>
        /// Lower-cases the extension so it matches the lowercase keys used by Classify; any
        /// exception yields an empty extension.
        /// </summary>
        private static string SafeExtension(string path) {
            try { return System.IO.Path.GetExtension(path).ToLowerInvariant(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Counts a record once for its owning root and once for every folder between that root and
        /// the record's directory, and links each such folder to its parent. Example: roots
        /// "C:\Docs" and "C:\Docs\Sub", outer "C:\Docs\Sub\A\f.txt": owner "C:\Docs\Sub"; counts go
        /// to "C:\Docs\Sub" and "C:\Docs\Sub\A"; children of "C:\Docs\Sub" gain "C:\Docs\Sub\A".
        /// </summary>
        private static void AddFolderCounts(string outer, System.Collections.Generic.List<string> roots,
            System.Collections.Concurrent.ConcurrentDictionary<string, int> folders,
            System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>> children) {
            // Sahiplik belgeyi kapsayan en derin köke göre. Alt klasör
            // kök olarak tanımlıysa sayı yalnız onda tutulur — üst klasörde tekrar
            // sayılırsa dosyalar REKÜRSİF, doğrudan bırakılanlardan fazla görünür.
            string owner = null;
            foreach (var r in roots) {
                // Trailing separators are removed so "C:\Docs\" and "C:\Docs" compare alike and
                // the length test picks the deepest root.
                var norm = System.IO.Path.TrimEndingDirectorySeparator(r);
                if (IsSameOrUnder(outer, norm) && (owner == null || norm.Length > owner.Length)) owner = norm;
            }
            // Records outside every root add nothing to folder counts.
            if (owner == null) return;

            folders.AddOrUpdate(owner, 1, (_, v) => v + 1);
            // When the outer path equals the root itself, only the root is counted.
            if (outer.Equals(owner, System.StringComparison.OrdinalIgnoreCase)) return;
            string current;
            // If the directory name cannot be computed, the root keeps its count and no subfolders
            // are touched.
            try { current = System.IO.Path.GetDirectoryName(outer); } catch { return; }
            string childKey = null;
            // Walks up until reaching the owner root, which was already counted above and is not
            // counted twice.
            while (!string.IsNullOrEmpty(current) && current.Length > owner.Length && IsSameOrUnder(current, owner)) {
                folders.AddOrUpdate(current, 1, (_, v) => v + 1);
                // The folder seen on the previous step becomes a child of this one; set semantics
                // keep repeated links single.
                if (childKey != null) children.GetOrAdd(current, _ => new ConcurrentDictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase))[childKey] = 0;
                childKey = current;
                try { current = System.IO.Path.GetDirectoryName(current); } catch { break; }
            }
            // Links the topmost subfolder below the root to the root, completing the chain.
            if (childKey != null) children.GetOrAdd(owner, _ => new ConcurrentDictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase))[childKey] = 0;
        }

        /// <summary>
        /// Rules come from the journal, not the live manifest, so a resumed run compares the same
        /// previous and target settings as the first run; roots are trimmed like in
        /// AddFolderCounts.
        /// </summary>
        private ReductionRules BuildRules(Odak.Models.IndexReductionJournal j) {
            var o = j.Previous;
            var n = j.Target;
            return new ReductionRules {
                Old = o,
                New = n,
                OldRoots = o.SourcePaths.Select(System.IO.Path.TrimEndingDirectorySeparator).ToArray(),
                NewRoots = n.SourcePaths.Select(System.IO.Path.TrimEndingDirectorySeparator).ToArray(),
                OldExcluded = BuildExcludedPrefixes(o.ExcludedPaths),
                NewExcluded = BuildExcludedPrefixes(n.ExcludedPaths),
                OldExt = new System.Collections.Generic.HashSet<string>(o.Extensions, System.StringComparer.OrdinalIgnoreCase),
                NewExt = new System.Collections.Generic.HashSet<string>(n.Extensions, System.StringComparer.OrdinalIgnoreCase),
                OldArchive = BuildArchiveExtSet(o.OcrSettings),
                NewArchive = BuildArchiveExtSet(n.OcrSettings)
            };
        }

        /// <summary>
        /// A path is covered when it is under at least one root and its directory prefix starts
        /// with no excluded prefix; a null exclusion array means nothing is excluded.
        /// </summary>
        private static bool Covered(string outer, string[] roots, string[] excluded) {
            bool under = false;
            foreach (var r in roots) {
                if (IsSameOrUnder(outer, r)) { under = true; break; }
            }
            if (!under) return false;
            if (excluded == null) return true;
            var dir = ToDirPrefix(outer);
            foreach (var ex in excluded) {
                // Prefix match is case-insensitive and done on ToDirPrefix(outer), not on the raw
                // path.
                if (dir.StartsWith(ex, System.StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// OCR applies only when enabled, the extension is an OCR candidate, and the feature's own
        /// extension list allows it.
        /// </summary>
        private static bool OcrAllowed(Odak.Models.OcrSettings s, string rawExt)
            => s.IsEnabled && IsOcrCandidateExtension(rawExt) && FeatureExtAllowed(s.Extensions, rawExt);

        /// <summary>
        /// Same three-part test as OcrAllowed, using the ASR candidate set.
        /// </summary>
        private static bool AsrAllowed(Odak.Models.AsrSettings s, string rawExt)
            => s.IsEnabled && AsrCandidateExtensions.Contains(rawExt) && FeatureExtAllowed(s.Extensions, rawExt);

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so deletion always takes
        /// precedence over stripping. Example: a ".pdf" inside a ".zip" whose selection key was
        /// dropped from the extensions is deleted at the container check even if OCR was also
        /// turned off.
        /// </summary>
        private static RecordAction Classify(string path, ReductionRules r) {
            var info = DescribeRecord(path);
            // Only records covered by the old settings and not by the new ones are deleted;
            // records outside the old coverage are not deleted here.
            if (Covered(info.Outer, r.OldRoots, r.OldExcluded) && !Covered(info.Outer, r.NewRoots, r.NewExcluded)) return RecordAction.Delete;
            // The record's own type was in the old extension list and is missing from the new one.
            if (r.OldExt.Contains(info.TypeKey) && !r.NewExt.Contains(info.TypeKey)) return RecordAction.Delete;
            if (info.IsEntry) {
                // An entry also goes when its archive's type was dropped from the extension list.
                var archiveKey = Odak.Indexing.Extraction.FileProcessor.SelectionKey(info.ContainerExt);
                if (r.OldExt.Contains(archiveKey) && !r.NewExt.Contains(archiveKey)) return RecordAction.Delete;
                // If the old settings had an archive set and the new ones have none, every archive
                // entry is deleted.
                if (r.OldArchive != null && r.NewArchive == null) return RecordAction.Delete;
                // NewArchive is non-null here, because the null case returned just above.
                if (r.OldArchive != null && r.OldArchive.Contains(info.ContainerExt) && !r.NewArchive.Contains(info.ContainerExt))
                    return RecordAction.Delete;
            }
            // Applies to archive entries too, unlike the EYP and ASR checks that follow.
            if (OcrAllowed(r.Old.OcrSettings, info.RawExt) && !OcrAllowed(r.New.OcrSettings, info.RawExt)) return RecordAction.StripOcr;
            // Doğrudan EYP: OCR içerik indekslemesi kapatılınca OCR metni temizlenmeli.
            if (!info.IsEntry && info.RawExt == ".eyp"
                && r.Old.OcrSettings.IsEnabled && r.Old.OcrSettings.IndexContent
                && (!r.New.OcrSettings.IsEnabled || !r.New.OcrSettings.IndexContent)) return RecordAction.StripEypOcr;
            // ASR text is stripped only from plain files, never from archive entries.
            if (!info.IsEntry && AsrAllowed(r.Old.AsrSettings, info.RawExt) && !AsrAllowed(r.New.AsrSettings, info.RawExt)) return RecordAction.StripAsr;
            return RecordAction.Keep;
        }

        /// <summary>Kapatılan özelliğe ait metni gövdeden ayırır.
        /// null = dokunma.</summary>
        private static string StripFeatureText(string content, RecordAction action, string rawExt) {
            if (action == RecordAction.StripOcr || action == RecordAction.StripEypOcr) {
                var last = content.LastIndexOf('\u000B');
                return last >= 0 ? content.Substring(0, last) : null;
            }
            if (action == RecordAction.StripAsr) {
                // Text from the ASR marker onward is removed; the part before it is kept.
                var idx = content.IndexOf(AsrSectionMarker, System.StringComparison.Ordinal);
                if (idx >= 0) return content.Substring(0, idx);
                // Ayrılmamışsa tüm gövde ses/video metniydi (ham indekslenmiş medya):
                // tamamen ASR'a aitti, yetim metni silinir. Ayrıştırıcısı olan tür ise
                // başka metin de olabilir — dokunma.
                if (content.Length > 0 && !Odak.Indexing.Extraction.FileProcessor.HasContentExtractor(rawExt))
                    return string.Empty;
                return null;
            }
            return null;
        }

        // ---------- REDÜKSİYON YÖNETİCİSİ ----------

        public async Task<Odak.Models.IndexReductionResult> ApplyIndexReductionAsync(string indexPath, Odak.Models.IndexReductionPlan plan, System.IProgress<Odak.Models.ProgressReportModel> progress, System.Threading.CancellationToken token) {
            // Legacy indexes cannot be reduced; the call throws before any lease is taken.
            if (!Odak.Indexing.Sharding.ShardLayout.IsShardedIndex(indexPath))
                throw new System.NotSupportedException(Odak.Localization.Loc.T("IndexSettings_LegacyNotSupported"));
            var result = new Odak.Models.IndexReductionResult();
            // The work runs synchronously on a pool thread; the token passed to Task.Run only
            // prevents a start, so cancellation afterwards relies on the checks inside.
            await System.Threading.Tasks.Task.Run(() => {
                // A null lease means another process already holds the update lease.
                using var lease = Odak.Indexing.Sharding.ShardLeaseManager.TryAcquire(indexPath, "update", "update", _logger)
                    ?? throw new Odak.Indexing.IndexBusyException(Odak.Localization.Loc.T("Lucene_UpdatingElsewhere"));
                // A running rebuild ("plan" lease) also blocks the change.
                if (Odak.Indexing.Sharding.ShardLeaseManager.IsLeaseActive(indexPath, "plan"))
                    throw new Odak.Indexing.IndexBusyException(Odak.Localization.Loc.T("Lucene_RebuildingElsewhere"));
                EnsureNoOtherActiveLeases(indexPath, lease);
                var manifest = Odak.Indexing.Sharding.ShardManifestStore.Load(indexPath);
                var journal = ReadJournal(indexPath);
                // A non-null plan starts a new reduction; a null plan resumes an unfinished
                // journal.
                if (plan != null) {
                    // An unfinished journal must be completed with a null plan before a new plan
                    // is accepted.
                    if (journal != null)
                        throw new System.InvalidOperationException(Odak.Localization.Loc.T("IndexSettings_PendingFirst"));
                    var pending = Odak.Indexing.Sharding.ShardLayout.FindPendingParts(indexPath, manifest).Count;
                    // Pending or partial parts block the change; Max(1, pending) keeps the message
                    // count at least 1 when only partial parts exist.
                    if (pending > 0 || Odak.Indexing.Sharding.ShardLayout.FindPartialParts(indexPath).Count > 0)
                        throw new System.InvalidOperationException(Odak.Localization.Loc.F("Lucene_PendingWorkBeforeSettingsFormat", System.Math.Max(1, pending)));
                    ValidatePlan(manifest, plan);
                    // The journal is written before the manifest is changed, so after a crash the
                    // previous settings remain known and the run can resume.
                    journal = new Odak.Models.IndexReductionJournal { Previous = SnapshotOf(manifest), Target = plan };
                    WriteJournal(indexPath, journal);
                    manifest.SourcePaths = plan.SourcePaths.ToList();
                    manifest.ExcludedPaths = plan.ExcludedPaths.ToList();
                    manifest.Extensions = plan.Extensions.ToList();
                    manifest.OcrSettings = plan.OcrSettings.Clone();
                    manifest.AsrSettings = plan.AsrSettings.Clone();
                    // Format version is capped at 3 but never below what the manifest requires:
                    // current 5, required 2 gives 3; current 1, required 2 gives 2.
                    manifest.FormatVersion = System.Math.Max(manifest.RequiredFormatVersion(), System.Math.Min(manifest.FormatVersion, 3));
                    Odak.Indexing.Sharding.ShardManifestStore.Save(indexPath, manifest);
                    _logger.LogInformation("İndeks ayarları daraltılıyor: {Path} kaynak {OldS}→{NewS}, hariç {Ex}, tür {OldE}→{NewE}",
                        indexPath, journal.Previous.SourcePaths.Count, plan.SourcePaths.Count, plan.ExcludedPaths.Count, journal.Previous.Extensions.Count, plan.Extensions.Count);
                }
                else {
                    // No plan and no journal means nothing to do, and the result stays all zero.
                    if (journal == null) return; // hiçbir iş yok
                    _logger.LogInformation("Yarım kalan indeks ayarı değişikliği tamamlanıyor ({Done} parça bitmiş): {Path}", journal.CompletedParts.Count, indexPath);
                }
                var rules = BuildRules(journal);
                // Commit data written into reduced parts reflects the target settings.
                var commitData = BuildCommitData(journal.Target.SourcePaths, journal.Target.Extensions, null, journal.Target.OcrSettings, null, 0);
                using var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, true);
                // Parts are processed in ascending id so progress and resumption follow a fixed
                // order.
                var parts = Odak.Indexing.Sharding.ShardLayout.FindPublishedParts(indexPath)
                    .OrderBy(kv => kv.Key).ToList();
                var done = new System.Collections.Generic.HashSet<int>(journal.CompletedParts);
                // Progress numbering continues after parts an earlier run already finished; result
                // counts cover only this run.
                int current = done.Count;
                foreach (var (partId, part) in parts) {
                    if (done.Contains(partId)) continue;
                    token.ThrowIfCancellationRequested();
                    // Ownership is checked before each part, so a lost lease stops the run between
                    // parts rather than mid-part.
                    if (lease.IsLost || !lease.VerifyOwnership())
                        throw new Odak.Indexing.IndexBusyException(Odak.Localization.Loc.T("Lucene_UpdatingElsewhere"));
                    current++;
                    // Current is the number of parts finished before this one, so the bar fills
                    // after the part completes.
                    progress?.Report(new Odak.Models.ProgressReportModel { Message = Odak.Localization.Loc.F("IndexSettings_ProgressPartFormat", current, parts.Count, Odak.Indexing.Sharding.ShardLayout.PartName(partId)), Current = current - 1, Total = parts.Count });
                    var (deleted, stripped) = ReducePart(part.Path, partId, rules, analyzer, commitData, token);
                    result.DeletedRecords += deleted;
                    result.StrippedRecords += stripped;
                    result.PartsProcessed++;
                    journal.CompletedParts.Add(partId);
                    // The journal is saved after each part, so a restart skips it.
                    WriteJournal(indexPath, journal);
                    TouchChangeStamp(indexPath);
                }
                // If deletion fails the journal remains; a later call with a null plan finds every
                // part completed, reduces nothing and tries again.
                try { System.IO.File.Delete(JournalPath(indexPath)); }
                catch (System.Exception ex) { _logger.LogWarning(ex, "İş kaydı silinemedi: {Path}", indexPath); }
                InvalidateSearcherCache(indexPath);
                TouchChangeStamp(indexPath);
                // Total is at least 1 so an index without parts still reports a complete bar.
                progress?.Report(new Odak.Models.ProgressReportModel { Message = Odak.Localization.Loc.T("IndexSettings_ProgressDone"), Current = parts.Count, Total = System.Math.Max(1, parts.Count) });
                _logger.LogInformation("İndeks ayarı değişikliği tamamlandı: {Deleted} kayıt silindi, {Stripped} kaydın OCR/ASR metni kaldırıldı, {Parts} parça. {Path}", result.DeletedRecords, result.StrippedRecords, result.PartsProcessed, indexPath);
            }, token).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Copies the manifest settings into the journal; a null ASR setting is stored as a default
        /// instance.
        /// </summary>
        private static Odak.Models.IndexReductionPlan SnapshotOf(Odak.Models.ShardManifest m)
            => new Odak.Models.IndexReductionPlan {
                SourcePaths = m.SourcePaths.ToList(),
                ExcludedPaths = m.ExcludedPaths.ToList(),
                Extensions = m.Extensions.ToList(),
                OcrSettings = m.OcrSettings.Clone(),
                AsrSettings = (m.AsrSettings ?? new Odak.Models.AsrSettings()).Clone()
            };

        /// <summary>
        /// A plan may only narrow: every root and extension must already exist in the manifest
        /// (exact case-insensitive match, so a trailing separator makes a root count as new), at
        /// least one of each must remain, and every excluded folder must sit strictly below a plan
        /// root.
        /// </summary>
        private static void ValidatePlan(Odak.Models.ShardManifest m, Odak.Models.IndexReductionPlan plan) {
            if (plan.SourcePaths.Count == 0) throw new System.InvalidOperationException(Odak.Localization.Loc.T("IndexSettings_AtLeastOneSource"));
            var oldRoots = new System.Collections.Generic.HashSet<string>(m.SourcePaths, System.StringComparer.OrdinalIgnoreCase);
            if (plan.SourcePaths.Any(p => !oldRoots.Contains(p))) throw new System.InvalidOperationException("Plan yeni kaynak klasör içeremez.");
            var oldExt = new System.Collections.Generic.HashSet<string>(m.Extensions, System.StringComparer.OrdinalIgnoreCase);
            if (plan.Extensions.Any(e => !oldExt.Contains(e))) throw new System.InvalidOperationException("Plan yeni dosya türü içeremez.");
            if (plan.Extensions.Count == 0) throw new System.InvalidOperationException(Odak.Localization.Loc.T("IndexSettings_AtLeastOneType"));
            foreach (var ex in plan.ExcludedPaths) {
                // An excluded path equal to a root after trimming fails, since excluding a whole
                // root is not allowed.
                if (!plan.SourcePaths.Any(r => IsSameOrUnder(ex, System.IO.Path.TrimEndingDirectorySeparator(r)) && !ex.Equals(System.IO.Path.TrimEndingDirectorySeparator(r), System.StringComparison.OrdinalIgnoreCase)))
                    throw new System.InvalidOperationException("Hariç tutulan klasör bir kaynak klasörün altında olmalı: " + ex);
            }
        }
}
