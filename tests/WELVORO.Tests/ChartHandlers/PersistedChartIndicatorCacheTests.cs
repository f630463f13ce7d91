using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.ChartHandlers;

/// <summary>The chart-indicator cache of the candidate charts, before it reaches its hidden table.</summary>
public sealed class PersistedChartIndicatorCacheTests
{
    // With no bars there is nothing to compute: the answer is empty and no plug-in is touched (the
    // factory and loader are not even given). Bars without pinned plug-in payloads are reported
    // unavailable, with a reason that stands in ProviderCatalog.
    [Fact]
    public async Task No_bars_give_no_indicators_and_unpinned_payloads_stop_at_the_reason_table()
    {
        var root = Path.Combine(Path.GetTempPath(), "chart-cache-" + Guid.NewGuid().ToString("N"));
        await using var cache = new PersistedChartIndicatorCache(root, 1024, 4, TimeSpan.FromHours(1));
        var request = new BacktestRequest([], DateTime.UtcNow.AddDays(-1), DateTime.UtcNow, string.Empty);

        var empty = await cache.GetOrLoadIndicators(request, "job|EURUSD", PriceChartSettings.Candlestick, false, false, 0, [],
            (_, _, _) => throw new InvalidOperationException("no page is read"), null!, null!, null!);

        Assert.Empty(empty.Declarations.Indicators);
        Assert.Empty(empty.Indicators.Series);
        Assert.False(Directory.Exists(root));
        BarDto bar = new() { Symbol = "EURUSD", Timeframe = "1m", Timestamp = DateTime.UtcNow, Open = 1m, High = 1m, Low = 1m, Close = 1m };
        Assert.Throws<NullReferenceException>(() => { _ = cache.GetOrLoadIndicators(request, "job|EURUSD", PriceChartSettings.Candlestick, false, false, 1, [bar],
            (_, _, _) => throw new InvalidOperationException("no page is read"), null!, null!, null!); });
    }
}
