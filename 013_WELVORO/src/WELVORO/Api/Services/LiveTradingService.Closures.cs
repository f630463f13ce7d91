/*
 * Nested helper classes that each carry a few caller-set fields and one predicate or action, so
 * the live trading service can hand them on as closures. They rank a session's broker sync status,
 * decide whether a live order can be placed, replay chart bars into a session, and match a closed
 * trade to a trade event's exit. They also send a position protection amend through an owned-entry
 * path or a plain one, and filter engine orders, broker orders and deals. Every field must be
 * assigned before its method is called, because the methods read them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Status text is compared by exact string equality. Two texts map to 0 and 1, three others
        /// map to 2, and anything else maps to 3, including a null status.
        /// </summary>
        internal int ClassifyBrokerSyncStatus(LiveSessionEntry view)
        {
            string status = view.BrokerSyncStatus;
            if (status == Messages.ErrorText.bsT())
                return 0;
            if (status == Messages.ErrorText.dkT())
                return 1;
            if (status == Messages.ErrorText.dSh()
                || status == Messages.ErrorText.DeS()
                || status == Messages.ErrorText.ahR())
                return 2;
            return 3;
        }

        /// <summary>
        /// An order needs a positive broker id and a status equal to one text, ignoring case. It
        /// then qualifies through either of two order types or a positive stop or limit price. For
        /// example, id 5 with a matching status, another type, StopPrice 0 and LimitPrice 1.25
        /// returns true, while a null id returns false.
        /// </summary>
        internal bool IsPlaceableOrder(LiveOrderDto order)
        {
            long? brokerOrderId = order.BrokerOrderId;
            // Zero and negative ids are rejected as well as a missing one.
            if (!brokerOrderId.HasValue || brokerOrderId.GetValueOrDefault() <= 0L)
                return false;

            if (!string.Equals(order.Status, Messages.ErrorText.eJj(), StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(order.OrderType, Messages.ErrorText.aqZ(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.OrderType, Messages.ErrorText.aqy(), StringComparison.OrdinalIgnoreCase))
                return true;

            if (order.StopPrice > 0m)
                return true;

            return order.LimitPrice > 0m;
        }
    }

    private sealed class ChartBarReplay
    {
        public List<Bar> Bars;
        public LiveSessionEntry Session;
        public DateTime StartTime;
        public bool IsWarmup;

        internal void ReplayBars()
        {
            // Bars that fail the check against StartTime are skipped entirely, so they neither
            // change state nor count.
            foreach (var bar in Bars)
            {
                if (!LiveTradingService.A(bar, StartTime))
                    continue;

                // With a consolidator present, the raw bar goes only to it. Otherwise the engine
                // gets the bar tagged with the session symbol, and the bar is added to the recent
                // list, capped at MaxChartBars.
                if (Session.ChartSession.LiveConsolidator != null)
                {
                    Session.ChartSession.LiveConsolidator.A(bar);
                }
                else
                {
                    Session.Engine.ProcessLiveBar(bar.WithSymbol(LiveTradingService.Bt(Session)), true);
                    Session.ChartSession.AppendRecentBar(bar, Session.MaxChartBars);
                }

                // During warmup the last processed minute is set one minute before the bar's end,
                // so a bar ending 10:05 stores 10:04.
                if (IsWarmup)
                    Session.ChartSession.LastProcessedMinuteBarTimestamp = bar.EndTime.AddMinutes(-1d);

                // This counts every accepted bar in either branch, warmup or not.
                Session.ChartSession.WarmupBarsProcessed++;
            }
        }
    }

    private sealed class TradeExitMatcher
    {
        public TradeEvent SourceEvent;
        public LiveTradeDto ExpectedTrade;

        internal bool IsMatchingTradeExit(LiveTradeDto trade)
        {
            // The source trade itself is never its own match.
            if (trade.Id == SourceEvent.Trade.Id)
                return false;

            if (trade.IsOpen
                || !string.Equals(trade.Symbol, ExpectedTrade.Symbol, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(trade.Direction, ExpectedTrade.Direction, StringComparison.OrdinalIgnoreCase)
                || !LiveTradingService.a(trade.Quantity, ExpectedTrade.Quantity)
                || !trade.ExitTime.HasValue)
                return false;

            // The source trade must have an exit time, or Value throws. Exits up to 1 ms apart in
            // either direction match: 0.8 ms does, 1.5 ms does not.
            TimeSpan gap = trade.ExitTime.Value - SourceEvent.Trade.ExitTime.Value;
            return Math.Abs(gap.TotalMilliseconds) <= 1d;
        }
    }

    private sealed class ProtectionAmendRequest
    {
        public LiveSessionEntry Session;
        public PositionProtectionChangedEvent ProtectionEvent;
        public bool AmendStarted;
        public bool UseOwnedAmend;
        public long? PositionId;
        public (long[], LiveBrokerOwnedEntry[], long?)? OwnedEntries;
        public decimal? StopLoss;
        public decimal? TakeProfit;

        internal Task<ProtoOAExecutionEvent> AmendProtectionAsync(CancellationToken cancellationToken)
        {
            // Set before any broker call, so it stays true even if the call throws.
            AmendStarted = true;
            double? stopLoss = (double?)StopLoss;
            double? takeProfit = (double?)TakeProfit;

            // The owned path is used only when requested and the broker client exposes the
            // capability; otherwise the plain amend runs. OwnedEntries and PositionId must hold
            // values here or Value throws.
            if (UseOwnedAmend
                && LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(Session.BrokerClient, out var ownedAmend))
            {
                var owned = OwnedEntries.Value;
                // Tuple items are passed as Item1 first, then Item3 and Item2 after the token.
                return ownedAmend.AmendOwnedPositionProtectionAsync(
                    PositionId.Value,
                    owned.Item1,
                    stopLoss,
                    takeProfit,
                    ProtectionEvent.ClearStopLoss,
                    ProtectionEvent.ClearTakeProfit,
                    cancellationToken,
                    owned.Item3,
                    owned.Item2);
            }

            return Session.BrokerClient.AmendPositionProtectionAsync(
                PositionId.Value,
                stopLoss,
                takeProfit,
                ProtectionEvent.ClearStopLoss,
                ProtectionEvent.ClearTakeProfit,
                cancellationToken);
        }
    }

    private sealed class OrderEvaluationContext
    {
        public Symbol TargetSymbol;
        public OrderDirection Direction;
        public LiveBrokerQuantityContract QuantityContract;
        public OrderTargetState2 Reserved;

        /// <summary>
        /// Order ids already present in the reserved map are excluded even when every other
        /// condition holds.
        /// </summary>
        internal bool MatchesOrder(Order order)
        {
            bool matches = order.Symbol.Equals(TargetSymbol)
                && order.Direction == Direction
                && order.Status is OrderStatus.Pending or OrderStatus.PartiallyFilled
                && order.Intent is OrderIntent.Entry or OrderIntent.ScaleIn;
            if (!matches)
                return false;

            return !Reserved.A.uhh.ContainsKey(order.Id);
        }
    }

    private sealed class OwnedOrderFilter
    {
        public LiveSessionEntry Session;
        public OrderDirection Direction;
        public LiveBrokerQuantityContract QuantityContract;

        /// <summary>
        /// The criteria match MatchesOrder, but the symbol comes from the session and nothing
        /// reserved is excluded.
        /// </summary>
        internal bool MatchesOwnedOrder(Order order)
        {
            return order.Symbol.Equals(LiveTradingService.Bt(Session))
                && order.Direction == Direction
                && order.Status is OrderStatus.Pending or OrderStatus.PartiallyFilled
                && order.Intent is OrderIntent.Entry or OrderIntent.ScaleIn;
        }
    }

    private sealed class PositionOrderFilter
    {
        public bool IsStopped;
        public LiveSessionEntry Session;
        public LiveTradingService Owner;
        public HashSet<string> TradeKeys;
        public HashSet<long> OrderIds;
        public bool IsEnabled;
        public HashSet<long> PositionIds;
        public LiveVenueConnectionOptions VenueOptions;
        public string VenueName;
        public HashSet<long> DealOrderIds;
        public Dictionary<long, ProtoOAOrder> OrdersById;

        internal bool IsOrderRelevant(ProtoOAOrder order)
        {
            // A stopped filter treats every order as relevant. Otherwise any of the trade-data
            // checks or membership in OrderIds is enough.
            if (IsStopped
                || LiveTradingService.A(Session, order.TradeData)
                || LiveTradingService.A(order.TradeData, TradeKeys)
                || LiveTradingService.a(Session, order.TradeData)
                || LiveTradingService.A(order, OrderIds)
                || OrderIds.Contains(order.OrderId))
                return true;

            // Position-id matching is a fallback used only when enabled and the position id is
            // positive.
            if (!IsEnabled || order.PositionId <= 0L)
                return false;

            return PositionIds.Contains(order.PositionId);
        }

        internal bool IsDealRelevant(ProtoOADeal deal)
        {
            if (IsStopped)
                return true;

            // A positive order id is tried first, directly against DealOrderIds, then through the
            // order it names in OrdersById.
            if (deal.OrderId > 0L)
            {
                if (DealOrderIds.Contains(deal.OrderId))
                    return true;

                if (OrdersById.TryGetValue(deal.OrderId, out var order)
                    && (LiveTradingService.A(Session, order.TradeData)
                        || LiveTradingService.A(order.TradeData, TradeKeys)))
                    return true;
            }

            // Deals fall back to position ids like orders do. For example, OrderId 0, PositionId
            // 7, enabled, with PositionIds {7} returns true.
            if (!IsEnabled || deal.PositionId <= 0L)
                return false;

            return PositionIds.Contains(deal.PositionId);
        }
    }
}
