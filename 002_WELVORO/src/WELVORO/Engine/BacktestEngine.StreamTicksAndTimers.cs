/*
 * Feeds historical ticks and bars into the running strategy, fires timers against the simulated
 * clock, and builds end-of-run audits for swap valuation, consumed quote windows and recorded
 * quote scenarios. Loaded ticks become bars stored on the per-series state, while stream ticks are
 * dispatched directly once their timestamp reaches the state's threshold. Timer firing moves the
 * shared clock `xb` and the native core to the fire time before the callback runs, and
 * `GetSimulationTime` later reads that clock.
 */
using System.Globalization;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// The root orchestration engine. Runs backtests.
///
/// Key responsibilities:
/// - Replay historical ticks and bars into the running strategy.
/// - Fire scheduled timers against the simulated clock.
/// - Build audits for swap valuation and recorded quote scenarios.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private sealed partial record sc(string FamilyName, TimeOnly ExecutionTime, DateTime AutoRollTimeUtc,
        DateTime? LastSafeTimeUtc, DateOnly? LastSafeDate);

    private void ProcessLoadedTick(in CachedTickData rawTick, ref X n, ref x bh)
    {
        // Cancellation is checked before any state changes, so a cancelled run stops before the
        // tick is counted or turned into a bar.
        n.A.ThrowIfCancellationRequested();
        // With no calendar on the state, the market is treated as open.
        bool tradingOpen = bh.A?.IsMarketOpen(bh.apu.Ticker, rawTick.Timestamp) ?? true;
        if (!this.A(bh.apu, bh.apv, bh.apw, in rawTick, tradingOpen))
            return;
        // The counter only advances for ticks that pass the first check, before the price-tick
        // conversion can still reject them.
        bh.apx++;
        if (!this.A(n.aps, in rawTick, out CachedTickData priceTick))
            return;
        // Both bounds are inclusive, and the flag is only ever set to true here, never cleared.
        if (priceTick.Timestamp >= n.apt.StartDate && priceTick.Timestamp <= n.apt.EndDate)
            bh.apy = true;
        if (!bh.apv.IsTick)
        {
            // Only a completed consolidated bar is stored; ticks that just update an open bar add
            // nothing.
            if (A(bh.apw, bh.apu, in priceTick, tradingOpen, out Bar bar))
                bh.apz.Add(bar);
            return;
        }
        decimal priceSeries = priceTick.BarPrice;
        // Volume counts only when the tick updates volume, and negative sizes are clamped to zero.
        long volume = priceTick.UpdatesVolume ? Math.Max(0L, priceTick.Size) : 0L;
        // A tick bar is flat, with open, high, low and close all at the tick price, and its source
        // tick count is at least 1.
        bh.apz.Add(new Bar(bh.apu, priceTick.Timestamp, priceSeries, priceSeries, priceSeries, priceSeries,
            volume, Timeframe.Tick, Math.Max(1, priceTick.SourceTickCount),
            SizeScale: priceTick.SizeScale)
        {
            VolumeKind = priceTick.VolumeKind
        });
    }

    private DateTime GetSimulationTime() => xb;

    private void RescheduleTimer(NativeTimerFire n)
    {
        if (!wy.TryGetValue(n.TimerId, out var bh))
            return;
        // The next fire is the actual fire time plus the interval: a 09:30 fire with a 5-minute
        // interval gives 09:35. Unknown timer ids are ignored.
        bh.NextFireUtc = n.FireTime + bh.Interval;
    }

    private void ProcessStreamTick(in CachedTickData tick, ref aH n, ref ah bh)
    {
        // Ticks before the threshold get no consolidator, so they count as trading-open and build
        // no bars.
        TickConsolidator? consolidator = tick.Timestamp >= n.A ? bh.A : null;
        bool tradingOpen = consolidator == null
            || (bh.arq?.IsMarketOpen(n.aro.Symbol.Ticker, tick.Timestamp) ?? true);
        if (!this.A(n.aro.Symbol, bh.arr, consolidator, in tick, tradingOpen))
            return;
        // The tick is recorded before the null and threshold checks, so ticks that are not
        // dispatched are still kept.
        bh.ars.Add(this.A(n.aro.Symbol, in tick));
        if (yg == null)
            return;
        if (tick.Timestamp < n.A)
            return;
        if (bh.arr.IsTick)
        {
            this.b(n.aro.Symbol, in tick);
            return;
        }
        if (A(bh.A, n.aro.Symbol, in tick, tradingOpen, out Bar bar))
            e(bar);
    }

    private void ReplayBarsUntil(BacktestEngine.m n, DateTime bh)
    {
        // The bound is inclusive, and the cursor persists on `n`, so repeated calls dispatch each
        // bar at most once, in list order.
        while (n.NextIndex < n.Bars.Count && n.Bars[n.NextIndex].EndTime <= bh)
            e(n.Bars[n.NextIndex++]);
    }

    private bool ShouldSkipBar(Bar n) => !e(n.Symbol);

    private bool IsConfiguredSymbolBar(Bar n)
    {
        // This is true only when a configured symbol has the same instrument id and at least one
        // price feed.
        return xp.Symbols.Any(bh => bh.InstrumentId == n.Symbol.InstrumentId && bh.PriceFeeds.Any());
    }

    private bool ShouldSkipFeedBar(Bar n) => !e(n.Symbol);

    private bool IsAllowedBacktestBar(Bar n) => this.A(n, true);

    private void FireTimer(NativeTimerFire n)
    {
        // The schedule advances before the running check, so a stopped timer's next fire time
        // still moves forward.
        if (wy.TryGetValue(n.TimerId, out var bh))
            bh.NextFireUtc = n.FireTime + bh.Interval;
        if (!wy.TryGetValue(n.TimerId, out var bi) || !bi.IsRunning)
            return;
        try
        {
            xb = n.FireTime;
            NativeCore.AdvanceTime(n.FireTime);
            bi.Callback();
        }
        catch (R)
        {
            // `R` exceptions always escape; any other failure is logged and swallowed, and the run
            // continues.
            throw;
        }
        catch (Exception exception)
        {
            ILogger<BacktestEngine>? logger = wg;
            if (logger != null)
                logger.LogError(exception, "Timer callback failed.");
        }
    }

    private void FireTimerAndPropagateErrors(NativeTimerFire n)
    {
        if (wy.TryGetValue(n.TimerId, out var bh))
            bh.NextFireUtc = n.FireTime + bh.Interval;
        if (!wy.TryGetValue(n.TimerId, out var bi) || !bi.IsRunning)
            return;
        try
        {
            xb = n.FireTime;
            NativeCore.AdvanceTime(n.FireTime);
            bi.Callback();
            // `E` runs only after the callback succeeds, at the same fire time.
            E(n.FireTime);
        }
        catch (R)
        {
            throw;
        }
        catch (Exception exception)
        {
            ILogger<BacktestEngine>? logger = wg;
            if (logger != null)
                logger.LogError(exception, "Timer callback failed; stopping the run.");
            // Unlike `FireTimer`, this rethrows after logging, which ends the run.
            throw;
        }
    }

    /// <summary>
    /// Only the price component of the native split result is kept.
    /// </summary>
    private static decimal AdjustPriceForSplit(decimal n, ref ax bh) =>
        NativeEngine.ApplyCorporateActionSplit(
            bh.A.SplitFrom, n, bh.A.SplitFrom, bh.A.SplitTo).Price;

    /// <summary>
    /// Bid and ask are adjusted with the same corporate action, and all other fields are copied by
    /// `with`.
    /// </summary>
    private static HistoricalExecutionQuote AdjustQuoteForSplit(HistoricalExecutionQuote n, ref ax bh) =>
        n with
        {
            Bid = AdjustPriceForSplit(n.Bid, ref bh),
            Ask = AdjustPriceForSplit(n.Ask, ref bh)
        };

    private PercentageSwapValuationAudit BuildPercentageSwapValuationAudit(ExecutionAccountConfig n)
    {
        // The events are copied to an array once, so every count and sum below uses the same set.
        var run = zc[n.Id].ToArray();
        return new PercentageSwapValuationAudit
        {
            ExecutionAccountId = n.Id,
            AccountCurrency = n.AccountCurrency,
            Policy = n.PercentageSwapValuation ?? PercentageSwapValuation.Legacy,
            SwapRatesSha256 = zd[n.Id],
            Events = run,
            PostedEventCount = run.Count(bh => bh.EventKind == PercentageSwapValuationEventKind.Posted),
            UnresolvedEventCount = run.Count(bh =>
                bh.EventKind == PercentageSwapValuationEventKind.Unresolved),
            PostedAmountAccountCurrency = run.Sum(bh => bh.AccountCurrencyAmount),
            AccountingComplete = run.All(bh => bh.AccountingComplete)
        };
    }

    private IEnumerable<HistoricalQuoteWindowAudit> GetConsumedQuoteWindows(IHistoricalExecutionQuoteSource n)
    {
        // The filter is deferred, so the manifest-account check and the symbol lookup in `aaj` run
        // when the caller enumerates the result.
        var vz = n.GetConsumedWindows()
            .Where(bh => string.Equals(
                bh.AccountId,
                HistoricalExecutionQuoteSource.ManifestAccountId,
                StringComparison.Ordinal)
                && this.aaj.Keys.Contains(bh.Symbol));
        return vz;
    }

    private long GetPriceStateVersion(int n) => this.NativeCore.GetPriceStateVersion(n);

    private bool IsPrimarySymbol(SymbolConfig n) => n.InstrumentId == xp.PrimaryInstrumentId;

    /// <summary>
    /// This formats with the invariant culture, a 24-hour clock and seconds precision, and appends
    /// " UTC" without converting the value's kind.
    /// </summary>
    internal static string FormatTimestamp(DateTime n) =>
        n.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    private RecordedQuoteScenarioAudit BuildRecordedQuoteScenarioAudit(SymbolConfig n)
    {
        // A symbol with no collected statistics still gets an audit, using a freshly constructed
        // `s` instead.
        var stats = aaj.GetValueOrDefault(n.Symbol) ?? new BacktestEngine.s();
        return new RecordedQuoteScenarioAudit
        {
            InstrumentId = n.InstrumentId,
            Symbol = n.Symbol.ToProviderSymbol().ToString(),
            Scenario = n.RecordedQuoteScenario,
            TransformRevision = "recorded-quote-transform",
            TickSize = C(n),
            RawAcceptedQuoteCount = stats.A,
            TransformedQuoteCount = stats.a,
            ChangedQuoteCount = stats.B,
            FirstQuoteUtc = stats.aie,
            LastQuoteUtc = stats.aif,
            MinimumRawSpread = stats.aig,
            MaximumRawSpread = stats.aih,
            MinimumEffectiveSpread = stats.aii,
            MaximumEffectiveSpread = stats.b
        };
    }

    private bool HasOpenTradesWithQuoteQualityInterval(KeyValuePair<Symbol, BacktestEngine.T> n)
    {
        // The open-trade lookup runs only when `aim` is set; otherwise the result is false.
        if (n.Value.aim != null)
            return wj.HasOpenTrades(n.Key);
        return false;
    }
}
