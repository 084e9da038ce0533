/*
 * Stores one JSON stats file per finished shard part in the index's stats directory and reads them
 * all back. Write serializes to a temp file named after this machine, then moves it over the part
 * file, so machines writing into the same directory never share a temp file. Temp names end in
 * .tmp and so fall outside ReadAll's part-*.json pattern. ReadAll caches its list per index path,
 * keyed by the directory's last write time, and Write drops that entry in this process. Files that
 * fail to parse or lack a positive duration are left out.
 */
using System.IO;
using Newtonsoft.Json;

namespace Odak.Indexing.Sharding;

/// <summary>
/// Per-part timing stats, one file per part. Written through a temporary file and a
/// move so a reader never sees a half-written file.
/// </summary>
public static class ShardStatsStore
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Stamp, List<ShardPartStats> Data)> _statsCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Write(string indexPath, ShardPartStats stats)
    {
        var dir = ShardLayout.StatsDir(indexPath);
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, ShardLayout.PartName(stats.ShardId) + ".json");
        var tmp = dest + "." + Environment.MachineName + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(stats), System.Text.Encoding.UTF8);
        File.Move(tmp, dest, overwrite: true);
        _statsCache.TryRemove(indexPath, out _);
    }

    public static List<ShardPartStats> ReadAll(string indexPath)
    {
        var dir = ShardLayout.StatsDir(indexPath);
        if (!Directory.Exists(dir))
        {
            _statsCache.TryRemove(indexPath, out _);
            return new List<ShardPartStats>();
        }
        // Skip re-reading the files while the directory's write time is unchanged.
        long stamp = 0;
        try { stamp = Directory.GetLastWriteTimeUtc(dir).Ticks; } catch { }
        // A zero stamp, meaning the time could not be read, bypasses the cache both here and when
        // storing. A cache hit returns the same list instance as before.
        if (stamp > 0 && _statsCache.TryGetValue(indexPath, out var cached) && cached.Stamp == stamp)
        {
            return cached.Data;
        }
        var result = new List<ShardPartStats>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "part-*.json"))
            {
                try
                {
                    var stats = JsonConvert.DeserializeObject<ShardPartStats>(
                        File.ReadAllText(file, System.Text.Encoding.UTF8));
                    if (stats is not null && stats.DurationSeconds > 0)
                    {
                        result.Add(stats);
                    }
                }
                catch
                {
                    // Unreadable file; skipped
                }
            }
        }
        catch
        {
            // Directory disappeared between the existence check and enumeration
        }
        if (stamp > 0)
        {
            _statsCache[indexPath] = (stamp, result);
        }
        return result;
    }
}

public sealed class ShardPartStats
{
    public int Revision { get; set; } = 1;
    public int ShardId { get; set; }
    public string Machine { get; set; } = string.Empty;
    public int Files { get; set; }
    public double DurationSeconds { get; set; }
    public DateTime FinishedUtc { get; set; }
}
