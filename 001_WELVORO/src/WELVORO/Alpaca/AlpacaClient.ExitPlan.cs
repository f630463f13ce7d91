/*
 * Builds an exit plan for an open position from broker order snapshots: it picks the orders and
 * nested legs on the closing side that act as stops or take-profits, splits them into owned
 * protective orders and other exit orders, and collects their prices. FlattenOrders walks leg
 * trees recursively, and ResolveSinglePrice turns each price list into one level or an ambiguity
 * flag. Ownership is decided first from the client order id prefix and order class, then from the
 * shared orderIndex and pendingOrders lookups, which are skipped when UseCrypto is set. Any
 * malformed leg makes the whole plan throw instead of returning partial levels.
 */
using App.Collections;
using System.Buffers;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;

using System.Security.Authentication;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
                                    ILiveBrokerAccountValuesSource,
                                    ILiveBrokerEquityHistorySource,
                                    IDisposable,
                                    ILiveBrokerMinuteBarStream,
                                    ILiveBrokerMarketDataContinuitySource,
                                    ILiveBrokerLatestQuoteSource,
                                    ILiveBrokerCapabilityGate,
                                    ILiveBrokerPositionProtectionCapabilities,
                                    ILiveBrokerNativeProtectionExecutionSource,
                                    ILiveBrokerProtectionOrderSource,
                                    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
                                    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
                                    ILiveBrokerOwnedExitOrderProbe,
                                    ILiveBrokerProtectionResizePolicy
{
    private ExitPlan BuildExitPlan(Position position, IReadOnlyList<OrderSnapshot> orders)
    {
        var filter = new ExitOrderFilter { symbol = position };
        // Exits run opposite to the entry: a long position (IsShort false) has entry side Buy and
        // closing side Sell, and a short one the reverse.
        var entrySide = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        filter.side = position.IsShort ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;
        var stopPrices = new List<decimal>();
        var takeProfitPrices = new List<decimal>();
        var protectiveOrders = new List<OrderSnapshot>();
        var hasUnownedExitOrders = false;
        var invalid = false;
        foreach (var order in orders.Where(filter.MatchesSymbol))
        {
            var orderClass = order.OrderClass?.Trim().ToLowerInvariant();
            var isGroupClass = orderClass == Resources.Messages.CQ() || orderClass == Resources.Messages.Cq();
            // A group-class order that is finished, has legs, or has an entry in orderIndex is
            // treated as a linked entry and skipped further down unless an earlier branch already
            // claimed it.
            var isLinkedEntry = isGroupClass &&
                                (IsOrderFinished(order) || order.Legs is { Count: > 0 } ||
                                 orderIndex.TryGetEntry(HashOrderId(order.AlpacaOrderId), out _));

            IReadOnlyList<OrderSnapshot>? legs = null;
            var hasLegs = false;
            // An order of this class on the closing side is examined together with all of its
            // descendants.
            if (orderClass == Resources.Messages.CR() && order.Side == filter.side)
            {
                var tree = new List<OrderSnapshot> { order };
                tree.AddRange(FlattenOrders(order.Legs));
                legs = tree.AsReadOnly();
                hasLegs = true;
            }
            else
            {
                var status = order.OrderStatus;
                // An entry-side group order that filled, or that expired or was cancelled after a
                // partial fill, contributes only its legs, because the entry itself does not close
                // anything.
                var isFilledEntry = (orderClass == Resources.Messages.CQ() || orderClass == Resources.Messages.Cq()) &&
                                    order.Side == entrySide &&
                                    (status == ProtoOAOrderStatus.OrderStatusFilled ||
                                     (status is ProtoOAOrderStatus.OrderStatusExpired or ProtoOAOrderStatus.OrderStatusCancelled &&
                                      order.FilledQuantity > 0));
                if (isFilledEntry)
                {
                    var tree = new List<OrderSnapshot>();
                    tree.AddRange(FlattenOrders(order.Legs));
                    legs = tree.AsReadOnly();
                    hasLegs = true;
                }
                else
                {
                    if (isLinkedEntry) continue;
                    // A standalone owned protection order counts only while it is still open on
                    // the closing side.
                    if (IsOwnedProtectionOrder(order) && order.Side == filter.side && !IsOrderFinished(order))
                    {
                        legs = new SingleItemList<OrderSnapshot>(order);
                        hasLegs = true;
                    }
                    else
                    {
                        // Any other order counts as an exit only if it is open, on the closing
                        // side, and a limit, stop or stop-limit.
                        if (order.Side != filter.side || IsOrderFinished(order)) continue;
                        var orderType = order.OrderType;
                        if (orderType is not (ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit))
                            continue;
                        legs = new SingleItemList<OrderSnapshot>(order);
                        hasLegs = true;
                    }
                }
            }

            if (!hasLegs) continue;

            // When an owned order is already finished, its first accepted leg stands in for it; if
            // no leg qualifies, the plan cannot name a live protective order and throws.
            if (IsOwnedProtectionOrder(order))
            {
                var candidate = IsOrderFinished(order)
                    ? legs!.FirstOrDefault(DelegateCache.Instance.IsAcceptedOrder)
                    : order;
                if (candidate is null)
                    throw new InvalidOperationException(Resources.Messages.Cr() + filter.symbol.Symbol + Resources.Messages.CS());
                protectiveOrders.Add(candidate);
            }
            else
            {
                // A single unowned exit order sets this flag, whatever its prices.
                hasUnownedExitOrders = true;
            }

            var legCount = 0;
            // Only legs that pass filter.IsActiveSide are counted, so a tree with none of them
            // marks the plan invalid below.
            foreach (var leg in legs!.Where(filter.IsActiveSide))
            {
                legCount++;
                switch (leg.OrderType)
                {
                    case ProtoOAOrderType.Limit:
                        // Limit legs are take-profits; stop and stop-limit legs contribute only
                        // their stop price, and a stop-limit also needs a positive limit price to
                        // be valid.
                        if (leg.LimitPrice > 0) takeProfitPrices.Add(leg.LimitPrice.Value);
                        else invalid = true;
                        break;
                    case ProtoOAOrderType.Stop:
                        if (leg.StopPrice > 0) stopPrices.Add(leg.StopPrice.Value);
                        else invalid = true;
                        break;
                    case ProtoOAOrderType.StopLimit:
                        if (leg.StopPrice > 0 && leg.LimitPrice > 0) stopPrices.Add(leg.StopPrice.Value);
                        else invalid = true;
                        break;
                    // These types, and any type not listed, cannot be read as a single stop or
                    // take-profit level.
                    case ProtoOAOrderType.StopLossTakeProfit:
                    case ProtoOAOrderType.MarketRange:
                        invalid = true;
                        break;
                    default:
                        invalid = true;
                        break;
                }
            }

            if (legCount == 0) invalid = true;
        }

        var stop = ResolveSinglePrice(stopPrices);
        var takeProfit = ResolveSinglePrice(takeProfitPrices);
        var levels = new ProtectionLevels(stop.Price, takeProfit.Price);
        // The levels are computed first, but an invalid leg anywhere still wins and nothing is
        // returned.
        if (invalid)
            throw new InvalidOperationException(Resources.Messages.Cs() + filter.symbol.Symbol + Resources.Messages.CT());
        // Protective orders are de-duplicated by order id, ignoring case, so an id added from more
        // than one tree appears once.
        return new ExitPlan(levels,
            protectiveOrders.DistinctBy(DelegateCache.Instance.GetOrderIdD, StringComparer.OrdinalIgnoreCase).ToArray(),
            hasUnownedExitOrders, stop.IsAmbiguous || takeProfit.IsAmbiguous);
    }

    /// <summary>
    /// Yields each parent before its children, depth first, at every nesting level.
    /// </summary>
    private static IEnumerable<OrderSnapshot> FlattenOrders(IReadOnlyList<OrderSnapshot> orders)
    {
        foreach (var order in orders)
        {
            yield return order;
            foreach (var nested in FlattenOrders(order.Legs)) yield return nested;
        }
    }

    private static AmbiguousPrice ResolveSinglePrice(IEnumerable<decimal> prices)
    {
        var distinct = prices.Distinct().ToArray();
        // For example, stops 95 and 95 give price 95, not ambiguous; 95 and 94 give null and
        // ambiguous; an empty list gives null and not ambiguous.
        return new AmbiguousPrice(distinct.Length == 1 ? distinct[0] : null, distinct.Length > 1);
    }

    private bool IsOwnedProtectionOrder(OrderSnapshot order)
    {
        // The prefix checks come first and need no lookup.
        if (order.ClientOrderId?.StartsWith(Resources.Messages.Ct(), StringComparison.OrdinalIgnoreCase) == true)
            return true;
        var orderClass = order.OrderClass?.Trim();
        if (order.ClientOrderId?.StartsWith(Resources.Messages.Ch(), StringComparison.OrdinalIgnoreCase) == true)
        {
            if (string.Equals(orderClass, Resources.Messages.CQ(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(orderClass, Resources.Messages.Cq(), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // With UseCrypto set, only the prefix and class checks above can mark an order as owned.
        if (UseCrypto) return false;
        var orderId = HashOrderId(order.AlpacaOrderId);
        if (orderIndex.TryGetEntryOrderId(orderId, out _)) return true;
        if (orderIndex.TryGetOrder(orderId, out var record) && record.IsProtectiveOrder) return true;
        // Orders still in pendingOrders are checked last, through their own protective flag.
        return pendingOrders.TryGetValue(orderId, out var pending) && pending.IsProtectiveOrder;
    }

    /// <summary>
    /// Narrower than ownership: an owned order counts as tracked only if it has the prefix checked
    /// below or has already filled.
    /// </summary>
    private bool IsTrackedProtectionOrder(OrderSnapshot order)
    {
        if (!IsOwnedProtectionOrder(order)) return false;
        if (order.ClientOrderId?.StartsWith(Resources.Messages.Ct(), StringComparison.OrdinalIgnoreCase) == true)
            return true;
        return order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled;
    }

    private static DateTime? ReadNullableUtcTimestamp(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Null) return null;
        // Absent and JSON null both return null, but any other non-string, blank or unparsable
        // value throws AlpacaApiException carrying the property name; text without an offset is
        // read as UTC under the invariant culture.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) ||
            !DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            throw new AlpacaApiException(Resources.Messages.Cm() + propertyName + Resources.Messages.CU(), null, null);
        // The parsed value is marked as UTC explicitly so callers always receive a UTC kind.
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }
}
