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
