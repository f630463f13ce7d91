using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Tests.Api;
using WalkForwardAudit;
using Xunit;

namespace WELVORO.Tests.ChartHandlers;

/// <summary>
/// The bars handler of Program.cs (its route stands only in a hidden table) and the rules it
/// restores stored bars by.
/// </summary>
public sealed class BarsHandlerTests
{
    // The handler checks a job's artifact access first; the catalog that checks it is built over
    // the remote job tracker, whose envelope store opens over Localization.Messages.
    [Fact]
    public async Task The_bars_handlers_artifact_check_stops_at_the_remote_job_table()
    {
        await using var api = await ApiHost.StartAsync();

        var error = Assert.ThrowsAny<Exception>(() => api.App.Services.GetRequiredService<JobHistoryCatalogService>());
        Assert.Contains("RemoteJobDatabase", error.StackTrace);
    }

    private static BarDto Minute(int minute, decimal close) => new()
    {
        Symbol = "EURUSD", Timeframe = "1m", Timestamp = new DateTime(2024, 1, 2, 9, minute, 0, DateTimeKind.Utc),
        Open = close, High = close + 1m, Low = close - 1m, Close = close, Volume = 10,
    };

    // A coarser timeframe consolidates the stored bars; a finer one than stored is refused (the
    // handler answers 400), as is an unreadable bar.
    [Fact]
    public void Stored_bars_restore_to_a_coarser_timeframe_and_refuse_a_finer_one()
    {
        var stored = Enumerable.Range(0, 10).Select(minute => Minute(minute, 100m + minute)).Reverse().ToList();

        var bars = PriceChartProjector.RestoreStoredBars(stored, "5m");

        Assert.Equal(2, bars.Count);
        Assert.Equal((100m, 105m, 104m, 99m), (bars[0].Open, bars[0].High, bars[0].Close, bars[0].Low));
        Assert.Equal(Timeframe.Minutes(5), bars[1].Timeframe);
        Assert.Throws<BarRestoreException>(() => PriceChartProjector.RestoreStoredBars(stored, "30s"));
        Assert.Throws<BarRestoreException>(() => PriceChartProjector.RestoreStoredBars([Minute(0, 100m) with { High = 90m }], null));
    }
}
