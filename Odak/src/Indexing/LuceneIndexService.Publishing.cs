/*
 * Manages a shard-based Lucene index kept in a folder that several machines may share. Unfinished
 * shard work is published under a timestamped partial name, and another run can adopt it again if
 * its signature matches. Finished shards are moved or copied into their final folder. Both publish
 * paths copy into a machine-named temporary folder and then rename it, so other readers never see
 * a half-written folder. Helpers clear leftover folders, reset the whole index folder, check
 * leases, and work out which shards and keys a set of scope paths can touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;
using Odak.Indexing.Sharding;
using Odak.Models;

namespace Odak.Indexing;

public partial class LuceneIndexService : IIndexService, IDisposable
{
    // Süren/çökmüş parçaların yarım hâli: paylaşılan dizinde, en ileri sürüm seçilir.
    private void TryAdoptSharedPartial(string indexPath, int shardId, string workDir, string signature)
    {
        try
        {
            // Any I/O failure in this lookup, the copy or the delete is logged as a warning, and
            // indexing goes on with whatever workDir holds.
            var found = ShardLayout.FindPartialParts(indexPath);
            if (!found.TryGetValue(shardId, out (long Stamp, string Dir) p)) return;
            string savedSig = Path.Combine(p.Dir, ShardLayout.ResumeFileName);
            // A partial is adopted only if its saved signature is byte-for-byte equal, so work
            // built with different settings is never resumed.
            if (!File.Exists(savedSig) ||
                !string.Equals(File.ReadAllText(savedSig), signature, StringComparison.Ordinal))
                return;
            // Returns if the stamp read for workDir is at least as new as the shared one, so a
            // newer local copy is never overwritten.
            if (ReadSavedStamp(workDir, signature) >= p.Stamp) return;
            if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
            CopyDirectory(p.Dir, workDir);
            _logger.LogInformation("Yarım parça devralındı: {Part} ({Source})", ShardLayout.PartName(shardId), p.Dir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yarım parça devralınamadı: {Part}", ShardLayout.PartName(shardId));
        }
    }

    // Yarım parçayı zaman damgalı bir dizine kopyalayarak paylaşılan dizinde yayınlar;
    // aynı parçanın eski yarım kopyaları silinir.
    private void PublishPartial(string indexPath, int shardId, string workDir, bool network)
    {
        try
        {
            // Kaydtarihi önce yazılır: kopyalama bu dosyayla birlikte girer.
            long stamp = DateTime.UtcNow.Ticks;
            // The stamp is written before the copy, so the published folder carries the same value
            // that `TryAdoptSharedPartial` later compares against.
            File.WriteAllText(Path.Combine(workDir, "odak.saved"), stamp.ToString(CultureInfo.InvariantCulture));
            string dest = Path.Combine(ShardLayout.PartsDir(indexPath),
                ShardLayout.PartName(shardId) + ".partial-" + stamp.ToString(CultureInfo.InvariantCulture));
            // The machine name keeps concurrent publishers out of each other's temporary folder.
            // The rename below then makes the complete copy appear under the `.partial-<ticks>`
            // name all at once.
            string tmp = dest + "." + Environment.MachineName + ".tmp";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            CopyDirectory(workDir, tmp);
            Directory.Move(tmp, dest);

            // En yeni dizin yerinde kalır, eskileri silinir.
            TouchChangeStamp(indexPath);
            // Runs only after the rename succeeds, so a failed publish never removes the previous
            // partial.
            DeleteOlderPartials(indexPath, shardId, dest);
            // On a network path the local work folder is kept. Otherwise it is deleted, and a
            // failed delete is ignored.
            if (!network)
            {
                try { Directory.Delete(workDir, true); } catch { }
            }
            _logger.LogInformation("Yarım parça kaydedildi ve aramaya açıldı: {Part}", ShardLayout.PartName(shardId));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yarım parça paylaşılamadı: {Part}", ShardLayout.PartName(shardId));
        }
    }

    // Parçanın yarım kopyalarını siler; keepPath verilmişse o dizin korunur.
    private static void DeleteOlderPartials(string indexPath, int shardId, string? keepPath)
    {
        try
        {
            string partsDir = ShardLayout.PartsDir(indexPath);
            if (!Directory.Exists(partsDir)) return;
            foreach (string d in Directory.EnumerateDirectories(partsDir, ShardLayout.PartName(shardId) + ".partial-*"))
            {
                // The comparison ignores case to match the case-insensitive paths of the file
                // system.
                if (keepPath != null && string.Equals(d, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Each folder is deleted on its own, so one locked folder does not stop the rest.
                try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    // Yayımlanmış parçaların geride kalan yerel çalışma, geçici ve yarım kopya dizinlerini temizler.
    private static void CleanupFinishedWorkDirs(string indexPath, ShardManifest manifest)
    {
        try
        {
            var published = ShardLayout.FindPublishedParts(indexPath);
            foreach (var shard in manifest.Shards)
            {
                // Only shards that already have a published part are cleaned up. Unpublished ones
                // keep their work and partials for resuming.
                if (!published.ContainsKey(shard.Id)) continue;
                string localWork = Path.Combine(App.TempFolderPath, "shards", manifest.IndexId,
                    ShardLayout.PartName(shard.Id));
                string vDir = ShardLayout.PartVersionDir(indexPath, shard.Id, 1);
                foreach (string stale in new[] { localWork, vDir + ".tmp" })
                {
                    if (Directory.Exists(stale)) try { Directory.Delete(stale, true); } catch { }
                }
                DeleteOlderPartials(indexPath, shard.Id, null);
            }
        }
        catch { }
    }

    // Ortak commit verisinin kopyasına parça kimliğini ekler.
    private static Dictionary<string, string> ShardCommitData(IndexingContext ctx, int shardId) =>
        new(ctx.CommitUserData ?? new Dictionary<string, string>())
        {
            ["ShardId"] = shardId.ToString(CultureInfo.InvariantCulture)
        };

    // İki uzantı kümesini büyük/küçük harf gözetmeden karşılaştırır.
    private static bool SameExtensions(IEnumerable<string> a, IEnumerable<string> b) =>
        a != null && b != null && new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);

    // Hazır parçayı yayınlar: yerel dizinde doğrudan taşır, ağ yolunda önce geçici
    // dizine kopyalayıp sonra taşır. Hedef zaten varsa false döner.
    private static bool PublishShard(string workDir, string finalDir, bool network)
    {
        // An existing final folder means another publisher got there first. This work is discarded
        // and false tells the caller it was not used.
        if (Directory.Exists(finalDir))
        {
            try { Directory.Delete(workDir, true); } catch { }
            return false;
        }
        if (!network)
        {
            Directory.Move(workDir, finalDir);
            return true;
        }
        string tmp = finalDir + "." + Environment.MachineName + ".tmp";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        // Only top-level files are copied; subfolders of workDir are not carried over.
        foreach (string f in Directory.GetFiles(workDir))
            File.Copy(f, Path.Combine(tmp, Path.GetFileName(f)), true);
        try
        {
            // An IOException while finalDir now exists is treated as losing a race with another
            // machine: both copies are dropped and false is returned. Any other failure
            // propagates.
            Directory.Move(tmp, finalDir);
        }
        catch (IOException) when (Directory.Exists(finalDir))
        {
            try { Directory.Delete(tmp, true); } catch { }
            try { Directory.Delete(workDir, true); } catch { }
            return false;
        }
        try { Directory.Delete(workDir, true); } catch { }
        return true;
    }

    // Dizin klasörünü sıfırlar: parça, kirli ve istatistik alt dizinlerini ve korunan
    // dışındaki kiralamaları siler; indeks varsa boş olarak yeniden oluşturur.
    private void ResetIndexFolder(string indexPath, ShardLease keepLease)
    {
        // Cached searchers and shard search state are dropped first, so no open reader keeps
        // serving the folders deleted below.
        InvalidateSearcherCache(indexPath);
        _shardSearchStates.TryRemove(indexPath, out _);
        TouchChangeStamp(indexPath);
        foreach (string sub in new[] { ShardLayout.PartsDir(indexPath), ShardLayout.DirtyDir(indexPath), ShardLayout.StatsDir(indexPath) })
        {
            if (Directory.Exists(sub)) Directory.Delete(sub, true);
        }
        string leases = ShardLayout.LeasesDir(indexPath);
        if (Directory.Exists(leases))
        {
            foreach (string f in Directory.GetFiles(leases))
            {
                // With a null keepLease every lease file is removed; otherwise only the caller's
                // own file survives.
                if (keepLease == null || !string.Equals(f, keepLease.Path, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        using var dir = OpenIndexDirectory(indexPath);
        // An empty index is written only if one already exists. `OpenMode.CREATE` plus `Commit`
        // replaces all its segments with an empty commit.
        if (!DirectoryReader.IndexExists(dir)) return;
        using var analyzer = new TurkishAnalyzer(LuceneVersion.LUCENE_48, false);
        var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)
        {
            OpenMode = OpenMode.CREATE
        };
        using var writer = new IndexWriter(dir, config);
        writer.Commit();
    }

    private bool CanParticipateInSharedIndex(string indexPath)
    {
        // Local paths always qualify. Network paths need both the licence limit and the user
        // setting for automatic updates.
        if (!ShardPath.IsNetworkPath(indexPath)) return true;
        return App.CurrentLimits.AutoUpdateAllowed && _userSettingsService.Settings.AutoUpdateEnabled;
    }

    private static void EnsureNoOtherActiveLeases(string indexPath, ShardLease own)
    {
        // Leases of kind "watch" do not block. Any other active lease throws with the distinct
        // machine names, compared case-insensitively.
        List<ShardLeaseInfo> others = ShardLeaseManager.GetActiveLeases(indexPath, own.Path)
            .Where(l => l.Kind != "watch")
            .ToList();
        if (others.Count == 0) return;
        string machines = string.Join(", ", others.Select(o => o.Machine).Distinct(StringComparer.OrdinalIgnoreCase));
        throw new IndexBusyException(Localization.Loc.F("Lucene_ProcessingElsewhereFormat", machines));
    }

    // Güncellenen yol indekste başka bir harf düzeniyle saklanmışsa eski hâlini not eder.
    private static void NoteCaseRename(HashSet<string> updates, string storedPath, Dictionary<string, string> renames)
    {
        // Finding a key that differs ordinally only happens if the set's comparer ignores case.
        // For example, update "C:\Docs\a.txt" against stored "C:\docs\a.txt" records
        // renames["C:\Docs\a.txt"] = "C:\docs\a.txt".
        if (updates.Count > 0 && updates.TryGetValue(storedPath, out string? key)
            && !string.Equals(key, storedPath, StringComparison.Ordinal))
            renames[key] = storedPath;
    }

    // Yolun eski harf düzeniyle saklanmış belgesini siler.
    private static void DeleteOldCasing(IndexWriter writer, string path, IReadOnlyDictionary<string, string>? renames)
    {
        // The document is deleted by its exact old path, so the re-added document under the new
        // casing does not leave a duplicate.
        if (renames != null && renames.TryGetValue(path, out string? oldKey))
            writer.DeleteDocuments(new Term("path_exact", oldKey));
    }

    // Yol, kökün kendisi ya da altında mı (büyük/küçük harf yok sayılır).
    private static bool IsSameOrUnder(string path, string root)
    {
        // The separator is trimmed and then re-added for the prefix test. So root "C:\docs\"
        // matches "C:\docs" and "C:\docs\a", but not "C:\docs2\a".
        string r = Path.TrimEndingDirectorySeparator(root);
        return path.Equals(r, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // Parçanın anahtar aralığı verilen dizin altındaki kayıtları içerebilir mi.
    private static bool ShardMayContainDir(ShardRange shard, string dirPrefix)
    {
        StringComparer cmp = ShardPlanner.KeyComparer;
        // A directory prefix at or past the shard's exclusive end key cannot hold keys in that
        // shard. A null EndKey means the last shard, which is open-ended.
        if (shard.EndKey != null && cmp.Compare(dirPrefix, shard.EndKey) >= 0) return false;
        // A prefix before StartKey is still kept when StartKey itself lies inside the directory.
        // For example, StartKey "C:\docs\m" still qualifies for "C:\docs\" because later entries
        // of that folder fall in this shard.
        if (shard.StartKey.Length > 0 && cmp.Compare(dirPrefix, shard.StartKey) < 0
            && !shard.StartKey.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    // Yolların dokunabildiği parçaların kimlik kümesi.
    private static HashSet<int> FindScopePartIds(IReadOnlyList<ShardRange> ordered, IEnumerable<string> scopePaths)
    {
        var ids = new HashSet<int>();
        // With no shards there is nothing to look up, and an empty set is returned.
        if (ordered.Count == 0) return ids;
        foreach (string scopePath in scopePaths)
        {
            // The shard owning the path's own key is always included, whether the path is a file,
            // a folder or deleted.
            ids.Add(ShardPlanner.FindShard(ordered, scopePath).Id);
            // A path that is not an existing file may be a folder, so every shard whose range may
            // hold entries under it is added as well.
            if (!File.Exists(scopePath))
            {
                string dirPrefix = scopePath + Path.DirectorySeparatorChar;
                foreach (ShardRange shard in ordered)
                    if (ShardMayContainDir(shard, dirPrefix)) ids.Add(shard.Id);
            }
        }
        return ids;
    }

    // Anahtarın yol kısmı kapsamdaki bir yola eşitse ya da kapsamdaki bir dizinin altındaysa true döner.
    private static Func<string, bool> BuildScopeFilter(IReadOnlyList<string> scopePaths)
    {
        var exact = new HashSet<string>(scopePaths, StringComparer.OrdinalIgnoreCase);
        // Only paths that are not existing files act as directory prefixes, mirroring
        // `FindScopePartIds`.
        string[] dirPrefixes = scopePaths.Where(p => !File.Exists(p))
            .Select(p => p + Path.DirectorySeparatorChar).ToArray();
        return key =>
        {
            // Only the part before the first "||" is matched. For example, "C:\a\b.txt||3" is
            // tested as "C:\a\b.txt", and a key without "||" is tested whole.
            int sep = key.IndexOf("||", StringComparison.Ordinal);
            string path = sep >= 0 ? key.Substring(0, sep) : key;
            if (exact.Contains(path)) return true;
            foreach (string p in dirPrefixes)
                if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        };
    }
}
