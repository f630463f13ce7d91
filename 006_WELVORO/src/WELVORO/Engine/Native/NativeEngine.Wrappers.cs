/*
 * Every wrapper here first makes sure the engine is initialized and, for most features, checks a
 * capability flag before doing any work. Managed decimals are converted to CompactDecimal, arrays
 * and spans are pinned with fixed, and one NativeInterop entry point is called. The returned
 * status goes through ThrowOnError, and the native result is converted back to managed types. Both
 * price-grid methods share FindPriceBand to pick a band. Bar consolidation copies its input into
 * native records and frees the engine-allocated output buffer in a finally block.
 */
using System;
using System.Text;
using Layouts;
using WELVORO.Core.Models;

namespace WELVORO.Engine.Native;

/// <summary>
/// The calls that the price grid, the tiered leverage schedule, the commission evaluator, bar
/// consolidation, portfolio valuation and the optimization metrics make into the native engine.
/// </summary>
public static partial class NativeEngine
{
    /// <summary>
    /// Rounds to the grid band whose lower edge is the highest one at or below the price; a price
    /// below every edge uses the first band.
    /// </summary>
    internal static decimal RoundToPriceGrid(decimal price, CompactDecimal[] lowerEdges, CompactDecimal[] increments)
    {
        EnsureInitialized();
        // lowerEdges and increments are indexed by the same band, so increments needs at least as
        // many entries as the chosen band. An empty lowerEdges array makes lowerEdges[0] throw
        // IndexOutOfRangeException.
        var band = FindPriceBand(price, lowerEdges);
        var value = CompactDecimal.FromDecimal(price);
        // Only the chosen band's edge and increment are passed, by ref, so the native call never
        // sees the other bands.
        ThrowOnError(NativeInterop.AccountingRoundToPriceGrid(
            ref value, ref lowerEdges[band], ref increments[band], 0, out var result));
        return result.ToDecimal();
    }

    /// <summary>
    /// Floors to the grid band that holds the price, as <see cref="RoundToPriceGrid(decimal, CompactDecimal[], CompactDecimal[])"/>
    /// chooses it.
    /// </summary>
    internal static decimal FloorToPriceGrid(decimal price, CompactDecimal[] lowerEdges, CompactDecimal[] increments)
    {
        EnsureInitialized();
        var band = FindPriceBand(price, lowerEdges);
        var value = CompactDecimal.FromDecimal(price);
        ThrowOnError(NativeInterop.AccountingFloorToPriceGrid(
            ref value, ref lowerEdges[band], ref increments[band], 0, out var result));
        return result.ToDecimal();
    }

    private static int FindPriceBand(decimal price, CompactDecimal[] lowerEdges)
    {
        // Band 0 is the default, which is how a price below every edge ends up in the first band.
        var band = 0;
        // The scan keeps the last index whose edge is at or below the price. For example, edges 0,
        // 1 and 10 with price 5 give band 1, and price 10 gives band 2 because an equal edge
        // counts. Starting at index 1 skips the default band.
        for (var index = 1; index < lowerEdges.Length; index++)
            if (lowerEdges[index].ToDecimal() <= price)
                band = index;
        return band;
    }

    /// <summary>
    /// Margin for growing exposure from exposureBefore to exposureAfter across the tiers.
    /// </summary>
    internal static unsafe decimal CalculateTieredMargin(
        int schemaVersion, decimal exposureBefore, decimal exposureAfter, decimal accountLeverage, TierValue[] tiers)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.DynamicLeverage, "tiered leverage margin");
        var before = CompactDecimal.FromDecimal(exposureBefore);
        var after = CompactDecimal.FromDecimal(exposureAfter);
        var leverage = CompactDecimal.FromDecimal(accountLeverage);
        CompactDecimal result;
        // Pinning passes tiers as a pointer plus tiers.Length. On an empty or null array, fixed
        // yields a null pointer.
        fixed (TierValue* tierPointer = tiers)
        {
            ThrowOnError(NativeInterop.AccountingTieredMargin(
                schemaVersion, &before, &after, &leverage, tierPointer, tiers.Length, &result));
        }
        return result.ToDecimal();
    }

    /// <summary>
    /// Evaluates a commission schedule; the engine writes each component's period-basis delta,
    /// pre-cap and post-cap amount into the given buffers in schedule order.
    /// </summary>
    internal static unsafe decimal Calculate(
        decimal quantity, decimal quantityInLots, decimal notionalInCommissionCurrency, bool isBuy,
        ComponentSpec[] components, TierEntry[] tiers, CompactDecimal[] priorPeriodBasis,
        CompactDecimal[] periodBasisDeltas, CompactDecimal[] rawAmounts, CompactDecimal[] assessedAmounts)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.CommissionSchedules, "commission schedules");
        var quantityValue = CompactDecimal.FromDecimal(quantity);
        var lotsValue = CompactDecimal.FromDecimal(quantityInLots);
        var notionalValue = CompactDecimal.FromDecimal(notionalInCommissionCurrency);
        CompactDecimal result;
        // Only components.Length is passed. The engine gets no separate length for
        // priorPeriodBasis or the three output arrays, which it fills per component.
        fixed (ComponentSpec* componentPointer = components)
        fixed (TierEntry* tierPointer = tiers)
        fixed (CompactDecimal* priorPointer = priorPeriodBasis)
        fixed (CompactDecimal* deltaPointer = periodBasisDeltas)
        fixed (CompactDecimal* rawPointer = rawAmounts)
        fixed (CompactDecimal* assessedPointer = assessedAmounts)
        {
            // The buy side crosses the boundary as an int, 1 for buy and 0 for sell.
            ThrowOnError(NativeInterop.AccountingCommissionScheduleComponents(
                &quantityValue, &lotsValue, &notionalValue, isBuy ? 1 : 0, componentPointer, components.Length,
                tierPointer, tiers.Length, priorPointer, deltaPointer, rawPointer, assessedPointer, &result));
        }
        return result.ToDecimal();
    }

    /// <summary>
    /// Consolidates time-sorted bars into periods of targetValue × targetUnit, each stamped with
    /// its period start. The last period is returned only when it has ended by flushUtc.
    /// </summary>
    public static unsafe NativeAmmbBarRecord[] ConsolidateAmmbBars(
        ReadOnlySpan<NativeAmmbBarRecord> bars,
        Timeframe.TimeframeUnit targetUnit,
        int targetValue,
        NativeBarPeriodAlignmentMode alignmentMode,
        TimeSpan sessionOffset,
        DateTime flushUtc)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.AmmbConsolidation, "AMMB bar consolidation");
        // Each input bar is copied into the native record layout so a single pinned contiguous
        // array can be handed to the engine.
        var records = new BarRecordNative[bars.Length];
        for (var index = 0; index < records.Length; index++)
            records[index] = new BarRecordNative(bars[index]);
        // Starting from default leaves Items zeroed, so the finally block sees a known value if
        // the native call fails before writing the buffer.
        var nativeResult = default(BarBuffer);
        try
        {
            fixed (BarRecordNative* recordPointer = records)
            {
                ThrowOnError(NativeInterop.AmmbConsolidateBars(
                    recordPointer, records.Length, (int)targetUnit, targetValue, (int)alignmentMode,
                    sessionOffset.Ticks, flushUtc.Ticks, &nativeResult));
            }
            // ToManaged builds the returned array from the engine's buffer before the finally
            // block releases that buffer.
            return nativeResult.ToManaged();
        }
        finally
        {
            // The engine-allocated bar buffer is released on both the success path and the
            // exception path from ThrowOnError.
            NativeInterop.AmmbFreeBars(nativeResult.Items);
        }
    }

    /// <summary>
    /// Combines date-major cumulative strategy returns into one equity curve written to equity.
    /// </summary>
    public static unsafe NativePortfolioEquityMetrics PortfolioCombineEquityInto(
        ReadOnlySpan<long> timestampsTicks, ReadOnlySpan<double> cumulativeReturns, int strategyCount,
        ReadOnlySpan<double> weights, double startingCash, Span<double> equity)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.PortfolioCore, "portfolio optimizer core");
        // The data is date-major, with one return per strategy per timestamp. For example, 3
        // timestamps and 2 strategies need 6 returns, 2 weights and 3 equity slots. checked makes
        // an overflowing product throw OverflowException instead of wrapping. Empty timestamps are
        // rejected.
        if (timestampsTicks.IsEmpty || equity.Length != timestampsTicks.Length || strategyCount < 1
            || cumulativeReturns.Length != checked(timestampsTicks.Length * strategyCount)
            || weights.Length != strategyCount)
            throw new ArgumentException("Portfolio equity inputs do not match the timestamp and strategy counts.");
        DoubleBlock metrics;
        fixed (long* timestampPointer = timestampsTicks)
        fixed (double* returnPointer = cumulativeReturns)
        fixed (double* weightPointer = weights)
        fixed (double* equityPointer = equity)
        {
            ThrowOnError(NativeInterop.PortfolioCombineEquity(
                timestampPointer, returnPointer, timestampsTicks.Length, strategyCount, weightPointer,
                startingCash, equityPointer, &metrics));
        }
        // A NaN third metric from the engine becomes null in the managed result.
        return new NativePortfolioEquityMetrics(
            metrics.First, metrics.Second, double.IsNaN(metrics.Third) ? null : metrics.Third,
            metrics.Fourth, metrics.Fifth);
    }

    /// <summary>
    /// Turns an equity curve and its timestamps into metrics weighted by recencyLambda. Only equal
    /// lengths are checked, so two empty spans pass and reach the engine with length 0.
    /// </summary>
    public static unsafe NativeOptimizationEquityMetricsResult OptimizationEquityMetrics(
        ReadOnlySpan<long> timestampsTicks, ReadOnlySpan<double> equity, double recencyLambda)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.OptimizationCore, "optimization equity metrics");
        if (timestampsTicks.Length != equity.Length)
            throw new ArgumentException("One equity value is required for each timestamp.", nameof(equity));
        NativeOptimizationEquityMetricsResult result;
        fixed (long* timestampPointer = timestampsTicks)
        fixed (double* equityPointer = equity)
        {
            ThrowOnError(NativeInterop.OptimizationEquityMetrics(
                timestampPointer, equityPointer, equity.Length, recencyLambda, &result));
        }
        return result;
    }

    /// <summary>
    /// Takes the same inputs and checks as OptimizationEquityMetrics but requires the
    /// equity-volatility capability and returns the risk-metrics result.
    /// </summary>
    public static unsafe NativeOptimizationEquityRiskMetricsResult OptimizationEquityRiskMetrics(
        ReadOnlySpan<long> timestampsTicks, ReadOnlySpan<double> equity, double recencyLambda)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.OptimizationEquityVolatility, "optimization equity volatility");
        if (timestampsTicks.Length != equity.Length)
            throw new ArgumentException("One equity value is required for each timestamp.", nameof(equity));
        NativeOptimizationEquityRiskMetricsResult result;
        fixed (long* timestampPointer = timestampsTicks)
        fixed (double* equityPointer = equity)
        {
            ThrowOnError(NativeInterop.OptimizationEquityRiskMetrics(
                timestampPointer, equityPointer, equity.Length, recencyLambda, &result));
        }
        return result;
    }

    /// <summary>
    /// Values the portfolio in the reporting currency and folds it into the running peak and
    /// maximum drawdown.
    /// </summary>
    public static unsafe NativePortfolioAccountingObservation EvaluatePortfolioAccountingObservation(
        ReadOnlySpan<NativePortfolioPositionObservation> positions,
        ReadOnlySpan<NativePortfolioAccountObservation> accounts,
        decimal peakEquity,
        decimal maxDrawdown)
    {
        EnsureInitialized();
        RequireCapability(NativeEngineCapabilities.CurrencyConversion, "portfolio accounting observation");
        // The running peak and drawdown go in by pointer next to the position and account spans,
        // and the combined observation comes back in result.
        var peak = CompactDecimal.FromDecimal(peakEquity);
        var drawdown = CompactDecimal.FromDecimal(maxDrawdown);
        AccountingObservationBuilder result;
        fixed (NativePortfolioPositionObservation* positionPointer = positions)
        fixed (NativePortfolioAccountObservation* accountPointer = accounts)
        {
            ThrowOnError(NativeInterop.AccountingPortfolioObservation(
                positionPointer, positions.Length, accountPointer, accounts.Length, &peak, &drawdown, &result));
        }
        return result.ToAccountingObservation();
    }

    /// <summary>
    /// Decodes the UTF-8 text of a fixed native string field; at most its 128 bytes are read.
    /// </summary>
    private static unsafe string ReadHash(FixedStringHandle value)
    {
        // The length is clamped before decoding. A negative length gives an empty string, and 200
        // is read as 128 bytes.
        var length = Math.Clamp(value.Length, 0, 128);
        return length == 0 ? string.Empty : Encoding.UTF8.GetString(value.Value, length);
    }
}
