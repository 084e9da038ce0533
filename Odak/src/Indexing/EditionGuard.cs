/*
 * Decides whether an index at a path can be opened by this build: one check flags indexes written
 * by a newer version, the other names a feature the index needs that the current limits forbid.
 * Sharded indexes defer to their shard manifest; others go by stored metadata, and the exception
 * types carry the matching messages.
 */
using System;
using Odak.Localization;
using Odak.Models;

namespace Odak.Indexing;

public class IndexNewerVersionException : Exception
{
  public IndexNewerVersionException()
    : base(Loc.T("Shard_NewerVersion"))
  {
  }
}

public class IndexFeatureUnavailableException : Exception
{
  public string Feature { get; }
  public IndexFeatureUnavailableException(string feature)
    : base($"İndeks {feature} gerektiriyor; bu sürümde/lisansta {feature} yok.")
  {
    Feature = feature;
  }
}

public static class EditionGuard
{
  public static bool IsCreatedByNewerVersion(IIndexService indexService, string indexPath)
  {
    try
    {
      if (string.IsNullOrEmpty(indexPath)) return false;

      if (Sharding.ShardLayout.IsShardedIndex(indexPath))
      {
        return Sharding.ShardManifestStore.IsFromNewerVersion(indexPath);
      }

      var meta = indexService.GetIndexMetadata(indexPath);
      // An analyzer version above 4 counts as newer: 5 gives true, 4 gives false, and null
      // metadata gives false.
      return meta != null && meta.AnalyzerVersion > 4;
    }
    catch
    {
      // Any failure reading the path or metadata reports "not newer", so callers go on to open the
      // index.
      return false;
    }
  }

  // Bu build'da olmayan bir ozellik gerektiren bir indekse erismeyi engeller.
  // Donen deger eksik olan ozelligi verir; null ise indeksi acmak guvenli.
  public static string? GetMissingFeature(IIndexService indexService, IndexDefinition? definition, string indexPath)
  {
    StoredIndexMetadata? meta = null;
    // If reading metadata throws, meta stays null and only the definition's settings decide below.
    try { meta = indexService.GetIndexMetadata(indexPath); } catch { }

    // Either source enabling OCR is enough for the index to count as using it.
    var indexUsesOcr = meta?.OcrSettings?.IsEnabled == true || definition?.OcrSettings?.IsEnabled == true;
    var indexUsesAsr = meta?.AsrSettings?.IsEnabled == true || definition?.AsrSettings?.IsEnabled == true;

    // OCR is checked first, so an index needing both OCR and ASR reports "OCR".
    if (indexUsesOcr && !App.CurrentLimits.OcrAllowedInIndex) return "OCR";
    if (indexUsesAsr && !App.CurrentLimits.AsrAllowedInIndex) return "ASR";
    return null;
  }
}
