/*
 * Decides how live trading sessions treat protective stop and limit orders, and rebuilds order
 * bookkeeping during broker recovery. EvaluateProtectionOrders picks which side of a session's
 * open entries, buy or sell, counts as protected. It tries tie-breakers in turn: which side has
 * entries, broker working orders, locally labelled orders, and finally entry id order.
 * SelectRecoveredOrderIds and ResolveOrderIdForDeal rebuild entry and exit records from filled
 * orders and cTrader execution events. The latter injects a synthetic filled exit into the engine
 * under the session's engine gate. TryBuildEntryProtection turns request parameters into
 * absolute-price or fill-relative protection after checking what the broker supports.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Data;
using WELVORO.Optimization;
using WELVORO.Screener;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.Alpaca;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.InteractiveBrokers;
using WELVORO.Api.Services.Notifications;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Licensing.Client;
using Google.Protobuf;
using Microsoft.Data.Sqlite;
namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns false only when neither side has open entries; otherwise sets isBuySide through a
    /// chain of tie-breakers, each used only when the previous one cannot tell the sides apart.
    /// </summary>
    private bool EvaluateProtectionOrders(LiveSessionEntry session, out bool isBuySide)
    {
        var buyEntryIds = GetOpenEntryIds(session, true);
        var sellEntryIds = GetOpenEntryIds(session, false);
        var hasBuyEntries = buyEntryIds != null && buyEntryIds.Length > 0;
        var hasSellEntries = sellEntryIds != null && sellEntryIds.Length > 0;
        // Exactly one side has open entries, so that side wins without looking at any orders.
        if (hasBuyEntries != hasSellEntries)
        {
            isBuySide = hasBuyEntries;
            return true;
        }

        if (!(hasBuyEntries && hasSellEntries))
        {
            isBuySide = false;
            return false;
        }

        // The broker check runs only when the symbol id is positive and the client exposes working
        // protection orders; otherwise control goes straight to the local check.
        if (session.BrokerSymbolId > 0 && WELVORO.Core.LiveBroker.LiveBrokerCapabilities.TryGet<WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource>(session.BrokerClient, out var protectionSource))
        {
            var workingOrders = protectionSource.GetWorkingProtectionOrders(session.BrokerSymbolId);
            var buyKeys = buyEntryIds.ToHashSet();
            var sellKeys = sellEntryIds.ToHashSet();
            // A working order with no parent id is compared as 0, so it counts only if 0 is among
            // the entry ids.
            var buyProtected = workingOrders.Any(order => order.IsBuy && buyKeys.Contains(order.ParentOrderId ?? 0));
            var sellProtected = workingOrders.Any(order => !order.IsBuy && sellKeys.Contains(order.ParentOrderId ?? 0));
            // If both or neither side are protected at the broker, control falls through to the
            // locally tracked orders.
            if (buyProtected != sellProtected)
            {
                isBuySide = buyProtected;
                return true;
            }
        }

        // Local protection means a Stop or Limit order with exactly the protective label; orders
        // with other labels are ignored.
        var protectiveOrders = session.LiveOrders.Values.Where(order => (order.OrderType == nameof(WELVORO.Core.Models.OrderType.Stop) || order.OrderType == nameof(WELVORO.Core.Models.OrderType.Limit)) && string.Equals(order.Label, WELVORO.Api.Services.ProtectivePriceLimits.MsOrderLabel, StringComparison.Ordinal)).ToArray();
        var buyLocal = protectiveOrders.Any(order => order.Side == nameof(WELVORO.Core.Models.OrderDirection.Buy));
        var sellLocal = protectiveOrders.Any(order => order.Side == nameof(WELVORO.Core.Models.OrderDirection.Sell));
        if (buyLocal != sellLocal)
        {
            isBuySide = buyLocal;
            return true;
        }

        // Last resort when both sides stay ambiguous: the side whose last array element is higher
        // wins, and ties go to buy; e.g. last buy 120 against last sell 95 gives buy.
        isBuySide = buyEntryIds[buyEntryIds.Length - 1] >= sellEntryIds[sellEntryIds.Length - 1];
        return true;
    }

    /// <summary>
    /// Collects deal ids of filled entry orders that match the symbol and direction, merges in
    /// already recovered ids, and returns them ascending without duplicates, capped at 500.
    /// </summary>
    internal static long[] SelectRecoveredOrderIds(IEnumerable<Order> orders, Symbol instrument, OrderDirection expectedDirection, Func<long, long?> getDealId, IEnumerable<long>? recoveredEntryIds = null)
    {
        // getDealId may return null or a non-positive id; such orders are dropped before merging.
        var ordered = orders
            .Where(order => order.Symbol == instrument
                && order.Status == OrderStatus.Filled
                && order.Intent == OrderIntent.Entry
                && order.Direction == expectedDirection)
            .Select(order => getDealId(order.Id))
            .Where(dealId => dealId.HasValue && dealId.Value > 0)
            .Select(dealId => dealId!.Value);

        // Ids passed in recoveredEntryIds are merged as given, without the positive-id filter.
        var recovered = recoveredEntryIds ?? Array.Empty<long>();
        var orderedEntryIds = ordered
            .Concat(recovered)
            .Distinct()
            .Order()
            .ToArray();
        // Having nothing to recover is treated as invalid data rather than returned as an empty
        // array.
        if (orderedEntryIds.Length == 0)
        {
            throw new InvalidDataException(global::Localization.Messages.dvu());
        }

        if (orderedEntryIds.Length <= 500)
        {
            return orderedEntryIds;
        }

        // Keeps the 500 largest ids: with 600 sorted ids the result is positions 100 to 599.
        return orderedEntryIds[^500..];
    }

    /// <summary>
    /// Returns null for executions outside recovery or with an incomplete deal, and throws when
    /// deal and order disagree. Otherwise it injects a synthetic filled exit order into the engine
    /// and returns that order's local id.
    /// </summary>
    private static long? ResolveOrderIdForDeal(
        LiveSessionEntry session,
        ProtoOAExecutionEvent ev)
    {
        if (!IsRecoveringExecution(session, ev))
        {
            return null;
        }

        var deal = ev.Deal;
        if (deal is null || deal.DealId <= 0 || deal.FilledVolume <= 0 || deal.ExecutionTimestamp <= 0)
        {
            return null;
        }

        var order = ev.Order;
        // The deal must belong to the event's order, the session's symbol and the same side, and
        // cannot fill more volume than the order carries.
        if (deal.OrderId != order.OrderId
            || deal.SymbolId != session.BrokerSymbolId
            || deal.TradeSide != order.TradeData.TradeSide
            || order.TradeData.Volume < deal.FilledVolume)
        {
            throw new InvalidDataException(global::Localization.Messages.dvv());
        }

        // The local order id is read back from the broker order label. If that id is tracked and
        // bound to a different positive broker order id, this execution is treated as closing that
        // other order.
        var localOrderId = ParseLabelOrderId(order.TradeData.Label);
        long? resolvedOrderId = null;
        var executedByOtherOrder = false;
        if (localOrderId.HasValue && session.TrackedOrders.TryGetValue(localOrderId.Value, out var state))
        {
            resolvedOrderId = state.CTraderOrderId;
            if (resolvedOrderId.HasValue && resolvedOrderId.Value > 0)
            {
                executedByOtherOrder = resolvedOrderId.Value != order.OrderId;
            }
        }

        // Restart deals store -1 for buy and 1 for sell. An execution not tied to another order
        // must match a restart deal on both this sign and the broker order id.
        var sideSign = deal.TradeSide == ProtoOATradeSide.Buy ? -1 : 1;
        if (!executedByOtherOrder && !session.RestartDeals.Any(entry => entry.Value.Item1 == sideSign && entry.Value.Item2 == order.OrderId))
        {
            throw new InvalidDataException(global::Localization.Messages.dvv());
        }

        // The position read, the checks and the injection all happen inside one lock on the
        // session's engine gate.
        lock (session.EngineGate)
        {
            var eng = session.Engine ?? throw new InvalidDataException(global::Localization.Messages.dvW());
            var dir = deal.TradeSide != ProtoOATradeSide.Buy ? OrderDirection.Sell : OrderDirection.Buy;
            var symbol = GetEngineSymbol(session);
            var position = eng.Positions.GetPosition(symbol);
            var fillQ = GetQuantityContract(session).ConvertTransportToNative(deal.FilledVolume);
            if (executedByOtherOrder)
            {
                // When closing another order, that local order must be a filled entry on the same
                // symbol in the opposite direction to this deal.
                var existing = eng.Orders.AllOrders.SingleOrDefault(candidate => candidate.Id == localOrderId);
                if (existing is null
                    || existing.Intent != OrderIntent.Entry
                    || existing.FilledQuantity <= 0
                    || existing.Symbol != symbol
                    || existing.Direction == dir)
                {
                    throw new InvalidDataException(global::Localization.Messages.dvw());
                }
            }

            // Records lots for the deal when it cannot simply reduce the position: the position is
            // flat, has the same direction, or is smaller than the fill. E.g. long 10 with a sell
            // fill of 4 is not recorded, but a sell fill of 12 or any buy fill is.
            if (position.Quantity == 0 || (position.Quantity > 0) == (dir == OrderDirection.Buy) || fillQ > Math.Abs(position.Quantity))
            {
                session.RecoveredDealLots[deal.DealId] = GetQuantityContract(session).ConvertNativeToLots(fillQ);
            }

            // The synthetic exit uses the order's full volume, not the deal's filled volume, and
            // is stamped with the deal's execution time.
            var q = GetQuantityContract(session).ConvertTransportToNative(order.TradeData.Volume);
            var synthetic = WELVORO.Core.Models.Order.Market(symbol, q, dir, DateTimeOffset.FromUnixTimeMilliseconds(deal.ExecutionTimestamp).UtcDateTime, OrderIntent.Exit, null, order.TradeData.Label, null, null, null, OrderSubmissionSource.BrokerRecovery) with
            {
                Status = OrderStatus.Filled,
                Tag = global::Localization.Messages.dvX()
            };
            eng.Orders.InjectRecoveredPendingOrder(synthetic);
            // Replaces any broker id taken from the tracked state, so the caller receives the
            // engine id of the synthetic order.
            resolvedOrderId = synthetic.Id;
        }

        return resolvedOrderId;
    }

    /// <summary>
    /// Succeeds with null protection when no protection parameters are given. Fails with error set
    /// when a parameter cannot be read, when absolute and distance forms are mixed, or when the
    /// broker lacks the needed capability.
    /// </summary>
    private bool TryBuildEntryProtection(
        LiveSessionEntry session,
        IReadOnlyDictionary<string, object> parameters,
        OrderDirection direction,
        out EntryProtection? protection,
        out string? error,
        bool mutateSessionSnapshot = false,
        decimal? referenceDistance = null)
    {
        protection = null;
        error = null;

        if (!GetDecimal(parameters, global::Localization.Messages.dmr(), out var hasSl, out var slDecimal, ref error))
        {
            return false;
        }

        if (!GetDecimal(parameters, global::Localization.Messages.dmt(), out var hasTp, out var tpDecimal, ref error))
        {
            return false;
        }

        if (!GetDecimal(parameters, global::Localization.Messages.dvx(), out var hasSlDist, out var slDistDecimal, ref error))
        {
            return false;
        }

        if (!GetDecimal(parameters, global::Localization.Messages.dvY(), out var hasTpDist, out var tpDistDecimal, ref error))
        {
            return false;
        }

        // Non-short-circuit operators; all four values were already read, so the result equals
        // that of || and &&.
        var absoluteActive = hasSl | hasTp;
        var distanceActive = hasSlDist | hasTpDist;
        if (!absoluteActive && !distanceActive)
        {
            return true;
        }

        if (absoluteActive & distanceActive)
        {
            error = global::Localization.Messages.dvy();
            return false;
        }

        // A missing broker client counts as supporting no protection kinds.
        var brokerCapabilities = session.BrokerClient?.EntryProtectionCapabilities ?? EntryProtectionCapabilities.None;
        var stopLoss = mutateSessionSnapshot ? global::Localization.Messages.ahR() : global::Localization.Messages.RB();

        // Support is checked per kind and also depends on mutateSessionSnapshot.
        bool SupportsProtection(BrokerEntryProtectionKind kind) => brokerCapabilities.Supports(kind, mutateSessionSnapshot);

        if (!distanceActive)
        {
            if (!SupportsProtection(BrokerEntryProtectionKind.AbsolutePrices))
            {
                // The error text depends on whether the broker supports the other protection form
                // instead.
                error = SupportsProtection(BrokerEntryProtectionKind.RelativeDistances)
                    ? DescribeSession(session) + global::Localization.Messages.dWA() + stopLoss + global::Localization.Messages.dWB()
                    : DescribeSession(session) + global::Localization.Messages.dvZ() + stopLoss + global::Localization.Messages.dvz();
                return false;
            }

            decimal? stopLossPrice = hasSl ? slDecimal : null;
            decimal? takeProfitPrice = hasTp ? tpDecimal : null;
            // CheckOrderRequest may change the stop and target prices through ref before they are
            // stored. The reference distance is passed only when mutateSessionSnapshot is true.
            if (!CheckOrderRequest(session, session.BrokerSymbolId, direction == OrderDirection.Buy, ref stopLossPrice, ref takeProfitPrice, false, false, out var requestError, mutateSessionSnapshot ? referenceDistance : null))
            {
                error = requestError;
                return false;
            }

            protection = EntryProtection.AbsolutePrices(stopLossPrice, takeProfitPrice);
            return true;
        }

        if (!SupportsProtection(BrokerEntryProtectionKind.RelativeDistances))
        {
            error = SupportsProtection(BrokerEntryProtectionKind.AbsolutePrices)
                ? DescribeSession(session) + global::Localization.Messages.dWA() + stopLoss + global::Localization.Messages.dWa()
                : DescribeSession(session) + global::Localization.Messages.dvZ() + stopLoss + global::Localization.Messages.dvz();
            return false;
        }

        // Distance protection skips CheckOrderRequest; only the distances that were supplied are
        // set.
        protection = EntryProtection.FillRelativeDistances(hasSlDist ? slDistDecimal : null, hasTpDist ? tpDistDecimal : null);
        return true;
    }
}
