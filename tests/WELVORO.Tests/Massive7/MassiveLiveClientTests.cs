/*
 * Checks two things. The Massive live client factory throws InvalidOperationException naming the
 * venue when asked for a Binance connection. TradeBarBuilder hands each completed daily bar to its
 * callback while keeping the current day as its working bar.
 */
using App.Datafeeds;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace WELVORO.Tests.Massive7;

/// <summary>
/// The Massive live client factory takes only the Massive venue, and the trade-built daily bar closes a day when a print of a later day arrives.
/// </summary>
public sealed class MassiveLiveClientTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("massive7-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Massive_factory_refuses_a_venue_other_than_massive()
    {
        var factory = new MassiveLiveBrokerClientFactory(NullLoggerFactory.Instance, new MassiveApiConfiguration { ApiKey = "test-key" }, folder);

        var refused = Assert.Throws<InvalidOperationException>(() => factory.Create(new LiveVenueConnectionOptions { ProviderId = TradingVenueIds.Binance }));

        Assert.Contains(TradingVenueIds.Binance, refused.Message);
    }

    [Fact]
    public void Trade_bar_builder_hands_on_a_day_when_the_next_day_prints_and_drops_late_prints()
    {
        var completed = new List<Bar>();
        var builder = new TradeBarBuilder(new Symbol("SPY", AssetClass.Equity, Market.USA), completed.Add);
        // 15:00 and 15:30 UTC on a Monday are the same New York market day; Tuesday 15:00 UTC opens the next.
        builder.ProcessTradePrint(Print(new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc), 100m));
        builder.ProcessTradePrint(Print(new DateTime(2026, 3, 2, 15, 30, 0, DateTimeKind.Utc), 104m));
        // This print belongs to the next New York day, so it completes Monday and opens a working
        // bar at 90.
        builder.ProcessTradePrint(Print(new DateTime(2026, 3, 3, 15, 0, 0, DateTimeKind.Utc), 90m));
        // Arriving after Tuesday has opened, this Monday print at 200 is dropped: Monday's high
        // stays 104 and the working close stays 90.
        builder.ProcessTradePrint(Print(new DateTime(2026, 3, 2, 16, 0, 0, DateTimeKind.Utc), 200m));

        var monday = Assert.Single(completed);
        Assert.Equal((100m, 104m, 100m, 104m), (monday.Open, monday.High, monday.Low, monday.Close));
        // The completed bar is stamped with the market date's midnight.
        Assert.Equal(new DateTime(2026, 3, 2), monday.Timestamp);
        Assert.Equal(90m, builder.WorkingBar!.Close);
    }

    /// <summary>
    /// All three update flags are set, so each print may move open, close, high, low and volume;
    /// the time is carried as Unix milliseconds of the UTC instant.
    /// </summary>
    private static TradePrint Print(DateTime utc, decimal price) => new()
    {
        SymbolId = 1,
        TimestampUnixMilliseconds = new DateTimeOffset(utc).ToUnixTimeMilliseconds(),
        Price = price,
        Size = 10,
        SizeScale = 1,
        UpdatesHighLow = true,
        UpdatesOpenClose = true,
        UpdatesVolume = true,
    };
}
