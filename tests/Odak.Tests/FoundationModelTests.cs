using Odak.Indexing.Sharding;
using Odak.License;
using Odak.Models;

namespace Odak.Tests;

/// <summary>The shared models as the engine and the licence code use them.</summary>
public class FoundationModelTests
{
    [Fact]
    public void PlannerSplitsKeysIntoContiguousRangesAndFoldsSmallTailIntoLastPart()
    {
        // Eight keys (k1 holds two entries), target four: parts close at k3 and k7; the tail (k7
        // alone, below half the target) joins the second part, which then has an open end.
        var paths = Enumerable.Range(0, 8).Select(i => $@"C:\d\k{i}.txt").ToList();
        paths.Add(@"C:\d\k1.txt||inner/a.txt"); // an archive entry stays with its archive
        var plan = ShardPlanner.BuildPlan(paths, 4);

        Assert.Equal(2, plan.Count);
        Assert.Equal("", plan[0].StartKey);
        Assert.Equal(@"C:\d\k3.txt", plan[0].EndKey);
        Assert.Equal(4, plan[0].PlannedCount);
        Assert.Equal(@"C:\d\k3.txt", plan[1].StartKey);
        Assert.Null(plan[1].EndKey);
        Assert.Equal(5, plan[1].PlannedCount);
        Assert.True(ShardPlanner.ValidatePlan(plan, out _));

        var ordered = ShardPlanner.OrderForLookup(plan);
        Assert.Equal(1, ShardPlanner.FindShard(ordered, @"C:\d\k1.txt||inner/a.txt").Id);
        Assert.Equal(2, ShardPlanner.FindShard(ordered, @"C:\D\K7.TXT").Id);
    }

    [Fact]
    public void ManifestRoundTripsThroughTheStoreAndNewerFormatsAreRefused()
    {
        var dir = Directory.CreateTempSubdirectory("odak-manifest-").FullName;
        try
        {
            var manifest = new ShardManifest
            {
                AnalyzerVersion = 4,
                SourcePaths = { @"C:\docs" },
                ExcludedPaths = { @"C:\docs\tmp" },
                Shards = ShardPlanner.BuildPlan(new[] { "a", "b", "c" }, 2),
            };
            manifest.FormatVersion = manifest.RequiredFormatVersion();
            ShardManifestStore.Save(dir, manifest);

            var loaded = ShardManifestStore.Load(dir);
            Assert.Equal(4, loaded.FormatVersion);
            Assert.Equal(manifest.IndexId, loaded.IndexId);
            Assert.Equal(new[] { @"C:\docs\tmp" }, loaded.ExcludedPaths);
            Assert.Equal(manifest.Shards.Select(s => (s.Id, s.StartKey, s.EndKey)), loaded.Shards.Select(s => (s.Id, s.StartKey, s.EndKey)));
            Assert.False(ShardManifestStore.IsFromNewerVersion(dir));

            // An older manifest without the newer fields still loads with usable defaults.
            File.WriteAllText(ShardLayout.ManifestPath(dir), "{\"Shards\":[{\"Id\":1,\"StartKey\":\"\"}]}");
            var old = ShardManifestStore.Load(dir);
            Assert.Empty(old.ExcludedPaths);
            Assert.False(string.IsNullOrEmpty(old.IndexId));

            File.WriteAllText(ShardLayout.ManifestPath(dir), "{\"FormatVersion\":5,\"Shards\":[{\"Id\":1,\"StartKey\":\"\"}]}");
            Assert.True(ShardManifestStore.IsFromNewerVersion(dir));
            Assert.False(ShardManifestStore.TryLoad(dir, out _, out _));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task RefusedActivationLeavesTheAppInTrial()
    {
        var (ok, message) = await LicenseKeyService.ActivateAsync("abcd-efgh-ijkl-mnop");

        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        // App.CurrentLimits resolves to LicenseLimits.Trial whenever no edition is active.
        Assert.Null(LicenseKeyService.ActiveEdition);
        Assert.Null(LicenseKeyService.ActiveKey);
    }
}
