using OpenAPI.Net;
using WELVORO.Core.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LiveService;

/// <summary>The rules the live service computes from broker data: commission, equity and the chart history it merges.</summary>
public sealed class LiveAccountRulesTests
{
    private static ProtoOASymbol UsdPerLot(long rate, long minimum = 0) => new()
    {
        CommissionType = ProtoOACommissionType.UsdPerLot,
        PreciseTradingCommissionRate = rate,
        PreciseMinCommission = minimum,
        MinCommissionType = ProtoOAMinCommissionType.QuoteCurrency,
    };

    [Fact]
    public void Commission_UsdPerLot_IsConvertedToTheAccountCurrencyThroughItsUsdRate()
    {
        // 3 USD a lot on 2 lots is 6 USD; an EUR account worth 1.25 USD a euro pays 4.8 EUR.
        var (usdAccount, _) = LiveTradingService.CalculateCommission(UsdPerLot(300_000_000), 2m, 200_000m, null, null, "USD", "usd", null, null!);
        var (eurAccount, _) = LiveTradingService.CalculateCommission(UsdPerLot(300_000_000), 2m, 200_000m, null, null, "USD", "EUR", 1.25m, null!);
        var (unconverted, reason) = LiveTradingService.CalculateCommission(UsdPerLot(300_000_000), 2m, 200_000m, null, null, "USD", "EUR", null, null!);

        Assert.Equal(6m, usdAccount);
        Assert.Equal(4.8m, eurAccount);
        Assert.Null(unconverted);
        Assert.Contains("convert", reason);
    }

    [Fact]
    public void Commission_BelowTheMinimum_IsRaisedToItAndNoRateMeansNone()
    {
        // 0.5 USD a lot on 1 lot is below the 1 USD minimum in the USD quote currency.
        var (raised, _) = LiveTradingService.CalculateCommission(UsdPerLot(50_000_000, 100_000_000), 1m, 100_000m, null, null, "USD", "USD", null, null!);
        var (none, reason) = LiveTradingService.CalculateCommission(new ProtoOASymbol(), 1m, 100_000m, null, null, "USD", "USD", null, null!);

        Assert.Equal(1m, raised);
        Assert.Equal(0m, none);
        Assert.Null(reason);
    }

    [Fact]
    public void Equity_IsBalancePlusOpenPnlSwapAndCommissionsLessUsedMargin()
    {
        var position = new ProtoOAPosition { MoneyDigits = 2, UsedMargin = 20_000, Swap = -200, Commission = -300 };

        Assert.Equal(845m, LiveTradingService.ComputeEquity(1000m, 50m, [position]));
        Assert.Equal(1050m, LiveTradingService.ComputeEquity(1000m, 50m, []));
        Assert.Throws<InvalidDataException>(() => LiveTradingService.ComputeEquity(1000m, 50m, [new ProtoOAPosition { Swap = 1 }]));
    }

    [Fact]
    public void History_BroadenedBarsReplaceLocalOnesAndBidsCarryToEachClose()
    {
        var symbol = Symbol.Parse("EURUSD");
        var start = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
        Bar At(int minute, decimal close) => new(symbol, start.AddMinutes(minute), close, close, close, close, 1);

        var merged = LiveTradingService.MergeBars([At(-1, 1m), At(0, 1m), At(1, 1m)], [At(1, 2m), At(2, 2m)], start, start.AddMinutes(5));
        var aligned = LiveTradingService.AlignBids([(start, 1.1m), (start.AddMinutes(7), 1.2m)], [start.AddMinutes(5), start.AddMinutes(10)], null);

        Assert.Equal([1m, 2m, 2m], merged.Select(bar => bar.Close));
        Assert.Equal([1.1m, 1.1m, 1.2m, 1.2m], aligned.Select(point => point.Vwap));
        Assert.Equal(start.AddMinutes(5), aligned[1].Timestamp);
    }
}
