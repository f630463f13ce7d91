using WELVORO.Core.MarketData;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using Xunit;

namespace WELVORO.Tests.Massive;

/// <summary>
/// Splits and dividends saved for a ticker are read back, and a request they already cover needs
/// no download: the check the Massive bar provider makes before it asks the Massive service.
/// </summary>
public sealed class MassiveCorporateActionsStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("massive-actions-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task Saved_splits_and_dividends_cover_requests_only_inside_their_observed_range()
    {
        var observed = new DateTime(2024, 7, 1, 0, 0, 0, DateTimeKind.Utc);
        var store = new MassiveCorporateActionsStore(folder);
        await store.SaveAsync(
            new MassiveCorporateActionsSnapshot(
                "AAPL",
                observed,
                [new MassiveSplitRecord("AAPL", new DateOnly(2024, 6, 10), 1m, 4m, 0.25m, "forward_split", "split-1")],
                [new MassiveDividendRecord("AAPL", new DateOnly(2024, 5, 10), 0.25m, 0.99m, "USD", "CD", "dividend-1", PayDate: new DateOnly(2024, 5, 16))])
            {
                SplitsCoveredFrom = new DateOnly(2020, 1, 2),
                SplitsObservedAtUtc = observed,
            },
            CancellationToken.None);

        var loaded = store.Load("aapl");
        Assert.NotNull(loaded);
        Assert.Equal(4m, Assert.Single(loaded.Splits).SplitTo);
        Assert.Equal(new DateOnly(2024, 5, 16), Assert.Single(loaded.Dividends).PayDate);

        // The bar provider asks from the New York trading date of the request's start.
        var from = MassiveCorporateActionsStore.TradingDate(new DateTime(2021, 1, 5, 2, 0, 0, DateTimeKind.Utc));
        Assert.Equal(new DateOnly(2021, 1, 4), from);
        var to = new DateTime(2024, 6, 28, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(store.CoversRange("AAPL", from, to, HistoricalDataAdjustmentModeIds.Split, null));
        Assert.True(store.CoversRange("AAPL", from, to, HistoricalDataAdjustmentModeIds.None, null));
        // Earlier than the covered start, later than the observation, a kind never observed, or an
        // unknown ticker each needs a download.
        Assert.False(store.CoversRange("AAPL", new DateOnly(2019, 12, 31), to, HistoricalDataAdjustmentModeIds.Split, null));
        Assert.False(store.CoversRange("AAPL", from, observed.AddDays(1), HistoricalDataAdjustmentModeIds.Split, null));
        Assert.False(store.CoversRange("AAPL", from, to, HistoricalDataAdjustmentModeIds.SplitAndDividend, null));
        Assert.False(store.CoversRange("MSFT", from, to, HistoricalDataAdjustmentModeIds.Split, null));
    }
}
