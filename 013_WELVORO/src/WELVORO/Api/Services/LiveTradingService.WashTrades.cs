/*
 * Decides whether a pending broker order and an active order on the opposite side could fill
 * against each other, links broker-reported positions to locally tracked orders, and drops
 * per-position protection state once positions are no longer open. IsWashTrade compares prices
 * obtained from TryGetOrderPrice for the broker order and TryGetExpectedPrice for the local order.
 * FindMatchingPositionId scores the tracked orders not yet bound to a broker position and picks
 * the best one. RemoveClosedPositions and PruneProtectionState both take the current open position
 * ids and clear entries for every other id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using WELVORO.Execution;
using WELVORO.Optimization;
using WELVORO.InteractiveBrokers;
using WELVORO.Screener;
using App.Conversion;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Reports a crossing whenever overlap cannot be ruled out, and compares limit prices only when
    /// both orders have a usable one. Example: with oppositeSide Buy, an active price of 1.1000 and
    /// a pending price of 1.0990 give 1.1000 &gt;= 1.0990, so the result is true. At 1.0980 against
    /// 1.0990 the result is false.
    /// </summary>
    private static bool IsWashTrade(
        ProtoOAOrder pendingOrder,
        WELVORO.Core.Models.Order sourceOrder,
        ProtoOATradeSide oppositeSide,
        ProtoOAOrderType activeOrderType)
    {
        var pendingShape = GetWashTradeOrderShape(pendingOrder.OrderType);
        var activeShape = GetWashTradeOrderShape(activeOrderType);
        // Market and stop orders have no limit bounding their fill, so they count as crossing
        // without any price check.
        if (pendingShape == WashTradeOrderShape.Market || pendingShape == WashTradeOrderShape.Stop)
            return true;

        if (activeShape == WashTradeOrderShape.Market || activeShape == WashTradeOrderShape.Stop)
            return true;

        // A missing, non-positive or rejected price also counts as crossing.
        if (!TryGetOrderPrice(pendingOrder, out var pendingLimitPrice))
            return true;

        if (!TryGetExpectedPrice(sourceOrder, activeOrderType, out var activeLimitPrice))
            return true;

        return oppositeSide == ProtoOATradeSide.Buy
            ? activeLimitPrice >= pendingLimitPrice
            : pendingLimitPrice >= activeLimitPrice;
    }

    /// <summary>
    /// Returns a price only for limit and stop-limit broker orders, and the price must be positive
    /// and accepted by TryFinitePrice. A stop-limit order falls back to its stop price when its
    /// limit price is not above zero.
    /// </summary>
    private static bool TryGetOrderPrice(ProtoOAOrder order, out decimal activeLimitPrice)
    {
        activeLimitPrice = 0m;
        return GetWashTradeOrderShape(order.OrderType) switch
        {
            WashTradeOrderShape.Limit => order.LimitPrice > 0d && TryFinitePrice(order.LimitPrice, out activeLimitPrice),
            WashTradeOrderShape.StopLimit => order.LimitPrice > 0d
                ? TryFinitePrice(order.LimitPrice, out activeLimitPrice)
                : order.StopPrice > 0d && TryFinitePrice(order.StopPrice, out activeLimitPrice),
            _ => false,
        };
    }

    /// <summary>
    /// Takes the price from the local order, with the shape decided by sourceOrderType. A
    /// stop-limit order uses its stop price only when LimitPrice is null. A LimitPrice that is
    /// present but zero or negative returns false without falling back.
    /// </summary>
    private static bool TryGetExpectedPrice(WELVORO.Core.Models.Order sourceOrder, ProtoOAOrderType sourceOrderType, out decimal activeLimitPrice)
    {
        activeLimitPrice = 0m;
        var activeShape = GetWashTradeOrderShape(sourceOrderType);
        if (activeShape == WashTradeOrderShape.Limit)
        {
            var price = sourceOrder.LimitPrice;
            if (!price.HasValue)
                return false;

            activeLimitPrice = price.Value;
            return activeLimitPrice > 0m;
        }

        if (activeShape == WashTradeOrderShape.StopLimit)
        {
            var limitPrice = sourceOrder.LimitPrice;
            if (limitPrice.HasValue)
            {
                activeLimitPrice = limitPrice.Value;
                return activeLimitPrice > 0m;
            }

            var stopPrice = sourceOrder.StopPrice;
            if (!stopPrice.HasValue)
                return false;

            activeLimitPrice = stopPrice.Value;
            return activeLimitPrice > 0m;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the broker position has no trade data or its symbol cannot be resolved. It
    /// also returns null when no tracked order qualifies.
    /// </summary>
    private long? FindMatchingPositionId(LiveSessionEntry live, ProtoOAPosition broker)
    {
        var tradeData = broker.TradeData;
        if (tradeData is null)
            return null;

        var symbolName = ResolveSymbolForHotPath(live, tradeData.SymbolId);
        if (string.IsNullOrWhiteSpace(symbolName))
            return null;

        // Any side other than Sell is treated as Buy.
        var brokerSide = tradeData.TradeSide == ProtoOATradeSide.Sell
            ? OrderDirection.Sell.ToString()
            : OrderDirection.Buy.ToString();
        var brokerLabel = tradeData.Label;
        var brokerBaseVolume = GetQuantityContract(live).ConvertTransportToNative(tradeData.Volume);
        // When the symbol id is the session's own broker symbol, the session's Symbol text is
        // compared instead of the resolved name.
        var brokerSymbol = tradeData.SymbolId == live.BrokerSymbolId ? live.Symbol.ToString() : symbolName;

        long? bestPositionId = null;
        int bestScore = int.MinValue;
        var bestCapturedAtUtc = DateTime.MinValue;
        var bestSubmittedAtUtc = DateTime.MinValue;

        // Candidates must still lack a broker position id and have a broker position entry under
        // the same key. That entry must match the instrument and direction, compared
        // case-insensitively.
        foreach (var (positionId, trackedOrder) in live.TrackedOrders)
        {
            if (trackedOrder.CTraderPositionId.HasValue)
                continue;

            if (!live.BrokerPositions.TryGetValue(positionId, out var activeEntry))
                continue;

            if (!string.Equals(activeEntry.Instrument, brokerSymbol, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.Equals(activeEntry.Direction, brokerSide, StringComparison.OrdinalIgnoreCase))
                continue;

            // A session label on the broker position excludes every tracked order whose label
            // differs.
            if (OrderTags.IsSessionLabel(brokerLabel) &&
                !string.Equals(trackedOrder.BrokerLabel, brokerLabel, StringComparison.Ordinal))
            {
                continue;
            }

            // Each weight exceeds the sum of all lower ones, so a higher criterion always wins.
            // For example, a label match alone scores 8, which beats volume plus entry plus order
            // id at 4+2+1=7.
            var score = 0;

            if (!string.IsNullOrWhiteSpace(brokerLabel) &&
                !string.IsNullOrWhiteSpace(trackedOrder.BrokerLabel) &&
                string.Equals(trackedOrder.BrokerLabel, brokerLabel, StringComparison.Ordinal))
            {
                score += 8;
            }

            // A zero broker volume earns no volume bonus, even against a zero native quantity.
            if (brokerBaseVolume > 0m && activeEntry.NativeQuantity == brokerBaseVolume)
                score += 4;

            if (string.Equals(activeEntry.Intent, OrderIntent.Entry.ToString(), StringComparison.OrdinalIgnoreCase))
                score += 2;

            if (trackedOrder.CTraderOrderId.HasValue)
                score += 1;

            // The first candidate is always taken. Ties go to the later CapturedAtUtc, then to the
            // later SubmittedAtUtc.
            var isBetter = !bestPositionId.HasValue ||
                           score > bestScore ||
                           score == bestScore && trackedOrder.CapturedAtUtc > bestCapturedAtUtc ||
                           score == bestScore && trackedOrder.CapturedAtUtc == bestCapturedAtUtc && activeEntry.SubmittedAtUtc > bestSubmittedAtUtc;
            if (isBetter)
            {
                bestPositionId = positionId;
                bestScore = score;
                bestCapturedAtUtc = trackedOrder.CapturedAtUtc;
                bestSubmittedAtUtc = activeEntry.SubmittedAtUtc;
            }
        }

        return bestPositionId;
    }

    /// <summary>
    /// Only ids present in ProtectionOrders are visited. Iterating a key array lets entries be
    /// removed during the loop.
    /// </summary>
    private void RemoveClosedPositions(LiveSessionEntry live, IEnumerable<long> openPositionIds)
    {
        // Duplicate open ids collapse into one set entry.
        var targetIds = openPositionIds.ToHashSet();
        var tracked = live.ProtectionOrders.Keys.ToArray();

        for (int i = 0; i < tracked.Length; i++)
        {
            var brokerId = tracked[i];
            if (targetIds.Contains(brokerId))
                continue;

            live.ProtectionOrders.TryRemove(brokerId, out _);
            live.ProtectionRequirementsByPosition.TryRemove(brokerId, out _);
            // Each closed id loses its protection order, requirements and protection state. Its
            // recovery record is deleted only when the session has a run id, and its position
            // tracking is then released.
            ClearProtectionState(live, brokerId);

            if (!string.IsNullOrWhiteSpace(live.StrategyRunId))
                TradeAuditStore.DeleteBrokerPositionRecovery(live.StrategyRunId, brokerId);

            ReleasePositionTracking(live, brokerId);
        }
    }

    /// <summary>
    /// Removes pending protection updates and recorded update failures for every position id not in
    /// the open set.
    /// </summary>
    private static void PruneProtectionState(LiveSessionEntry live, IEnumerable<long> openPositionIds)
    {
        var targetIds = openPositionIds.ToHashSet();
        var tracked = live.PendingProtectionUpdates.Keys.ToArray();

        for (int i = 0; i < tracked.Length; i++)
        {
            var brokerId = tracked[i];
            if (!targetIds.Contains(brokerId))
                live.PendingProtectionUpdates.TryRemove(brokerId, out _);
        }

        foreach (var brokerId in live.ProtectionUpdateFailures.Keys)
        {
            if (!targetIds.Contains(brokerId))
                live.ProtectionUpdateFailures.TryRemove(brokerId, out _);
        }
    }
}
