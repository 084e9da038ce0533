/*
 * Maps a sharded index directory to the paths of its manifest, parts, leases, dirty records and
 * stats, and scans the parts directory to classify part directories by their names. Published
 * parts are directories named like part-00007.v12, and partial ones carry a ".partial-" stamp plus
 * a resume file. Empty marker files named like part-00007.rev3 record the settings revision each
 * part was built with. FindPendingParts and FindCompletedParts combine the published scan with the
 * manifest's SettingsRevision to decide which parts still need work, and FindSearchableParts adds
 * partial directories for parts that are not yet published. Published-part scans are cached per
 * index path, keyed on the parts directory's last write time, and every caller receives its own
 * copy of the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Odak.Models;

namespace Odak.Indexing.Sharding;

    /// <summary>Parçalı indeks dizinindeki plan, parça ve kira dosyalarının yerleşimi.</summary>
    public static class ShardLayout
    {
        /// <summary>Plan dosyasının adı.</summary>
        public const string ManifestFileName = "manifest.json";
        /// <summary>Parça dizinlerinin kök dizini.</summary>
        public const string PartsDirName = "parts";
        /// <summary>Kira dosyalarının dizini.</summary>
        public const string LeasesDirName = "leases";
        /// <summary>Kirli kayıtların dizini.</summary>
        public const string DirtyDirName = "dirty";
        /// <summary>İstatistik dizini.</summary>
        public const string StatsDirName = "stats";
        /// <summary>Henüz tamamlanmamış dizinlerin eki.</summary>
        public const string TempSuffix = ".tmp";
        /// <summary>Yarım kalmış parça dizinlerinin işareti.</summary>
        public const string PartialMarker = ".partial-";
        /// <summary>Yarım kalmış parçanın devam dosyası.</summary>
        public const string ResumeFileName = "odak.resume";
        /// <summary>Kayıt damgası dosyası.</summary>
        public const string SavedStampFileName = "odak.saved";

        /// <summary>Parçanın ayar sürümünü taşıyan işaret dosyası eki.</summary>
        public const string RevisionMarker = ".rev";

        /// <summary>İstatistik dizininin yolu.</summary>
        public static string StatsDir(string indexPath) => Path.Combine(indexPath, StatsDirName);

        /// <summary>Plan dosyasının yolu.</summary>
        public static string ManifestPath(string indexPath) => Path.Combine(indexPath, ManifestFileName);

        /// <summary>Parça dizinlerinin kök yolu.</summary>
        public static string PartsDir(string indexPath) => Path.Combine(indexPath, PartsDirName);

        /// <summary>Kira dizininin yolu.</summary>
        public static string LeasesDir(string indexPath) => Path.Combine(indexPath, LeasesDirName);

        /// <summary>Kirli kayıtlar dizininin yolu.</summary>
        public static string DirtyDir(string indexPath) => Path.Combine(indexPath, DirtyDirName);

        /// <summary>Parçanın adı, örn. part-00001.</summary>
        public static string PartName(int id) => $"part-{id:D5}";

        /// <summary>Parçanın belirli bir sürümünün dizini.</summary>
        public static string PartVersionDir(string indexPath, int id, int version)
            => Path.Combine(PartsDir(indexPath), $"{PartName(id)}.v{version}");

        /// <summary>Dizin parçalı bir indeks mi (plan dosyası var mı)?</summary>
        public static bool IsShardedIndex(string indexPath)
        {
            // Any exception while building the path or probing for the file is reported as "not
            // sharded" rather than propagated.
            try { return File.Exists(ManifestPath(indexPath)); }
            catch { return false; }
        }

        /// <summary>Parçalı indeksin planı okunamıyor ya da bekleyen parçası varsa true.</summary>
        public static bool IsIncompleteShardedIndex(string indexPath)
        {
            // A directory without a manifest is never incomplete, but a manifest that exists and
            // fails to load or yields null counts as incomplete.
            if (!IsShardedIndex(indexPath)) return false;
            if (!ShardManifestStore.TryLoad(indexPath, out var m, out _) || m == null) return true;
            return FindPendingParts(indexPath, m).Count > 0;
        }

        /// <summary>Her parçanın işaret dosyalarındaki en yüksek ayar sürümü.</summary>
        public static Dictionary<int, int> FindPartRevisions(string indexPath)
        {
            var result = new Dictionary<int, int>();
            var dir = PartsDir(indexPath);
            if (!Directory.Exists(dir)) return result;

            foreach (var file in Directory.EnumerateFiles(dir, $"part-*{RevisionMarker}*"))
            {
                var name = Path.GetFileName(file);
                var markerIdx = name.IndexOf(RevisionMarker, StringComparison.OrdinalIgnoreCase);
                // The search pattern guarantees the "part-" prefix, which is 5 characters, so a
                // marker at index 5 or less leaves no digits for the id. Example:
                // "part-00003.rev2" gives markerIdx 10, id "00003" → 3 and revision "2" → 2.
                if (markerIdx <= 5) continue;
                if (!int.TryParse(name.AsSpan(5, markerIdx - 5), out var id)) continue;
                if (!int.TryParse(name.AsSpan(markerIdx + RevisionMarker.Length), out var rev)) continue;
                // Several markers for one part can coexist when deletes in WritePartRevision fail,
                // so the highest revision wins.
                if (!result.TryGetValue(id, out var current) || rev > current) result[id] = rev;
            }
            return result;
        }

        /// <summary>Parçanın ayar sürümü işaretini yazar, eskilerini siler.</summary>
        public static void WritePartRevision(string indexPath, int id, int revision)
        {
            var dir = PartsDir(indexPath);
            Directory.CreateDirectory(dir);
            var markerName = $"{PartName(id)}{RevisionMarker}{revision}";
            // The new marker is written before old ones are removed, so some marker for the part
            // exists at every moment. A failed delete is ignored because FindPartRevisions keeps
            // the highest revision anyway.
            File.WriteAllText(Path.Combine(dir, markerName), string.Empty);

            foreach (var stale in Directory.EnumerateFiles(dir, PartName(id) + RevisionMarker + "*"))
            {
                // The comparison is case-insensitive so the marker just written is kept even if
                // the file system reports it with different casing.
                if (string.Equals(Path.GetFileName(stale), markerName, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(stale); } catch { }
            }
        }

        /// <summary>Yayımlanmamış ya da ayar sürümü eski kalmış parçalar.</summary>
        public static HashSet<int> FindPendingParts(string indexPath, ShardManifest manifest)
        {
            var published = FindPublishedParts(indexPath);
            // When SettingsRevision is 1 or lower, no markers are read and every published part
            // counts as revision 1, so only unpublished parts can be pending.
            var revisions = manifest.SettingsRevision > 1 ? FindPartRevisions(indexPath) : new Dictionary<int, int>();
            var pending = new HashSet<int>();
            foreach (var shard in manifest.Shards)
            {
                // A part listed in the manifest with no published version directory is pending
                // regardless of its markers.
                if (!published.TryGetValue(shard.Id, out _))
                {
                    pending.Add(shard.Id);
                    continue;
                }

                // A published part with no marker is taken to be at revision 1. Example: with
                // SettingsRevision 3, a part whose highest marker is rev2 is pending, and one with
                // rev3 is not.
                var rev = revisions.TryGetValue(shard.Id, out var r) ? r : 1;
                if (rev < manifest.SettingsRevision) pending.Add(shard.Id);
            }
            return pending;
        }

        /// <summary>Yayımlanmış ve güncel ayar sürümündeki parçalar.</summary>
        public static Dictionary<int, (int Version, string Path)> FindCompletedParts(string indexPath)
        {
            // If the manifest cannot be loaded or its SettingsRevision is 1 or lower, every
            // published part is returned as completed.
            var result = FindPublishedParts(indexPath);
            if (ShardManifestStore.TryLoad(indexPath, out var m, out _) && m != null && m.SettingsRevision > 1)
            {
                var pending = FindPendingParts(indexPath, m);
                // Unpublished parts are never in the published set, so this filter only removes
                // parts whose revision marker is behind the manifest.
                result = result.Where(kv => !pending.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            return result;
        }

        // Dizin yazma zamanına göre önbelleklenmiş yayımlanmış parçalar.
        private static readonly ConcurrentDictionary<string, (long Ticks, Dictionary<int, (int Version, string Path)> Parts)> _publishedPartsCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Devam dosyası olan yarım kalmış parça dizinleri; parça başına en yeni damgalı olan.</summary>
        public static Dictionary<int, (long Stamp, string Path)> FindPartialParts(string indexPath)
        {
            var result = new Dictionary<int, (long Stamp, string Path)>();
            var dir = PartsDir(indexPath);
            if (!Directory.Exists(dir)) return result;

            // Matches directories like part-00004.partial-<stamp>. Names ending in ".tmp" are
            // skipped because they are not finished yet.
            foreach (var partialDir in Directory.EnumerateDirectories(dir, $"part-*{PartialMarker}*"))
            {
                var name = Path.GetFileName(partialDir);
                if (name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                var markerIdx = name.IndexOf(PartialMarker, StringComparison.OrdinalIgnoreCase);
                if (markerIdx <= 5) continue;
                if (!int.TryParse(name.AsSpan(5, markerIdx - 5), out var id)) continue;
                // A non-numeric stamp, or a directory lacking the resume file (checked next), is
                // ignored. Among the remaining directories, the highest stamp per part wins.
                if (!long.TryParse(name.AsSpan(markerIdx + PartialMarker.Length), out var stamp)) continue;
                if (!File.Exists(Path.Combine(partialDir, ResumeFileName))) continue;
                if (!result.TryGetValue(id, out var current) || stamp > current.Stamp) result[id] = (stamp, partialDir);
            }
            return result;
        }

        /// <summary>Aranabilir parçalar: yayımlanmışlar ve yayımlanmamış parçalar için yarım kalmış dizinler (sürüm 0).</summary>
        public static Dictionary<int, (int Version, string Path)> FindSearchableParts(string indexPath)
        {
            var result = FindPublishedParts(indexPath);
            foreach (var (id, partial) in FindPartialParts(indexPath))
            {
                // A published part is never replaced by a partial directory, even when the partial
                // stamp is newer. Version 0 marks the entry as partial.
                if (!result.ContainsKey(id)) result[id] = (0, partial.Path);
            }
            return result;
        }

        /// <summary>Yayımlanmış parça dizinleri; parça başına en yüksek sürüm.</summary>
        public static Dictionary<int, (int Version, string Path)> FindPublishedParts(string indexPath)
        {
            var partsRoot = PartsDir(indexPath);
            if (!Directory.Exists(partsRoot)) return new Dictionary<int, (int, string)>();

            long dirTicks = 0;
            // If the timestamp cannot be read, dirTicks stays 0, so both the cache lookup and the
            // cache store are skipped and every call rescans.
            try { dirTicks = Directory.GetLastWriteTimeUtc(partsRoot).Ticks; } catch { }
            // A cache hit returns a copy because callers modify the result, as FindSearchableParts
            // does when it adds partial entries.
            if (dirTicks > 0 && _publishedPartsCache.TryGetValue(indexPath, out var cached) && cached.Ticks == dirTicks)
                return new Dictionary<int, (int, string)>(cached.Parts);

            var parts = new Dictionary<int, (int Version, string Path)>();
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(partsRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase)) continue;

                    var versionIdx = name.IndexOf(".v", StringComparison.OrdinalIgnoreCase);
                    // Partial directories and stray names contain no ".v" after a "part-" prefix,
                    // so they are skipped here.
                    if (!name.StartsWith("part-", StringComparison.OrdinalIgnoreCase) || versionIdx < 0) continue;
                    // Example: "part-00007.v12" gives versionIdx 10, id "00007" → 7 and version
                    // "12" → 12. Only the highest version per id is kept.
                    if (!int.TryParse(name.AsSpan(5, versionIdx - 5), out var partId)) continue;
                    if (!int.TryParse(name.AsSpan(versionIdx + 2), out var version)) continue;

                    if (!parts.TryGetValue(partId, out var current) || version > current.Version)
                    {
                        parts[partId] = (version, dir);
                    }
                }
            }
            catch { }

            // An enumeration error ends the scan early. Whatever was collected by then is returned
            // and, with valid ticks, cached as a copy.
            if (dirTicks > 0) _publishedPartsCache[indexPath] = (dirTicks, new Dictionary<int, (int, string)>(parts));
            return parts;
        }
    }
