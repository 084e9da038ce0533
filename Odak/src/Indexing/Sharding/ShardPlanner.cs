/*
 * Splits file paths into shards by contiguous ranges of a key compared case-insensitively, and
 * finds the shard for a path. BuildPlan counts paths per key, sorts the keys and cuts a new range
 * once the running count reaches the target. Each range covers keys from StartKey inclusive up to
 * EndKey exclusive, the first starting at the empty string and the last open-ended. FindShard
 * needs the list ordered by OrderForLookup and binary-searches for the last shard whose StartKey
 * is not above the key. ValidatePlan checks that ids are unique and that adjacent ranges meet
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Odak.Models;

namespace Odak.Indexing.Sharding;

    /// <summary>Dosya yollarını anahtar aralıklarına göre parçalara bölen planı kurar.</summary>
    public static class ShardPlanner
    {
        /// <summary>Anahtar karşılaştırıcısı (büyük/küçük harf duyarsız).</summary>
        public static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>Yolun parça anahtarı: "||" ayırıcısından önceki kısım; ayırıcı yoksa yolun tamamı.</summary>
        public static string KeyOf(string path)
        {
            // Every path sharing the text before "||" gets the same key and so always lands in the
            // same shard.
            var idx = path.IndexOf("||", StringComparison.Ordinal);
            return idx < 0 ? path : path[..idx];
        }

        /// <summary>Anahtarları sıralayıp yaklaşık hedef boyutta ardışık aralıklara böler.</summary>
        public static List<ShardRange> BuildPlan(IEnumerable<string> paths, int targetShardSize)
        {
            if (targetShardSize < 1) throw new ArgumentOutOfRangeException(nameof(targetShardSize));

            var counts = new Dictionary<string, int>(KeyComparer);
            foreach (var p in paths)
            {
                // Null or empty paths are not counted.
                if (string.IsNullOrEmpty(p)) continue;
                var key = KeyOf(p);
                counts.TryGetValue(key, out var c);
                counts[key] = c + 1;
            }

            var plan = new List<ShardRange>();
            if (counts.Count == 0)
            {
                // With no keys, one catch-all shard covers everything.
                plan.Add(new ShardRange { Id = 1, StartKey = string.Empty, EndKey = null, PlannedCount = 0 });
                return plan;
            }

            var keys = counts.Keys.ToArray();
            Array.Sort(keys, KeyComparer);

            var id = 1;
            var acc = 0;
            var lower = string.Empty;

            for (var i = 0; i < keys.Length; i++)
            {
                // Hedefe ulaşıldıysa parça bu anahtarda kapanır.
                if (acc >= targetShardSize)
                {
                    // A key's count is never split, so a single heavy key can push a shard past
                    // the target. Example with target 3 and counts a:2, b:2, c:1, d:1: shard 1 is
                    // ["", "c") with 4, and the remainder c and d (2) becomes shard 2 ["c", open).
                    plan.Add(new ShardRange { Id = id++, StartKey = lower, EndKey = keys[i], PlannedCount = acc });
                    lower = keys[i];
                    acc = 0;
                }
                acc += counts[keys[i]];
            }

            // Kalan kısım hedefin yarısından küçükse son parçaya eklenir.
            if (plan.Count > 0 && acc < targetShardSize / 2)
            {
                // The remainder is merged into the previous shard, which becomes open-ended.
                // Example: target 10 and remainder 4 < 5 merge. With target 1, half is 0 by
                // integer division, so nothing merges.
                var last = plan[^1];
                last.EndKey = null;
                last.PlannedCount += acc;
            }
            else
            {
                // Also reached when no cut happened, giving a single shard from "" with the whole
                // count.
                plan.Add(new ShardRange { Id = id, StartKey = lower, EndKey = null, PlannedCount = acc });
            }

            return plan;
        }

        /// <summary>Parçaları başlangıç anahtarına göre sıralar.</summary>
        public static List<ShardRange> OrderForLookup(IEnumerable<ShardRange> shards)
            => shards.OrderBy(s => s.StartKey, KeyComparer).ToList();

        /// <summary>Yolun düştüğü parçayı sıralı plan üzerinde ikili aramayla bulur.</summary>
        public static ShardRange FindShard(IReadOnlyList<ShardRange> orderedShards, string path)
        {
            if (orderedShards.Count == 0) throw new InvalidOperationException("Parça planı boş.");

            var key = KeyOf(path);

            // idx starts at 0, so a key sorting below every StartKey maps to the first shard. A
            // valid plan starts at "", so no key is below it.
            int lo = 0, hi = orderedShards.Count - 1, idx = 0;
            while (lo <= hi)
            {
                var mid = lo + ((hi - lo) / 2);
                // A key equal to a boundary goes to the shard that starts there, which is what
                // makes EndKey exclusive.
                if (KeyComparer.Compare(orderedShards[mid].StartKey, key) <= 0)
                {
                    idx = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return orderedShards[idx];
        }

        /// <summary>Planın boşluksuz ve çakışmasız olduğunu denetler.</summary>
        public static bool ValidatePlan(IReadOnlyList<ShardRange> shards, out string? error)
        {
            error = null;
            if (shards.Count == 0) { error = "Parça planı boş."; return false; }

            var ordered = OrderForLookup(shards);
            // An empty first StartKey guarantees every key is covered from below.
            if (ordered[0].StartKey.Length != 0) { error = "İlk parçanın başlangıcı boş olmalı."; return false; }
            if (ordered[^1].EndKey != null) { error = "Son parçanın bitişi açık olmalı."; return false; }

            var ids = new HashSet<int>();
            for (var i = 0; i < ordered.Count; i++)
            {
                if (!ids.Add(ordered[i].Id)) { error = $"Parça numarası tekrar ediyor: {ordered[i].Id}"; return false; }
                // An open EndKey before the last shard is compared as empty, so it matches only a
                // following StartKey that is also empty. Example: ["", "m") followed by ["n",
                // open) fails as a gap.
                if (i < ordered.Count - 1 && KeyComparer.Compare(ordered[i].EndKey ?? string.Empty, ordered[i + 1].StartKey) != 0)
                {
                    error = $"Parça {ordered[i].Id} ile {ordered[i + 1].Id} arasında boşluk veya çakışma var.";
                    return false;
                }
            }
            return true;
        }
    }
