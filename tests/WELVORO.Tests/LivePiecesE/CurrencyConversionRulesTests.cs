using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Xunit;

namespace WELVORO.Tests.LivePiecesE;

/// <summary>
/// The quote series that LiveTradingService.CurrencyConversion builds on. Its spot rules reach the
/// service's type initializer, which reads the hidden table Localization.Messages.
/// </summary>
public sealed class CurrencyConversionRulesTests
{
    private static readonly Symbol EurUsd = Symbol.Parse("EURUSD");
    private static readonly DateTime Start = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void QuoteSeries_KeepsTheFirstAndLatestQuoteOfAMinute()
    {
        var series = new LiveTradingService.DerivedQuoteSeries(EurUsd, Timeframe.Minute);
        Tick At(int seconds, decimal bid) => Tick.Quote(EurUsd, Start.AddSeconds(seconds), bid, bid + 0.0002m, 1L, 1L, null, null, 1, 1L);

        series.AddTick(At(5, 1.08m));
        series.AddTick(At(20, 1.081m));
        series.AddTick(At(40, 1.082m));
        series.AddTick(At(40, 1.083m));
        series.AddTick(At(65, 1.084m));

        Assert.Equal([5, 40, 65], series.Quotes.Select(tick => (int)(tick.Timestamp - Start).TotalSeconds));
        Assert.Equal(1.083m, series.Quotes[1].BidPrice);
    }
}
