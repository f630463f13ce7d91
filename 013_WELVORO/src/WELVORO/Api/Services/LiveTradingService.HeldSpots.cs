/*
 * Decides whether an incoming spot quote is withheld from normal processing, replays held quotes
 * for one symbol, and derives position exposure, broker order ids and stop-loss/take-profit
 * protection for a live session. While holding is on, ShouldHoldSpot queues matching spots in
 * context.HeldSpots. ReplayHeldSpots drains that queue through ProcessSpotEvent and returns the
 * first failure instead of throwing. IsProtectionApplicable matches broker orders against the
 * protection that BuildPositionProtection derives.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static bool ShouldHoldSpot(LiveSessionEntry session, MarketContext context, ProtoOASpotEvent spot)
    {
        // Interlocked.Read gives an atomic 64-bit read, because this value can be written from
        // another thread.
        long activeSymbolId = Interlocked.Read(ref context.ActiveSymbolId);

        if (context.IsHoldingSpots)
        {
            if (spot.SymbolId != session.SymbolId && spot.SymbolId != activeSymbolId)
            {
                return false;
            }

            // Caps the queue at 100000 entries by dropping the oldest spot, so the 100001st spot
            // evicts the first one.
            if (context.HeldSpots.Count >= 100000)
            {
                context.HeldSpots.Dequeue();
            }

            // The queue keeps a clone, so the held spot does not depend on the incoming event
            // instance.
            context.HeldSpots.Enqueue(spot.Clone());
            return true;
        }

        if (spot.SymbolId == session.SymbolId)
        {
            var cutoff = context.StaleSpotCutoffUtc;
            // Outside holding mode, a spot for the session's own symbol is held only before the
            // stale cutoff and only if it has a timestamp. For example, with the last accepted
            // spot at 10:00:05, a spot stamped 10:00:03 that arrives before the cutoff returns
            // true.
            if (!cutoff.HasValue || DateTime.UtcNow >= cutoff.Value || !spot.HasTimestamp)
            {
                return false;
            }

            var lastAccepted = session.LastAcceptedSpotTimestampUtc;
            if (!lastAccepted.HasValue)
            {
                return false;
            }

            return DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime < lastAccepted.Value;
        }

        // A symbol id of zero or less is never held.
        if (spot.SymbolId <= 0)
        {
            return false;
        }

        if (spot.SymbolId == context.PreviousSymbolId || spot.SymbolId == context.NextSymbolId)
        {
            return true;
        }

        return spot.SymbolId == activeSymbolId;
    }

    private Exception ReplayHeldSpots(LiveSessionEntry session, MarketContext context, long symbolId)
    {
        // Takes a snapshot and clears the queue, so spots for other symbols are dropped and not
        // kept for a later replay.
        var heldSpots = context.HeldSpots.ToArray();
        context.HeldSpots.Clear();

        foreach (var spot in heldSpots)
        {
            if (spot.SymbolId != symbolId)
            {
                continue;
            }

            if (session.Cts.IsCancellationRequested)
            {
                continue;
            }

            // Checks the flag under the recovery gate, so a recovery that has started routes this
            // spot into its buffer instead of processing it here.
            lock (session.MarketDataRecoveryGate)
            {
                if (session.MarketDataRecoveryInProgress)
                {
                    session.MarketDataRecoverySpotBuffer.Enqueue(spot);
                    continue;
                }
            }

            // A spot older than the last accepted one is skipped. If LastAcceptedSpotTimestampUtc
            // is null, the lifted comparison is false and the spot is processed.
            if (spot.HasTimestamp &&
                DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime < session.LastAcceptedSpotTimestampUtc)
            {
                continue;
            }

            try
            {
                this.ProcessSpotEvent(session, spot);
            }
            catch (Exception ex)
            {
                // Stops at the first failure. The remaining held spots are lost because the queue
                // was already cleared.
                return ex;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns (0, empty) until the engine exists and is ready. Otherwise it returns the signed
    /// exposure and the ids of pending orders not held by the continuous-futures algorithm.
    /// </summary>
    private static (decimal Signed, IReadOnlyList<long> Ids) GetPositionSummary(LiveSessionEntry session)
    {
        var engine = session.Engine;
        if (engine == null || !session.IsEngineReady)
        {
            return (0m, Array.Empty<long>());
        }

        var collector = new OrderIdCollector();
        collector.HeldOrderIds = new HashSet<long>();

        var continuousFutures = session.ContinuousFutures;
        if (continuousFutures != null)
        {
            // Held ids are gathered under the futures gate before the engine gate is taken, so the
            // two locks are never nested here.
            lock (continuousFutures.Gate)
            {
                foreach (var order in continuousFutures.HeldAlgorithmOrders)
                {
                    collector.HeldOrderIds.Add(order.Id);
                }
            }
        }

        lock (session.EngineGate)
        {
            collector.Symbol = GetTradingSymbol(session);

            var positions = engine.Positions;
            var executionPositions = positions as ExecutionAccountPositionManager;
            // Uses the per-symbol mode when positions come from an execution account manager,
            // otherwise the manager's single mode.
            var mode = executionPositions != null
                ? executionPositions.GetMode(collector.Symbol)
                : positions.Mode;

            // In hedging mode, exposure is summed across each hedge position. In netting mode it
            // is the one net quantity.
            decimal signed = mode == PositionAccountingMode.Hedging
                ? positions.GetHedgePositions(collector.Symbol).Sum(DelegateCache.HedgePositionExposure)
                : positions.GetPosition(collector.Symbol).Quantity;

            List<long> ids = engine.Orders.PendingOrders
                .Where(collector.IsUnheldPendingOrder)
                .Select(order => order.Id)
                .ToList();

            return (signed, ids);
        }
    }

    private static long? ResolveBrokerOrderId(LiveSessionEntry session, long orderId)
    {
        // The tracked cTrader id takes precedence over the live order's broker id. Non-positive
        // ids count as absent.
        if (session.TrackedOrders.TryGetValue(orderId, out var tracked) && tracked.CTraderOrderId > 0)
        {
            return tracked.CTraderOrderId;
        }

        if (session.LiveOrders.TryGetValue(orderId, out var order) && order.BrokerOrderId > 0)
        {
            return order.BrokerOrderId;
        }

        return null;
    }

    private PositionProtection2 BuildPositionProtection(LiveSessionEntry session, AccountPositionSnapshot snapshot)
    {
        EngineContext context = default;
        context.Session = session;
        context.StopLoss = null;
        context.TakeProfit = null;

        // Because every assignment uses ??=, the first value found wins. Without account-level
        // protection, protective orders are loaded first and take precedence. With it, position
        // levels come first and protective orders only fill the gaps.
        var accountLevelProtection = UsesAccountLevelProtection(context.Session);
        if (!accountLevelProtection)
        {
            LoadProtectiveOrders(ref context);
        }

        // Under account-level protection, account positions are used only when the account's
        // signed contracts equal the session's.
        if (!accountLevelProtection || snapshot.AccountSignedContracts == snapshot.SignedContracts)
        {
            foreach (var position in snapshot.AccountPositions)
            {
                if (position.HasStopLoss && position.StopLoss > 0d)
                {
                    context.StopLoss ??= NormalizeProtectionPrice(position.StopLoss, ref context);
                }

                if (position.HasTakeProfit && position.TakeProfit > 0d)
                {
                    context.TakeProfit ??= NormalizeProtectionPrice(position.TakeProfit, ref context);
                }

                if (context.Session.ProtectionLevelsByPositionId.TryGetValue(position.PositionId, out var levels))
                {
                    context.StopLoss ??= levels.StopLoss;
                    context.TakeProfit ??= levels.TakeProfit;
                }
            }
        }

        if (UsesAccountLevelProtection(context.Session))
        {
            LoadProtectiveOrders(ref context);
        }

        if (!context.StopLoss.HasValue && !context.TakeProfit.HasValue)
        {
            return null;
        }

        // A signed size of zero or less is treated as short.
        return new PositionProtection2(context.StopLoss, context.TakeProfit, snapshot.SignedContracts > 0m);
    }

    private static bool IsProtectionApplicable(ProtoOAOrder order, PositionProtection2 protection)
    {
        if (protection is null)
            return false;

        if (order.TradeData == null)
            return false;

        // A long position is closed by a sell, a short one by a buy.
        var closingSide = protection.IsLong ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        if (order.TradeData.TradeSide != closingSide)
            return false;

        var sl = protection.StopLoss;
        var tp = protection.TakeProfit;

        switch (order.OrderType)
        {
            case ProtoOAOrderType.Limit:
                // Limit orders are compared with the take-profit, stop and stop-limit orders with
                // the stop-loss.
                return order.HasLimitPrice && tp.HasValue && PriceMatches(order.LimitPrice, tp.Value);

            case ProtoOAOrderType.Stop:
            case ProtoOAOrderType.StopLimit:
                return order.HasStopPrice && sl.HasValue && PriceMatches(order.StopPrice, sl.Value);

            default:
                return false;
        }
    }
}
