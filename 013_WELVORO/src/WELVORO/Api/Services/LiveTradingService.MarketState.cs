/*
 * Manages per-session market state for live trading: it feeds incoming trade prints and depth
 * snapshots into a session's engine and resolves cached trading-hours state. Both feed handlers
 * take the session's market-data gate first and then its engine gate, and report any engine
 * exception only after both locks are released. ResolveMarketState and EvaluateTradingOpen each
 * keep a time-limited cache keyed by venue id and ticker. EvaluateTradingOpen uses the resolution
 * service that ResolveMarketState creates, so it returns null until ResolveMarketState has run
 * once.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Instruments;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns true only for a running or remote-running session that has a matching live position
    /// or order, and when no session in the shared map satisfies MatchesOtherSession. The context
    /// is built once so all three checks use the same session.
    /// </summary>
    private bool IsQuiescent(LiveSessionEntry inst)
    {
        var context = new SessionContext { Session = inst, Service = this };
        var status = context.Session.Status;
        bool running = status == LiveSessionStatus.Running || status == LiveSessionStatus.RemoteRunning;
        if (!running)
            return false;

        if (!GetSessionLivePositions(context.Session).Any(context.MatchesPosition) && !GetSessionOrders(context.Session).Any(context.MatchesOrder))
            return false;

        // Candidate is cleared before the scan of other sessions, so no value set by the earlier
        // checks carries into MatchesOtherSession.
        context.Candidate = null;
        return !sessions.Values.Any(context.MatchesOtherSession);
    }

    private void ProcessTradePrints(LiveSessionEntry inst, IReadOnlyList<TradePrint> trades)
    {
        // These checks run before any lock is taken, so a stopped, non-running or engine-less
        // session drops the batch without waiting on the gates.
        if (inst.Cts.IsCancellationRequested) return;
        BacktestEngine? engine = inst.Engine;
        if (inst.Status != LiveSessionStatus.Running || engine is null) return;
        Exception? failure = null;
        Symbol instrument;
        lock (inst.MarketDataProcessingGate)
        {
            if (MarketDataReceiptHasBeenProcessed(inst))
                return;

            try
            {
                // The engine gate is always taken inside the market-data gate. Depth snapshots
                // take the two gates in the same order.
                lock (inst.EngineGate)
                {
                    // The instrument is built once per batch, under the engine gate, and reused
                    // for every print.
                    instrument = BuildLiveInstrument(inst);
                    foreach (TradePrint trade in trades)
                    {
                        // Prints already applied, compared by all their values, are skipped so a
                        // replayed batch does not feed the engine twice.
                        if (!MarketTradeHasBeenProcessed(inst, trade))
                            engine.ProcessLiveMarketTrade(instrument, trade);
                    }
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }
        // The fault is reported after both locks are released, so the failure path runs without
        // holding either gate.
        if (failure is not null)
            FailProductionEngineIfStillOwned(inst, WelvoroFailureCodes.EngineFaultLiveMarketTrade, string.Empty, failure);
    }

    private void ProcessDepthSnapshot(LiveSessionEntry inst, DepthSnapshot depth)
    {
        if (inst.Cts.IsCancellationRequested) return;
        BacktestEngine? engine = inst.Engine;
        if (inst.Status != LiveSessionStatus.Running || engine is null) return;
        Exception? failure = null;
        lock (inst.MarketDataProcessingGate)
        {
            if (MarketDataReceiptHasBeenProcessed(inst))
                return;

            try
            {
                lock (inst.EngineGate)
                {
                    // A depth snapshot is applied whole. Only the receipt check above can skip it.
                    engine.ProcessLiveMarketDepth(BuildLiveInstrument(inst), depth);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }
        if (failure is not null)
            FailProductionEngineIfStillOwned(inst, WelvoroFailureCodes.EngineFaultLiveMarketDepth, string.Empty, failure);
    }

    private TradingHoursMarketState? ResolveMarketState(LiveSessionEntry inst)
    {
        // Without the symbol properties database or the hours definition store there is no
        // schedule, and null means the state is unknown.
        if (SymbolPropertiesDatabase is null || TradingHoursDefinitionStore is null) return null;

        try
        {
            var symbol = ResolveVenueId(inst);
            var ticker = inst.Symbol?.Ticker;
            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(ticker)) return null;

            var scheduleKey = symbol + WELVORO.Core.Licensing.HostIdentity.LicenseBoundaryIndicatorSeparator + ticker;
            var resolutionAt = MarketHoursClock.Invoke();
            // A cached state is reused only while the clock is strictly before its expiry.
            if (this.executionStates.TryGetValue(scheduleKey, out var cached)
                && resolutionAt < cached.ValidUntilUtc)

            {
                return cached.State;
            }

            // The resolution service is created lazily on the first cache miss and then kept.
            // EvaluateTradingOpen depends on this instance.
            TradingHoursResolutionService ??= new TradingHoursResolutionService(
                SymbolPropertiesDatabase,
                TradingHoursDefinitionStore,
                Options.Create(TradingConfiguration));

            var state = TradingHoursResolutionService.GetMarketState(symbol, ticker, resolutionAt, DepthRefreshInterval);
            // The cache lifetime is DepthRefreshTimeout, cut short at the next schedule change.
            // For example, with a 60-second timeout and a change due in 20 seconds, the entry
            // expires at the change.
            var validUntil = resolutionAt + DepthRefreshTimeout;
            if (state.NextChangeUtc is { } nextChange && nextChange < validUntil)
                validUntil = nextChange;
            this.executionStates[scheduleKey] = new CachedMarketState(state, validUntil);
            return state;
        }
        catch (Exception inner) when (inner is System.IO.IOException or System.InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            Logger.LogDebug(inner, "LiveTrading session {id}: shared trading hours resolution skipped because the definition is malformed or unavailable.", inst.Id);
            return null;
        }
    }

    /// <summary>
    /// Returns true when the extended-hours rules allow trading while the regular schedule is
    /// closed, and null otherwise. It never returns false.
    /// </summary>
    private bool? EvaluateTradingOpen(LiveSessionEntry inst, TradingHoursMarketState scheduleState)
    {
        if (scheduleState.IsOpen)
            return null;

        if (scheduleState.Layer == TradingHoursLayer.Holiday)
            return null;

        if (inst.Request.EnableExtendedHours != true)
            return null;

        if (!SupportsExtendedHoursTrading(inst))
            return null;

        var symbol = ResolveVenueId(inst);
        var ticker = inst.Symbol?.Ticker;
        if (TradingHoursResolutionService is null)
            return null;

        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(ticker))
            return null;

        var resolutionAt = MarketHoursClock.Invoke();
        var cacheKey = symbol + WELVORO.Core.Licensing.HostIdentity.LicenseBoundaryIndicatorSeparator + ticker;
        if (this.openStateCache.TryGetValue(cacheKey, out var cachedState)
            && resolutionAt < cachedState.ValidUntilUtc)
        {
            return cachedState.IsOpen ? true : null;
        }

        bool? permits = null;
        try
        {
            var isOpen = false;
            var validUntil = resolutionAt + DepthRefreshTimeout;
            // A regular change within ProximityThreshold counts as open, and the entry is cached
            // until that change.
            if (scheduleState.NextChangeUtc is { } regularChange && regularChange - resolutionAt <= ProximityThreshold)
            {
                isOpen = true;
                validUntil = regularChange;
            }
            else
            {
                // Post-close window. The state is resolved from now shifted back by PostCloseWindow. If it was
                // open and its change fell at or before now, the close was at most PostCloseWindow ago.
                var boundaryState = TradingHoursResolutionService.GetMarketState(
                    symbol,
                    ticker,
                    resolutionAt - PostCloseWindow,
                    PostCloseWindow);
                if (boundaryState is not null
                    && boundaryState.IsOpen
                    && boundaryState.NextChangeUtc is { } boundaryChange
                    && boundaryChange <= resolutionAt)
                {
                    isOpen = true;
                    // For example, with now at 10:00 and PostCloseWindow at 30 minutes, a 9:30
                    // lookup that is open with a close at 9:45 gives open until 10:15. The cap
                    // below may then shorten this.
                    validUntil = boundaryChange + PostCloseWindow;
                }
                else if (scheduleState.NextChangeUtc is { } nextChange && nextChange - ProximityThreshold < validUntil)
                {
                    validUntil = nextChange - ProximityThreshold;
                }
            }

            // Every entry, including one that is open, expires no later than DepthRefreshTimeout
            // after now.
            if (validUntil > resolutionAt + DepthRefreshTimeout)
                validUntil = resolutionAt + DepthRefreshTimeout;

            this.openStateCache[cacheKey] = new CachedOpenState(isOpen, validUntil);
            permits = isOpen ? true : null;
        }
        catch (Exception inner) when (inner is System.IO.IOException or System.InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            Logger.LogDebug(inner, "LiveTrading session {id}: extended hours schedule resolution skipped because the definition is malformed or unavailable.", inst.Id);
            permits = null;
        }
        return permits;
    }

}
