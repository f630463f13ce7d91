/*
 * Checks the native engine's accounting calls against hand-worked numbers: loading and ABI, tick
 * and grid rounding, slippage, margin, profit and equity, netting transitions, pending-order
 * fills, commission schedules and provider conversions. The first test loads the library and
 * checks what it reports. Every later test calls NativeEngine directly, so they all need the
 * shared library to be loadable on the host. Each expected value can be rebuilt from the
 * arguments, as the notes below show.
 */
using Layouts;
using WELVORO.Engine.Native;
using Xunit;

namespace WELVORO.Tests.Native;

public class NativeAccountingTests
{
    [Fact]
    public void LoadsTheNativeLibraryWithTheSupportedAbi()
    {
        // The load error becomes the assertion message, so a missing or mismatched library shows
        // its cause and not a bare false.
        Assert.True(NativeEngine.TryLoad(out var error), error?.ToString());
        var info = NativeEngine.GetInfo();
        Assert.Equal(NativeEngine.SupportedAbiVersion, info.AbiVersion);
        Assert.Equal(NativeEngineBuildFlavor.Customer, info.BuildFlavor);
        // HasFlag with a combined mask passes only when both capability bits are set.
        Assert.True(info.Capabilities.HasFlag(NativeEngineCapabilities.BacktestCoreState | NativeEngineCapabilities.HistoricalQuoteDrain));
        // The path must end in the Linux shared-object name, so this test expects a Linux host.
        Assert.EndsWith("libWELVORO.NativeEngine.so", NativeEngine.GetLibraryPath());
    }

    [Fact]
    public void RoundsToTheTickAndToThePriceGridBandOfThePrice()
    {
        // The negative case mirrors the positive one, so rounding is symmetric about zero. A tick
        // of zero leaves the price unchanged.
        Assert.Equal(1.24m, NativeEngine.RoundToTick(1.235m, 0.01m));
        Assert.Equal(-1.24m, NativeEngine.RoundToTick(-1.235m, 0.01m));
        Assert.Equal(1.2345m, NativeEngine.RoundToTick(1.2345m, 0m));

        // Band edges and tick sizes pair by index: tick 0.0001 from 0 and tick 0.05 from 1. So
        // 0.12345 is 1234.5 ticks and rounds up to 0.1235, 1.025 is 20.5 ticks of 0.05 and gives
        // 1.05, and the floor of 1.049 is 20 ticks, giving 1.00.
        var grid = new NativePriceGrid([0m, 1m], [0.0001m, 0.05m]);
        Assert.Equal(0.1235m, grid.Round(0.12345m));
        Assert.Equal(1.05m, grid.Round(1.025m));
        Assert.Equal(1.00m, grid.Floor(1.049m));
        // One band edge with no tick sizes is refused, because the two arrays must have the same
        // length.
        Assert.Throws<ArgumentException>(() => new NativePriceGrid([0m], []));
    }

    [Fact]
    public void SlippageAndSpreadMoveThePriceAgainstTheTrader()
    {
        // Ten units of 0.01 move the price by 0.10, up for a buy and down for a sell, so the
        // trader always gets the worse price.
        Assert.Equal(100.10m, NativeEngine.ApplySlippage(100m, 10m, isBuy: true, 0.01m, roundToTick: true));
        Assert.Equal(99.90m, NativeEngine.ApplySlippage(100m, 10m, isBuy: false, 0.01m, roundToTick: true));
        // cTrader prices are bids: a buy pays the whole spread and a sell none.
        Assert.Equal(1.1002m, NativeEngine.ApplySpreadSlippage(1.1000m, 0.0002m, 0m, true, true, 0.00001m, true));
        Assert.Equal(1.1000m, NativeEngine.ApplySpreadSlippage(1.1000m, 0.0002m, 0m, false, true, 0.00001m, true));
        // Mid prices: each side pays half of it.
        Assert.Equal(1.0999m, NativeEngine.ApplySpreadSlippage(1.1000m, 0.0002m, 0m, false, false, 0.00001m, true));
    }

    [Fact]
    public void MarginFollowsLeverageTiersAndTheAccountCap()
    {
        // The sign of the quantity is ignored: 2 × 1.1 × 100000 ÷ 100 gives 2200 of margin, and a
        // leverage of zero throws.
        Assert.Equal(2200m, NativeEngine.CalculateRequiredMargin(-2m, 1.1m, 100000m, 100m));
        Assert.Throws<ArgumentException>(() => NativeEngine.CalculateRequiredMargin(1m, 1m, 1m, 0m));
        // When opening, cash drops by the 2200 of margin plus the fee of 5, which gives -2205.
        Assert.Equal(-2205m, NativeEngine.CalculateCashImpact(2m, 1.1m, 100000m, 100m, 5m, isClosing: false));

        // NativeTieredLeverageSchedule names its arguments from a hidden string table, so the
        // margin rule is reached here with the tier values the schedule would hand on.
        var tiers = new[] { new TierValue(new NativeLeverageTier(100000m, 50m)), new TierValue(new NativeLeverageTier(0m, 10m)) };
        // The expected 6000 fits a span from 50000 to 150000 of exposure. The 50000 below the
        // 100000 boundary costs 50000 ÷ 50 = 1000, and the 50000 above it costs 50000 ÷ 10 = 5000.
        Assert.Equal(6000m, NativeEngine.CalculateTieredMargin(1, 50000m, 150000m, 100m, tiers));
        // A cap of 20 overrides the first tier's leverage of 50, so the lower part costs 50000 ÷
        // 20 = 2500, plus the same 5000, which gives 7500.
        Assert.Equal(7500m, NativeEngine.CalculateTieredMargin(1, 50000m, 150000m, 20m, tiers));

        // Max keeps the larger side, 300. Net keeps the difference, 300 − 200 = 100.
        Assert.Equal(300m, NativeEngine.CalculateTotalMargin(NativeTotalMarginCalculationMode.Max, 300m, 200m));
        Assert.Equal(100m, NativeEngine.CalculateTotalMargin(NativeTotalMarginCalculationMode.Net, 300m, 200m));
        // 500 against 1000 is exactly the 50 level, so stop-out includes its boundary, and 501 is
        // just above it.
        Assert.True(NativeEngine.IsMarginStopOutTriggered(500m, 1000m, 50m));
        Assert.False(NativeEngine.IsMarginStopOutTriggered(501m, 1000m, 50m));
    }

    [Fact]
    public void PnlAndEquityTrackPeakAndDrawdown()
    {
        // A short from 1.10 to 1.105 loses 0.005 × 100000 = 500.
        Assert.Equal(-500m, NativeEngine.CalculateDirectionalPnl(1.10m, 1.105m, 1m, 100000m, isLong: false));
        // 75 against 100 is a 25 percent loss. Equity adds balance and both extra amounts: 10000 +
        // 500 + 100. Going from 10000 to 8000 returns -20 percent.
        Assert.Equal(-25m, NativeEngine.CalculatePositionUnrealizedPct(75m, 100m, 10m));
        Assert.Equal(10600m, NativeEngine.CalculateAccountEquity(10000m, 500m, 100m));
        Assert.Equal(-20m, NativeEngine.TotalReturnPct(10000m, 8000m));

        // 11000 + 500 passes the old peak of 10000, so 11500 becomes the peak, current drawdown is
        // 0 and the earlier maximum of 0.1 stays.
        var rising = NativeEngine.UpdateEquity(11000m, 500m, 10000m, 0.1m);
        Assert.Equal(new AccountingEquityUpdate(11500m, 11500m, 0m, 0.1m), rising);
        // 9000 against a peak of 12000 is a 3000 ÷ 12000 = 0.25 drawdown. Drawdown is kept as a
        // fraction, and the maximum rises to match it.
        var falling = NativeEngine.UpdateEquity(9000m, 0m, 12000m, 0.1m);
        Assert.Equal(new AccountingEquityUpdate(9000m, 12000m, 0.25m, 0.25m), falling);

    }

    [Fact]
    public void NettingTransitionsOpenReduceCloseAndReverse()
    {
        // Adding 50 at 13 to 100 at 10 averages (1000 + 650) ÷ 150 = 11. The 650 of margin plus 1
        // of fees leaves cash as -651.
        var opened = NativeEngine.CalculateNettingPositionTransition(100m, 10m, 50m, 13m, 1m, 1m, 1m);
        Assert.Equal(NativePositionTransitionKind.OpenIncrease, opened.TransitionKind);
        Assert.Equal((150m, 11m, 650m, -651m), (opened.NewSignedQuantity, opened.NewAveragePrice, opened.RequiredMargin, opened.CashImpact));

        // Selling 40 of a long bought at 10 for 12 realizes 40 × 2 = 80 and keeps the average. The
        // 200 of released margin fits 40 × 10 ÷ 2, and cash gets 80 + 200.
        var reduced = NativeEngine.CalculateNettingPositionTransition(100m, 10m, -40m, 12m, 2m, 0m, 1m);
        Assert.Equal(NativePositionTransitionKind.Reduce, reduced.TransitionKind);
        Assert.Equal((60m, 10m, 80m, 200m, 280m), (reduced.NewSignedQuantity, reduced.NewAveragePrice, reduced.RealizedPnl, reduced.ReleasedMargin, reduced.CashImpact));

        // Buying back a short of 10 from 20 at 25 loses 10 × 5 = 50 and leaves the position flat.
        var closed = NativeEngine.CalculateNettingPositionTransition(-10m, 20m, 10m, 25m, 1m, 0m, 1m);
        Assert.Equal(NativePositionTransitionKind.Close, closed.TransitionKind);
        Assert.Equal((0m, -50m), (closed.NewSignedQuantity, closed.RealizedPnl));

        // A sell of 15 against a long of 10 closes the 10 for (22 − 20) × 10 = 20 and opens a 5
        // short at the fill price of 22.
        var reversed = NativeEngine.CalculateNettingPositionTransition(10m, 20m, -15m, 22m, 1m, 0m, 1m);
        Assert.Equal(NativePositionTransitionKind.Reverse, reversed.TransitionKind);
        Assert.Equal((-5m, 22m, 5m, 20m), (reversed.NewSignedQuantity, reversed.NewAveragePrice, reversed.OpenedQuantity, reversed.RealizedPnl));

        // The hedge close gains (1.12 − 1.10) × 1000 = 20. The 130 fits that plus 110 of margin
        // back (1.10 × 1000 ÷ 10), and 128 takes off the fee of 2.
        var hedge = NativeEngine.CloseHedgePosition(1.10m, 1.12m, 1m, 1000m, 10m, 2m, isLong: true);
        Assert.Equal(new NativeHedgeCloseAccounting(20m, 130m, 128m), hedge);
    }

    [Fact]
    public void PendingOrdersFillAtTheirPriceOrABetterOpen()
    {
        // Sets every other input to zero or false with a tick of 0.01, so each case differs only
        // in order type, side and the bar's prices.
        NativeOrderFillDecision Fill(int type, bool buy, decimal open, decimal high, decimal low, decimal limit, decimal stop) =>
            NativeEngine.GetPendingOrderFillPrice(type, buy, false, false, false, open, high, low, 0m, 0m, 0m, 0m, 0m, 0m,
                limit, stop, 0m, 0m, 0.01m, false);

        // The bar opens at 100, above the buy limit of 99, and its low of 98 reaches the limit, so
        // the fill is at 99.
        Assert.Equal(new NativeOrderFillDecision(true, 99m, false), Fill(1, true, 100m, 101m, 98m, 99m, 0m));
        // Here the bar opens at 97, already better than the limit, so the fill is at the open and
        // not at 99.
        Assert.Equal(new NativeOrderFillDecision(true, 97m, false), Fill(1, true, 97m, 101m, 96m, 99m, 0m));
        // A sell limit at 101 is never reached by a high of 100.5, so there is no fill.
        Assert.False(Fill(1, false, 100m, 100.5m, 98m, 101m, 0m).HasFill);
        // A buy stop at 102 is touched by the high of 103 and fills at the stop price, and the
        // third field is set for this stop fill.
        Assert.Equal(new NativeOrderFillDecision(true, 102m, true), Fill(2, true, 100m, 103m, 99m, 0m, 102m));
    }

    [Fact]
    public void CommissionSchedulesChargeTiersCapsAndCumulativeIncrements()
    {
        var evaluator = new NativeCommissionScheduleEvaluator([
            new NativeCommissionComponent(NativeCommissionBasis.Quantity, NativeCommissionSide.Both, 0m,
                Tiers: [new NativeCommissionTier(100m, 0.01m), new NativeCommissionTier(0m, 0.005m)]),
            new NativeCommissionComponent(NativeCommissionBasis.Fixed, NativeCommissionSide.Sell, 1m),
            new NativeCommissionComponent(NativeCommissionBasis.Notional, NativeCommissionSide.Both, 0.0001m, Minimum: 2m),
        ]);
        // Holds one slot per component; Calculate writes into each slot what that component adds
        // to its running base.
        var deltas = new decimal[3];
        // 40 shares already this period: 60 at 0.01 and 40 at 0.005; the sell-only fee is skipped.
        Assert.Equal(0.8m + 2m, evaluator.Calculate(100m, 1m, 5000m, true, [40m, 0m, 0m], deltas));
        // The slots show 100 shares, 0 for the skipped sell-only fee and 5000 of notional. The
        // notional fee of 5000 × 0.0001 = 0.5 was raised to its minimum of 2.
        Assert.Equal(new[] { 100m, 0m, 5000m }, deltas);

        // Up rounding with an increment of 1 turns 3.2 into 4.
        var assessment = NativeEngine.AssessCommissionCumulative(3.2m, 0m, 0m, 0m, 0m, NativeCommissionRounding.Up, 1m, 2m);
        Assert.Equal(new NativeCommissionAssessment(4m, 2m), assessment);
    }

    [Fact]
    public void ProviderPricesRoundTripAndOrderCodesMap()
    {
        // A raw 123456 with 5 digits is 1.23456, and the reverse call returns the integer. Five
        // digits give a pip of 0.0001.
        Assert.Equal(1.23456m, NativeEngine.ConvertProviderPrice(123456, 5));
        Assert.Equal(123456L, NativeEngine.ToProviderRelativePrice(1.23456m, 5));
        Assert.Equal(0.0001m, NativeEngine.GetProviderPipSize(5, 0, false));
        Assert.Equal("STP LMT", NativeEngine.GetInteractiveBrokersOrderTypeCode(NativeProviderOrderType.StopLimit, true, true));
        Assert.False(NativeEngine.TryMapInteractiveBrokersOrderType("TRAIL", out _));
        // The provider's "canceled" maps to the Cancelled status. 1709251200000 ms is midnight UTC
        // at the start of March 2024.
        Assert.Equal(NativeProviderOrderStatus.Cancelled, NativeEngine.MapAlpacaOrderStatus("canceled"));
        Assert.Equal(new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), NativeEngine.UnixMillisecondsToUtcDateTime(1709251200000));
        // A 1-to-3 split triples the short quantity, −100 to −300, and divides the price, 30 to
        // 10.
        Assert.Equal(new NativeCorporateActionSplitAdjustment(-300m, 10m), NativeEngine.ApplyCorporateActionSplit(-100m, 30m, 1m, 3m));
    }
}
