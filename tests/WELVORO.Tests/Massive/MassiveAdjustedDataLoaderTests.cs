using WELVORO.Core.MarketData;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using Xunit;

namespace WELVORO.Tests.Massive;

/// <summary>
/// The adjustment table that the adjusted Massive loader builds from a ticker's corporate-action
/// snapshot. The loader itself stops at a hidden string table when it is constructed.
/// </summary>
public sealed class MassiveAdjustedDataLoaderTests
{
    /// <summary>
    /// A split that the snapshot lists twice on one date scales an earlier date once: price by its
    /// factor and volume by its ratio.
    /// </summary>
    [Fact]
    public void A_split_listed_twice_on_one_date_scales_an_earlier_date_once()
    {
        var observed = new DateTime(2024, 7, 1, 0, 0, 0, DateTimeKind.Utc);
        var split = new MassiveSplitRecord("AAPL", new DateOnly(2024, 6, 10), 1m, 4m, 0.25m, "forward_split", "split-1");
        var snapshot = new MassiveCorporateActionsSnapshot("AAPL", observed, [split, split with { Id = "split-2" }], [])
        {
            SplitsCoveredFrom = new DateOnly(2020, 1, 2),
            SplitsObservedAtUtc = observed,
        };

        var table = MassiveAdjustedDataLoader.AdjustmentTable.Build(snapshot, "AAPL", HistoricalDataAdjustmentModeIds.Split);

        var before = new DateOnly(2024, 6, 3);
        Assert.Equal(0.25m, table.GetSplitFactor(before));
        Assert.True(table.GetSplitVolumeFactor(before).TryScale(1000, out var volume));
        Assert.Equal(4000, volume);
        Assert.True(table.GetSplitVolumeFactor(new DateOnly(2024, 6, 10)).IsIdentity);
    }
}
