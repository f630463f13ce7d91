/*
 * Routes live market data and lifecycle signals from a host into the engine. Each public entry
 * point first calls EnsureContractive, which throws unless the engine is run-scoped with both an
 * algorithm and a config. Ticks are filtered against each symbol's AddedAtUtc before they reach
 * ProcessTick. Quotes update the order manager's execution prices, while trade and depth data go
 * only to algorithms that implement the matching consumer interface. Warmup is closed by
 * CompleteLiveWarmup or signalled early by PrepareLiveAlgorithmForCheckpointRestore, and the
 * liveWarmupSignaled flag keeps these two methods from both raising OnWarmupComplete.
 * FinalizeLiveRun publishes the end event, computes metrics and detaches the run scope in a
 * finally block.
 */
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Feeds a bar to every consolidator keyed to its symbol, coarsest timeframe first (for
    /// example, 1h before 15m), and asks each one to flush if its period is complete at the bar's
    /// end time.
    /// </summary>
    private void ConsolidateBar(Bar bar)
    {
        if (!isActive)
        {
            return;
        }

        // With no consolidators registered, this skips the LINQ query entirely.
        if (barConsolidators.Count == 0) return;

        var consolidators = barConsolidators
            .Where(kvp => kvp.Key.Symbol == bar.Symbol)
            .OrderByDescending(kvp => kvp.Key.Timeframe.ToTimeSpan());

        foreach (var kvp in consolidators)
        {
            kvp.Value.Update(bar);
            kvp.Value.FlushIfCompleted(bar.EndTime);
        }
    }

    public void ProcessLiveTick(Tick tick)
    {
        EnsureContractive();

        if (loaders is not null)
        {
            // When loaders are present, the symbol's AddedAtUtc acts as a cutoff, matched against
            // the tick symbol's string value. A symbol that is missing from config yields null, so
            // its ticks are not filtered.
            var warmupCompletedAtUtc = config!.Symbols
                .FirstOrDefault(symbol => symbol.Symbol == tick.Symbol.Value)
                ?.AddedAtUtc;
            if (warmupCompletedAtUtc.HasValue && tick.Timestamp < warmupCompletedAtUtc.Value)
            {
                return;
            }
        }

        // The warmup-complete callback runs before ProcessTick, so the algorithm receives this
        // tick after the signal.
        if (ShouldCompleteLiveWarmup(tick.Timestamp))
        {
            algorithm?.OnWarmupComplete();
        }

        ProcessTick(tick);
    }

    public void ProcessLiveMarketTrade(Symbol symbol, TradePrint trade)
    {
        EnsureContractive();

        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(trade);

        // An algorithm that does not consume trades returns here, before the subscription check,
        // so an unsubscribed symbol does not throw in that case.
        if (algorithm is not IMarketTradeConsumer marketTradeConsumer)
        {
            return;
        }

        EnsureMarketDataSymbolIsSubscribed(symbol);

        // Subscribed symbols can still be muted. A suppressed symbol is dropped silently rather
        // than throwing.
        if (IsMarketDataSuppressed(symbol))
        {
            return;
        }

        marketTradeConsumer.OnMarketTrade(symbol, trade);
    }

    public void ProcessLiveMarketDepth(Symbol symbol, DepthSnapshot depth)
    {
        EnsureContractive();

        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(depth);

        if (algorithm is not IMarketDepthConsumer marketDepthConsumer)
        {
            return;
        }

        EnsureMarketDataSymbolIsSubscribed(symbol);

        if (IsMarketDataSuppressed(symbol))
        {
            return;
        }

        marketDepthConsumer.OnMarketDepth(symbol, depth);
    }

    public bool AlgorithmConsumesMarketTrades => algorithm is IMarketTradeConsumer;
    public bool AlgorithmConsumesMarketDepth => algorithm is IMarketDepthConsumer;

    private void EnsureMarketDataSymbolIsSubscribed(Symbol symbol)
    {
        // A symbol counts as subscribed only if it has an entry in symbolToFinestTimeframe.
        if (!symbolToFinestTimeframe.ContainsKey(symbol))
        {
            throw new ArgumentException($"Symbol {symbol} is not subscribed to backtest.", nameof(symbol));
        }
    }

    /// <summary>
    /// Takes the latest bid/ask quote for the tick's symbol and updates the order manager's execution prices.
    /// This should be called by the host every time a live quote tick arrives.
    /// </summary>
    /// <remarks>
    /// Live quote ticks must use <c>TickType.BidAsk</c> and carry both <see cref="Tick.BidPrice"/> and
    /// <see cref="Tick.AskPrice"/>.
    /// </remarks>
    public void ObserveLiveQuote(Tick quoteTick)
    {
        EnsureContractive();

        ArgumentNullException.ThrowIfNull(quoteTick);
        // Both sides of the quote are required because the order manager receives the bid and the
        // ask separately.
        if (quoteTick.TickType != TickType.BidAsk
            || quoteTick.BidPrice is null
            || quoteTick.AskPrice is null)
        {
            throw new ArgumentException(
                "Live resolver quote ticks must use TickType.BidAsk. Trade prints are not resolver quote data.",
                nameof(quoteTick));
        }

        // Engine time and order-manager execution time move to the quote timestamp before the
        // prices are recorded, so the recorded prices share that timestamp.
        currentTime = quoteTick.Timestamp;
        orderManager.SetExecutionTime(quoteTick.Timestamp);

        orderManager.ObserveResolvedExecutionPrices(
            quoteTick.Symbol,
            quoteTick.Timestamp,
            quoteTick.BidPrice!.Value,
            quoteTick.AskPrice!.Value);
    }

    /// <summary>
    /// Clears the live execution prices held for the symbol.
    /// </summary>
    public void InvalidateLiveQuote(Symbol symbol)
    {
        EnsureContractive();
        EnsureMarketDataSymbolIsSubscribed(symbol);
        orderManager.InvalidateExecutionPrices(symbol);
    }

    public void PrepareLiveAlgorithmForCheckpointRestore()
    {
        EnsureContractive();

        // This does nothing unless warmup is still pending and OnWarmupComplete has not yet been
        // raised.
        if (!isLiveWarmupPending)
        {
            return;
        }

        if (liveWarmupSignaled)
        {
            return;
        }

        // If no data has advanced currentTime, it still holds its default value, and the
        // configured StartDate is used as the warmup end instead.
        var warmupEndTime = currentTime == default ? config!.StartDate : currentTime;

        // Pending bars up to the warmup end are drained before OnStart, and the flag is cleared so
        // that OnStart runs only once across this method and CompleteLiveWarmup.
        if (algorithmStartPending)
        {
            DrainBars(NativeCore, warmupEndTime);
            algorithmStartPending = false;
            if (algorithm is not null)
            {
                algorithm.OnStart();
            }
        }

        algorithm?.OnWarmupComplete();
        liveWarmupSignaled = true;
    }

    public void CompleteLiveWarmup()
    {
        EnsureContractive();

        if (!isLiveWarmupPending)
        {
            return;
        }

        var warmupEndTime = currentTime == default ? config!.StartDate : currentTime;

        // This marks native warmup and clears the pending flag. It does not reset
        // liveWarmupSignaled, so an earlier checkpoint preparation still suppresses the second
        // callback below.
        NativeCore.MarkWarmupComplete(warmupEndTime);
        isLiveWarmupPending = false;
        _liveState?.CompleteWarmup();

        if (algorithmStartPending)
        {
            DrainBars(NativeCore, warmupEndTime);
            algorithmStartPending = false;
            algorithm?.OnStart();
        }

        logger?.LogInformation("[BacktestEngine] Live warmup initialized with an ephemeral zero-cost account.");

        // If PrepareLiveAlgorithmForCheckpointRestore already raised OnWarmupComplete, the call is
        // skipped here.
        if (liveWarmupSignaled)
        {
            return;
        }

        algorithm?.OnWarmupComplete();
    }

    public BacktestResult FinalizeLiveRun(string? reason = null, bool invokeEndCleanup = true)
    {
        EnsureContractive();
        // The finally block detaches run-scoped algorithms and clears isRunScoped even if OnEnd,
        // trade closing or metrics throw. After that, EnsureContractive rejects further calls.
        try
        {
            eventBus.Publish(new EndEvent(currentTime, reason));

            if (invokeEndCleanup)
            {
                algorithm.OnEnd();

                // Open trades are closed at GetClosePrice only when the config asks for it and end
                // cleanup is enabled.
                if (config?.ClosePositionsOnEnd == true)
                {
                    orderManager.CloseAllOpenTrades(GetClosePrice);
                }
            }

            var result = CalculateMetrics(config!);
            return result;
        }
        finally
        {
            if (algorithm is IRunScopedAlgorithm runScoped)
            {
                runScoped.DetachFromExecutionContext();
            }

            isRunScoped = false;
        }
    }

    /// <summary>
    /// Recovery hydration only: injects a position that already exists at the venue.
    /// This must never be used as an algorithm-initiated live order path.
    /// </summary>
    public void InjectRecoveredPosition(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime)
    {
        // The hedge position id is discarded here.
        InjectRecoveredPositionAndReturnHedgePositionId(symbol, signedQuantity, entryPrice, entryTime);
    }

    public long? InjectRecoveredPositionAndReturnHedgePositionId(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime)
        => InjectRecoveredPositionAndReturnHedgePositionId(symbol, signedQuantity, entryPrice, entryTime, stopLoss: null, takeProfit: null);

    public long? InjectRecoveredPositionAndReturnHedgePositionId(
        Symbol symbol,
        decimal signedQuantity,
        decimal entryPrice,
        DateTime entryTime,
        decimal? stopLoss,
        decimal? takeProfit)
    {
        EnsureContractive();
        EnsureSymbolIsSubscribed(symbol);

        // The order manager creates the open position with the optional stop loss and take profit,
        // and returns the hedge position id, or null.
        var hedgePositionId = orderManager.RecoveryInjectOpenPosition(symbol, signedQuantity, entryPrice, entryTime, stopLoss, takeProfit);

        // Seeds the native core's price for the symbol with the entry price, leaving the remaining
        // two price arguments null.
        NativeCore.UpdateTickPrice(GetNativeSymbolId(symbol), entryPrice, null, null);

        return hedgePositionId;
    }

    private void EnsureContractive()
    {
        // All three conditions must hold, so a missing algorithm or config throws even while the
        // engine is run-scoped.
        if (isRunScoped && algorithm is not null && config is not null)
        {
            return;
        }

        throw new InvalidOperationException(
            $"{nameof(BacktestEngine)} must be driven through {nameof(BacktestExecution)} before core methods are used. " +
            $"Direct {nameof(BacktestEngine)} execution is not supported.");
    }

    /// <summary>
    /// The native core is created on first access and reused after that.
    /// </summary>
    private NativeBacktestCore NativeCore => nativeCore ??= CreateNativeCore();
}
