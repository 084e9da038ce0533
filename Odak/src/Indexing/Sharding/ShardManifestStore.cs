/*
 * Reads and writes the sharding manifest under an index directory as indented JSON, whose values
 * replace any defaults set by ShardManifest's initializers. Load rejects a null result, a format
 * version above 4 and a shard plan that ShardPlanner does not accept. TryLoad turns any of those,
 * or an I/O or JSON failure, into an error message. IsFromNewerVersion checks the raw JSON and
 * never throws. Save validates the plan before touching disk, so an invalid plan never reaches the
 * file.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Odak.Common;
using Odak.Localization;
using Odak.Models;

namespace Odak.Indexing.Sharding;

/// <summary>
/// Loads and saves the sharding manifest.
/// </summary>
public static class ShardManifestStore
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        // Values from the file replace initializer objects instead of being merged into them
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };

    public static ShardManifest Load(string indexPath)
    {
        var json = File.ReadAllText(ShardLayout.ManifestPath(indexPath), System.Text.Encoding.UTF8);
        var manifest = JsonConvert.DeserializeObject<ShardManifest>(
            json, JsonSettings);
        // A JSON literal null deserializes to null and is rejected here.
        if (manifest is null)
        {
            throw new InvalidDataException("Manifest dosyası okunamadı.");
        }
        if (manifest.FormatVersion > 4)
        {
            throw new NotSupportedException(Loc.T("Shard_NewerVersion"));
        }
        if (!ShardPlanner.ValidatePlan(manifest.Shards, out var planError))
        {
            throw new InvalidDataException("Manifest parça planı geçersiz: " + planError);
        }
        return manifest;
    }

    public static bool IsFromNewerVersion(string indexPath)
    {
        try
        {
            var path = ShardLayout.ManifestPath(indexPath);
            if (!File.Exists(path))
            {
                return false;
            }
            var jo = Newtonsoft.Json.Linq.JObject.Parse(
                File.ReadAllText(path, System.Text.Encoding.UTF8));
            // Missing fields count as version 1. Unlike Load, this also checks the analyzer
            // version, and a file that cannot be parsed reports false.
            int fv = jo["FormatVersion"]?.Value<int?>() ?? 1;
            int av = jo["AnalyzerVersion"]?.Value<int?>() ?? 1;
            return fv > 4 || av > 4;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryLoad(string indexPath, out ShardManifest? manifest, out string? error)
    {
        try
        {
            manifest = Load(indexPath);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            manifest = null;
            error = ex.Message;
            return false;
        }
    }

    public static void Save(string indexPath, ShardManifest manifest)
    {
        // An invalid plan is never saved to disk.
        if (!ShardPlanner.ValidatePlan(manifest.Shards, out var error))
        {
            throw new InvalidDataException("Kaydedilmek istenen parça planı geçersiz: " + error);
        }
        Directory.CreateDirectory(indexPath);
        var json = JsonConvert.SerializeObject(manifest, JsonSettings);
        AtomicFile.WriteAllText(ShardLayout.ManifestPath(indexPath), json);
    }
}
