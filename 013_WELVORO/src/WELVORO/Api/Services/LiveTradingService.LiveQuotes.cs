/*
 * Feeds live bid/ask quotes and one-minute bars into a live session, and builds requests to add
 * missing stop-loss or take-profit levels to an open position. UpdateLiveQuote stores the quote on
 * the chart session under its bar lock and invalidates the engine's cached quote under the engine
 * gate, then decides whether to broadcast it to websocket clients. HandleLiveBar compares a bar's
 * time with the latest execution cursor from ResolveLastBarTime, and sends the bar to either
 * recovery or live processing. BuildProtectionChange runs a chain of checks, each of which sets an
 * error and returns null on failure, before computing levels and wrapping them in a change event.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Massive;
using WELVORO.CTrader;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;
using WELVORO.Engine;
using WELVORO.Engine.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Screener;
using App.Datafeeds;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void UpdateLiveQuote(LiveSessionEntry session, DateTime timestamp, decimal? bid, decimal? ask, bool forceBroadcast = false)
    {
        bool changed;
        lock (session.ChartSession.BarLock)
        {
            // Only a side appearing or disappearing counts as a change, not a price move:
            // DisplayBid 1.10 with a new bid of 1.11 leaves changed false, while DisplayBid null
            // with a new bid of 1.11 sets it true.
            changed = session.ChartSession.DisplayBid.HasValue != bid.HasValue
                || session.ChartSession.DisplayAsk.HasValue != ask.HasValue;

            session.ChartSession.ResetEditorQuote();
            session.ChartSession.LastBid = bid;
            session.ChartSession.LastAsk = ask;
        }

        WELVORO.Engine.BacktestEngine? engine;
        // The engine and its symbol are read under EngineGate, which BuildProtectionChange also
        // takes around its snapshot read. Invalidation is skipped when either the engine or the
        // symbol is null.
        lock (session.EngineGate)
        {
            engine = session.Engine;
            if (engine != null)
            {
                var engineSymbol = session.EngineSymbol;
                if (engineSymbol != null)
                {
                    engine.InvalidateLiveQuote(engineSymbol);
                }
            }
        }

        // The handler is read once into a local, so the null check and the broadcast call use the
        // same instance.
        var webSocketHandler = WebSocketHandler;
        // A broadcast happens when it is forced or when quote presence changed. Otherwise it needs
        // listeners, and ShouldSampleQuoteBroadcast then passes or skips it using the session's
        // AckCount by reference and an interval derived from the number of sessions.
        if (webSocketHandler != null
            && (forceBroadcast
                || changed
                || (HasLiveQuoteListeners(session)
                    && ShouldSampleQuoteBroadcast(ref session.AckCount, GetQuoteBroadcastInterval(sessions.Count)))))
        {
            // The returned task is discarded, so the quote path does not wait for the send to
            // finish.
            _ = webSocketHandler.BroadcastLiveQuoteAsync(
                session.Id,
                session.Symbol.ToString(),
                timestamp,
                bid,
                ask,
                null,
                null,
                true);
        }
    }

    /// <summary>
    /// Returns the latest cursor across the session and, when the owner has additional instruments,
    /// their sessions and execution views. For example, a session cursor of 1000 and an instrument
    /// cursor of 1500 give 1500, converted to UTC.
    /// </summary>
    private static DateTime? ResolveLastBarTime(LiveSessionEntry session, long quoteMs)
    {
        var cursorMs = ResolveExecutionCursorMs(session, quoteMs);
        var owner = session.ExecutionOwner ?? session;

        if (owner.AdditionalInstruments.Count > 0)
        {
            foreach (var instrumentSession in GetAdditionalInstrumentSessions(owner))
            {
                var instrumentCursor = ResolveExecutionCursorMs(instrumentSession, instrumentSession.SymbolId);
                if (instrumentCursor.HasValue
                    && (!cursorMs.HasValue || instrumentCursor.Value > cursorMs.Value))
                {
                    cursorMs = instrumentCursor.Value;
                }
            }

            foreach (var instrument in owner.AdditionalInstruments)
            {
                var instrumentCursor = ResolveExecutionCursorMs(instrument.ExecutionView ?? owner, instrument.SymbolId);
                if (instrumentCursor.HasValue
                    && (!cursorMs.HasValue || instrumentCursor.Value > cursorMs.Value))
                {
                    cursorMs = instrumentCursor.Value;
                }
            }
        }

        // No cursor anywhere means there is no last bar time to compare against.
        if (!cursorMs.HasValue)
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(cursorMs.Value).UtcDateTime;
    }

    private static void HandleLiveBar(LiveSessionEntry session, Bar oneMinuteBar, long quoteMs)
    {
        var owner = session.ExecutionOwner ?? session;
        // The cursor is resolved only while the owner is running. Otherwise it stays null, and
        // only the recovery check can divert the bar.
        DateTime? executionCursor = owner.Status == LiveSessionStatus.Running
            ? ResolveLastBarTime(session, quoteMs)
            : null;

        DateTime barTime;
        // For a TradeBarBuilder consolidator, the bar is dated by the daily session close for its
        // timestamp, falling back to its EndTime when no close is found. Other consolidators use
        // the bar's own timestamp.
        if (session.ChartSession.LiveConsolidator is TradeBarBuilder)
        {
            barTime = MassiveLiveBrokerClient.GetSessionCloseUtc(Timeframe.Daily, oneMinuteBar.Timestamp)
                ?? oneMinuteBar.EndTime;
        }
        else
        {
            barTime = oneMinuteBar.Timestamp;
        }

        if (IsRecoveringHistory(session)
            || (executionCursor.HasValue && barTime <= executionCursor.Value))
        {
            // Bars at or before the execution cursor hydrate warmup/chart state
            // without opening a trade whose tick fill was never attempted.
            session.Engine.ProcessLiveRecoveryBar(oneMinuteBar);
            return;
        }

        // Only bars strictly after the cursor, or any bar when there is no cursor and no recovery
        // is under way, reach live processing.
        session.Engine.ProcessLiveBar(oneMinuteBar);
    }

    private ProtectionResult? BuildProtectionChange(
        LiveSessionEntry session,
        long positionId,
        out string? error)
    {
        error = null;

        // The venue comes from the venue options' provider id, falling back to the request's
        // broker id. After normalizing, it must match one of the three protection venue ids.
        var venueId = TradingVenueIds.Normalize(session.BrokerVenueOptions?.ProviderId ?? session.Request.BrokerId);
        var venueSupported = venueId == Localization.Messages.PrimaryProtectionVenueId()
            || venueId == Localization.Messages.SecondaryProtectionVenueId()
            || venueId == Localization.Messages.TertiaryProtectionVenueId();
        if (!venueSupported)
        {
            error = Localization.Messages.ProtectionUnsupportedPrefix()
                + GetBrokerDisplayName(session)
                + Localization.Messages.ProtectionUnsupportedSuffix();
            return null;
        }

        if (IsProtectionEditLocked(session))
        {
            error = Localization.Messages.ProtectionEditLocked();
            return null;
        }

        if (!IsBrokerReady(session))
        {
            error = GetBrokerDisplayName(session) + Localization.Messages.BrokerNotReadySuffix();
            return null;
        }

        if (!TryGetActivePosition(session, positionId, out var position) || position == null)
        {
            error = "Position not found.";
            return null;
        }

        if (!TryGetPositionSymbolId(session, positionId, out var symbolId)
            || symbolId != session.BrokerSymbolId)
        {
            error = Localization.Messages.PositionSymbolMismatch();
            return null;
        }

        if (!IsPositionOpen(session, positionId))
        {
            error = "Only open positions can be protected.";
            return null;
        }

        if (!TryLoadTrackedOrder(session, positionId, position.Label, out var requirements)
            || requirements.IsIntentionallyUnprotected)
        {
            error = Localization.Messages.ProtectionNotTracked();
            return null;
        }

        // Bit 1 marks a missing stop-loss and bit 2 a missing take-profit. A position that
        // requires both but has only a stop-loss gives a mask of 2.
        int missingMask = (requirements.RequiresStopLoss && !position.StopLoss.HasValue ? 1 : 0)
            | (requirements.RequiresTakeProfit && !position.TakeProfit.HasValue ? 2 : 0);

        if (missingMask == 0)
        {
            error = Localization.Messages.PositionAlreadyProtected();
            return null;
        }

        // Any overlap with a pending request rejects the whole change. With 2 pending and 3
        // missing, 2 & 3 = 2, so the stop-loss is refused as well.
        if (session.PendingProtectionMasks.TryGetValue(positionId, out var pendingMask)
            && (pendingMask & missingMask) != 0)
        {
            error = Localization.Messages.ProtectionAlreadyPending();
            return null;
        }

        var isLong = string.Equals(position.Side, Localization.Messages.LongSide(), StringComparison.OrdinalIgnoreCase);
        var symbol = GetEngineSymbol(session);

        PositionProtection? snapshot = null;
        var engine = session.Engine;
        if (engine != null)
        {
            // In hedging mode the snapshot is looked up by hedge position id. Otherwise null is
            // passed.
            long? entryPositionId = GetPositionAccountingMode(session) == PositionAccountingMode.Hedging
                ? GetHedgePositionId(session, positionId)
                : null;

            lock (session.EngineGate)
            {
                snapshot = engine.Orders.GetProtectionSnapshot(symbol, entryPositionId);
            }
        }

        // The kind arguments 1 and 2 match the mask bits. Each call receives the engine snapshot's
        // level, the tracked required level and the missing mask.
        var stopLoss = ComputeLevel(1, snapshot?.StopLoss, requirements.StopLoss, out var stopLossError,
            session, position, requirements, isLong, missingMask);
        var takeProfit = ComputeLevel(2, snapshot?.TakeProfit, requirements.TakeProfit, out var takeProfitError,
            session, position, requirements, isLong, missingMask);

        // The mask records which levels were actually computed, so it can be narrower than
        // missingMask. When neither was computed, the stop-loss error is reported first, then the
        // take-profit error, then a generic not-tracked message.
        var mask = (stopLoss.HasValue ? 1 : 0) | (takeProfit.HasValue ? 2 : 0);
        if (mask == 0)
        {
            error = stopLossError ?? takeProfitError ?? Localization.Messages.ProtectionNotTracked();
            return null;
        }

        // The event carries both levels and the current UTC time, and it is returned with the mask
        // and its display name.
        return new ProtectionResult(
            new PositionProtectionChangedEvent(
                symbol,
                positionId,
                stopLoss,
                takeProfit,
                DateTime.UtcNow,
                false,
                false),
            mask,
            GetProtectionMaskName(mask));
    }
}
