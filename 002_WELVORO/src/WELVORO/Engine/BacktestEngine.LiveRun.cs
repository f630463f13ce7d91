using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Engine;

/// <summary>
/// Tick-based backtest engine that simulates trading on historical market data.
/// Manages the complete backtest lifecycle including portfolio state, order execution,
/// and metrics collection.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Initializes a live runtime on the same execution/accounting surface the
    /// backtester uses, without iterating a historical bar array. The instance is
    /// intentionally marked as already running so callers can drive it with
    /// normalized Bar and Tick events.
    /// </summary>
    public void InitializeLiveRun(IAlgorithm algorithm, BacktestConfig config)
    {
        ArgumentNullException.ThrowIfNull(algorithm);
        ArgumentNullException.ThrowIfNull(config);

        xe = algorithm;
        yu = false;
        xc = true;
        InitializeLiveCurrencyConversion(config, reset: true);
        xd = true;
        aag = config.DeferLiveStartUntilWarmupComplete;
        if (aag)
            xh = true;

        // The per-symbol map exists only with two or more symbols. With one symbol, the single
        // shared value serves as the processed-through mark.
        if (config.Symbols.Count > 1)
            aaf = new Dictionary<Symbol, DateTime>();

        ResetLiveRunState();
        if (config.Symbols.Any(IsUnsupportedLiveSymbol))
            throw new NotSupportedException();

        if (config.CurrencyConversionRoutes.Count > 0)
        {
            ye = new LiveCurrencyConverter(
                config.CurrencyConversionRoutes,
                config.LiveCurrencyMaximumFillLag,
                IsMarketOpenAt,
                !config.DeferLiveStartUntilWarmupComplete,
                GetCurrentTime);

            foreach (var quote in config.LiveCurrencyConversionQuotes)
            {
                // Seed quotes stamped after the start date are rejected, so the converter never
                // starts with prices from later than the run's first clock value.
                if (quote.Timestamp > config.StartDate)
                    throw new InvalidOperationException();

                ye.AddQuote(quote);
            }

            yd = ye;
        }
        else
        {
            if (config.LiveCurrencyConversionQuotes.Count > 0)
                throw new InvalidOperationException();

            yd = new CurrencyConverter(Array.Empty<CurrencyConversionRouteConfig>(), new Dictionary<string, ConversionRoute>(StringComparer.Ordinal));
        }

        wj.ConfigureCurrencyConversion(config.PortfolioReportingCurrency, yd.Convert, yd.Observe);
        // Each configured route is converted once at the start date and the result is discarded,
        // so every route is exercised before the algorithm initializes.
        foreach (var route in config.CurrencyConversionRoutes)
            yd.Convert(route.FromCurrency, route.ToCurrency, 1m, config.StartDate);

        // Dynamically build Market Schedules for the live runtime
        BuildMarketSchedules(config);
        xb = config.StartDate;

        wg?.LogInformation("Algorithm callback started at {StartTime}", config.StartDate);
        try
        {
            // Allow algorithm to initialize
            algorithm.Initialize(this);

            // Hybrid live deployments can disable the indicator fast-path on
            // ordinary multi-resolution symbols while preserving it for exact
            // same-resolution lanes such as native micro-bars.
            algorithm.SkipIndicatorUpdateInOnBar = config.AlgorithmDispatchMode == AlgorithmDispatchMode.Live;

            wf.Publish(new StartEvent(config.StartDate));
            if (!aag)
                algorithm.OnStart();
        }
        catch
        {
            // Live startup failures must surface as exceptions so the runner can leave the
            // subscriber disconnected instead of starting from half-initialized algorithm
            // state. Detach run-scoped algorithms so future adoption cannot inherit this
            // abandoned attempt.
            if (algorithm is IRunScopedAlgorithm failedStart)
                failedStart.DetachFromExecutionContext();

            // Cleared before rethrowing so a failed start does not leave the instance flagged as
            // running.
            xc = false;
            throw;
        }
    }

    public DateTime? GetLastProcessedLiveBarEnd(Symbol symbol)
    {
        if (aaf is null)
            return xo;

        // Null means this symbol has no processed bar yet.
        return aaf.TryGetValue(symbol, out var end) ? end : null;
    }

    public void ProcessLiveBar(Bar bar, bool immediateFill = true)
    {
        ProcessLiveBar(bar, immediateFill, null);
    }

    /// <summary>
    /// Opens and closes a reconnect catch-up bar through the same execution surface as a
    /// live bar while treating the inclusive recovery window as a bounded timer fast-forward.
    /// </summary>
    public void ProcessLiveBar(Bar bar, bool immediateFill, DateTime? recoveryThroughUtc)
    {
        EnsureLiveRuntimeInitialized();
        if (aaf is not null)
            xo = aaf.TryGetValue(bar.Symbol, out var processedThrough) ? processedThrough : null;

        if (xp is not null)
        {
            var symbolConfig = xp.Symbols.FirstOrDefault(selection => selection.Symbol == bar.Symbol);
            var addedAtUtc = symbolConfig?.AddedAtUtc;
            if (addedAtUtc.HasValue && bar.Timestamp < addedAtUtc.GetValueOrDefault())
                return;

            if (symbolConfig is { EnableExtendedHours: false }
                && xl.ContainsKey(symbolConfig.Symbol)
                && !IsWithinRegularSession(bar))
                return;
        }

        if (recoveryThroughUtc.HasValue)
        {
            var recoveryEnd = recoveryThroughUtc.GetValueOrDefault();
            if (recoveryEnd > (xo ?? xg))
                FireScheduledEvents(NativeCore, recoveryEnd);
        }

        if (ShouldCompleteWarmup(bar.Timestamp))
            xe?.OnWarmupComplete();

        // Gap catch-up runs only for bars of one minute or shorter, so a 5-minute bar never
        // triggers it.
        if (xo.HasValue && !xh && bar.Timeframe.ToTimeSpan().TotalMinutes <= 1.0)
            CatchUpLiveGap(xo.Value, bar.Timestamp);

        if (immediateFill)
        {
            xb = bar.EndTime;
            OnBar(bar, null, null, null, null);
        }
        else
        {
            QueueLiveBar(bar);
        }

        CompleteLiveBar(bar, recoveryThroughUtc);
        // The mark is written only after the bar completes, so a throw earlier in this method
        // leaves the symbol's previous end unchanged.
        if (aaf is not null)
            aaf[bar.Symbol] = bar.EndTime;
    }

    public void ProcessLiveRecoveryBar(Bar bar)
    {
        EnsureLiveRuntimeInitialized();
        ArgumentNullException.ThrowIfNull(bar);

        var config = xp;
        if (config is not null)
        {
            var symbolConfig = config.Symbols.FirstOrDefault(selection => selection.Symbol == bar.Symbol);
            if (symbolConfig is { EnableExtendedHours: false }
                && xl.ContainsKey(symbolConfig.Symbol)
                && !IsWithinRegularSession(bar))
                return;
        }

        var nativeCore = NativeCore;
        // The clock only moves forward, so an older recovery bar leaves it unchanged.
        if (bar.EndTime > xb)
            xb = bar.EndTime;

        // Match ordinary bar advancement so scheduled decisions examine the path at their
        // effective timeframe even though no direct strategy callback is invoked.
        var minuteSteps = Math.Max(1, (int)Math.Ceiling(bar.Timeframe.ToTimeSpan().TotalMinutes));
        // Steps are whole minutes rounded up and never below one: a 5-minute bar gives 5, a
        // 90-second bar gives 2, a 30-second bar gives 1.
        nativeCore.ApplyBarState(
            bar.EndTime,
            GetCurrencyFromSymbol(bar.Symbol),
            bar.Open,
            bar.Close,
            minuteSteps);

        FireScheduledEvents(nativeCore, bar.EndTime);
        ApplyRecoveryBar(bar);
        if (ShouldExecuteRecoveryOrders(bar))
            ExecuteRecoveryOrders(bar);
        PublishRecoveryTimer(bar);

        // Only bars of one minute or shorter move the shared mark, matching the gap check in
        // ProcessLiveBar.
        if (bar.Timeframe.ToTimeSpan().TotalMinutes <= 1.0)
            xo = bar.EndTime;
        if (aaf is not null)
            aaf[bar.Symbol] = bar.EndTime;
    }

    private void FireScheduledEvents(NativeBacktestCore nativeCore, DateTime timeUtc)
    {
        if (xa > 0)
            nativeCore.DrainDueTimers(timeUtc, OnNativeTimerFired);

        // Due native timers are drained above even when this gate stops the daily entries.
        if (xh || timeUtc < xg)
            return;

        foreach (var entry in ww)
        {
            // Each entry is marked at most once per UTC calendar date, once that date's time of
            // day is reached. With an entry at 14:30 last marked yesterday, 14:31 today marks it,
            // and 15:00 today does nothing.
            if (timeUtc.TimeOfDay >= entry.TimeOfDay && timeUtc.Date > entry.LastFiredDate)
                entry.LastFiredDate = timeUtc.Date;
        }
    }
}
