/*
 * Applies broker-reported fills and corrections to the order manager's orders, positions, trades
 * and entry commissions. Each broker fill identity is tracked in cqp with its fingerprint and
 * result, and grouped by order ID in cqq until the order ends. An identity becomes removable only
 * once its order is terminal and its fill projection is completed. At that point it is queued once
 * in cqr, and pruning drops the oldest entries beyond 4096. A broker-received asset reduction can
 * shrink a single netting crypto buy entry before its projection completes, scaling the position,
 * open trade and entry commission together.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Order lifecycle manager.
/// Manages order creation, tracking, and execution.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Returns true when the reduction is applied and false when the same reduction was already
    /// applied for this identity. A replay with a different symbol or quantity throws instead of
    /// being ignored.
    /// </summary>
    public bool ApplyBrokerReceivedAssetReduction(
        AuthoritativeBrokerFillIdentity executionIdentity,
        Symbol symbol,
        decimal reductionNativeQuantity)
    {
        if (!csc)
            throw new InvalidOperationException(
                "Authoritative broker fill tracking is not enabled.");

        RequireCompleteAuthoritativeBrokerFillIdentity(executionIdentity);
        ArgumentNullException.ThrowIfNull(symbol);

        if (reductionNativeQuantity <= decimal.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(reductionNativeQuantity),
                "Broker-received reduction must be positive.");

        if (!cqp.TryGetValue(executionIdentity, out var state))
            throw new InvalidOperationException(
                "Broker-derived execution identity has no tracked retention state.");

        var reductionSymbol = new ReductionSymbol(symbol, reductionNativeQuantity);
        var existingReduction = state.ReceivedAssetReduction;
        // This replay check runs before the projection-completed check, so an identical replay
        // still returns false after completion rather than throwing.
        if (existingReduction.HasValue)
        {
            if (existingReduction.Value != reductionSymbol)
                throw new InvalidDataException(
                    "Broker-received reduction replay does not match the existing reduction.");

            return false;
        }

        if (state.ProjectionCompleted || state.Result is null)
            throw new InvalidOperationException(
                "Broker-received reduction cannot be applied after the fill projection has completed.");

        var result = state.Result;
        var order = result.OrderEvent.Order;

        // Only one case is accepted: a crypto symbol in netting mode, where the fill is a buy of
        // that same symbol and produced exactly one entry trade event.
        if (symbol.AssetClass != AssetClass.Crypto ||
            GetAccountingMode(symbol) != PositionAccountingMode.Netting ||
            order.Symbol != symbol ||
            !order.IsBuy ||
            result.TradeEvents.Count != 1 ||
            !result.TradeEvents[0].IsEntry)
            throw new InvalidDataException(
                "Broker-received reduction requires a single netting buy entry fill for the same symbol.");

        // The reduction must leave part of both the fill and the current long position, so the
        // corrected trade quantity stays positive.
        if (reductionNativeQuantity >= state.Fingerprint.FillQuantity)
            throw new InvalidDataException(
                "Broker-received reduction must be less than the fill quantity.");

        var position = coz.GetPosition(symbol);
        if (!position.IsLong || reductionNativeQuantity >= position.Quantity)
            throw new InvalidDataException(
                "Broker-received reduction requires a long position larger than the reduction.");

        // The lookup result is not checked here; RequireCommissionCurrencyRecovery throws when no
        // trade is found, which backs the null-forgiving use below.
        cpl.TryGetValue(symbol, out var openTrade);
        RequireCommissionCurrencyRecovery(openTrade, position, symbol);

        var trade = openTrade!;
        // The fill's trade must be the open trade for the symbol and must also be stored in cpj at
        // the index that cpk gives for its ID.
        if (result.TradeEvents[0].Trade != trade ||
            !cpk.TryGetValue(trade.Id, out var tradeIndex) ||
            cpj[tradeIndex] != trade)
            throw new InvalidDataException(
                "Order manager trade index is inconsistent with the authoritative trade.");

        if (!cqm.TryGetValue(symbol, out var entryCommission) ||
            entryCommission < decimal.Zero)
            throw new InvalidDataException(
                "Broker-received reduction requires a non-negative entry commission.");

        // Commission is removed in proportion to the quantity removed. For example, a position of
        // 4 with entry commission 10 and a reduction of 1 leaves quantity 3 and commission 10 −
        // 10·1/4 = 7.5.
        var remainingQuantity = position.Quantity - reductionNativeQuantity;
        var removedCommission = entryCommission * reductionNativeQuantity / position.Quantity;
        var remainingCommission = entryCommission - removedCommission;

        var correctedTrade = trade with
        {
            Quantity = remainingQuantity
        };
        var correctedResult = result with
        {
            TradeEvents = [new TradeEvent(correctedTrade, true, null)]
        };

        // The average price is kept, so only the quantity and the commission change.
        coz.SetPosition(symbol, remainingQuantity, position.AveragePrice);
        ReplaceTrade(trade, correctedTrade);
        cpl[symbol] = correctedTrade;
        cqm[symbol] = remainingCommission;

        csj++;
        InvalidateCachedRiskExposure(symbol);
        // The state stores both the reduction and the corrected result, so later replays are
        // compared against this reduction.
        state.ApplyReceivedAssetReduction(reductionSymbol, correctedResult);
        return true;
    }

    /// <summary>
    /// Repeated calls after the first return without change. An identity is queued for eviction
    /// here only if its order was already marked terminal; otherwise queuing waits for
    /// MarkAuthoritativeBrokerFillOrderTerminal.
    /// </summary>
    public void CompleteAuthoritativeBrokerFillProjection(AuthoritativeBrokerFillIdentity executionIdentity)
    {
        RequireCompleteAuthoritativeBrokerFillIdentity(executionIdentity);

        if (!cqp.TryGetValue(executionIdentity, out var state))
            throw new InvalidOperationException(
                $"Broker-derived execution identity {executionIdentity.Source}/{executionIdentity.AccountIdentity}/{executionIdentity.DealIdentity} has no tracked retention state.");

        if (state.ProjectionCompleted)
            return;

        state.MarkProjectionCompleted();
        QueueAuthoritativeBrokerFillEviction(executionIdentity, state);
        PruneAuthoritativeBrokerFillIdentities();
    }

    private void RecordAuthoritativeBrokerFillIdentity(
        AuthoritativeBrokerFillIdentity executionIdentity,
        AuthoritativeBrokerFillFingerprint fingerprint,
        AuthoritativeBrokerFillResult result)
    {
        var state = new AuthoritativeBrokerFillIdentityState(fingerprint, result);
        cqp.Add(executionIdentity, state);

        // Fills of the same order are collected under its ID so they can all be flagged when the
        // order ends.
        if (!cqq.TryGetValue(fingerprint.OrderId, out var identities))
        {
            identities = [];
            cqq.Add(fingerprint.OrderId, identities);
        }

        identities.Add(executionIdentity);

        // A fill that completes the order immediately marks every identity recorded for that order
        // as terminal, including this one.
        if (result.OrderEvent.Order.Status == OrderStatus.Filled)
            MarkAuthoritativeBrokerFillOrderTerminal(fingerprint.OrderId);
    }

    private void MarkAuthoritativeBrokerFillOrderTerminal(long orderId)
    {
        // Removing the order's list means a later call for the same order finds nothing and
        // returns early.
        if (!cqq.Remove(
                orderId,
                out var identities))
            return;

        foreach (var identity in identities)
        {
            if (!cqp.TryGetValue(
                    identity,
                    out var state))
                continue;

            // States whose projection is not yet completed are only flagged here;
            // QueueAuthoritativeBrokerFillEviction skips them until completion.
            state.OrderTerminal = true;
            QueueAuthoritativeBrokerFillEviction(
                identity,
                state);
        }

        PruneAuthoritativeBrokerFillIdentities();
    }

    private void QueueAuthoritativeBrokerFillEviction(
        AuthoritativeBrokerFillIdentity executionIdentity,
        AuthoritativeBrokerFillIdentityState state)
    {
        // EvictionQueued stops the same identity being enqueued twice once both conditions hold.
        if (!state.OrderTerminal ||
            !state.ProjectionCompleted ||
            state.EvictionQueued)
            return;

        state.EvictionQueued = true;
        cqr.Enqueue(executionIdentity);
    }

    private void PruneAuthoritativeBrokerFillIdentities()
    {
        // At most 4096 queued identities are kept in cqp; only the oldest beyond that count are
        // dequeued and removed.
        while (cqr.Count > 4096)
        {
            var identity = cqr.Dequeue();
            if (!cqp.TryGetValue(
                    identity,
                    out var state))
                continue;

            // Conditions are checked again at removal, and identities no longer in cqp are
            // skipped.
            if (!state.EvictionQueued || !state.OrderTerminal || !state.ProjectionCompleted)
                continue;

            cqp.Remove(identity);
        }
    }

    private static void RequireCompleteAuthoritativeBrokerFillIdentity(
        AuthoritativeBrokerFillIdentity? identity)
    {
        // Each part must be non-blank and have no leading or trailing whitespace. For example, a
        // source of " X" fails because trimming changes it. A null identity also fails.
        if (identity is not null &&
            !string.IsNullOrWhiteSpace(identity.Source) &&
            identity.Source == identity.Source.Trim() &&
            !string.IsNullOrWhiteSpace(identity.AccountIdentity) &&
            identity.AccountIdentity == identity.AccountIdentity.Trim() &&
            !string.IsNullOrWhiteSpace(identity.DealIdentity) &&
            identity.DealIdentity == identity.DealIdentity.Trim())
        {
            return;
        }

        throw new InvalidDataException(
            "An authorized broker-derived fill identity must provide non-empty, unpadded source, account, and deal identities.");
    }

    private static DateTime RequireNormalizedBrokerTime(
        Order order,
        DateTime brokerTime)
    {
        // Local or Unspecified kinds are rejected even when the clock value would be correct. A
        // time equal to the submitted time is allowed.
        if (brokerTime == default || brokerTime.Kind != DateTimeKind.Utc)
            throw new InvalidDataException(
                $"Broker-derived time for order {order.Id} must be a non-default UTC timestamp.");

        if (brokerTime < order.SubmittedTime)
            throw new InvalidDataException(
                $"Broker-derived time {brokerTime:O} precedes submitted time {order.SubmittedTime:O} for order {order.Id}.");

        return brokerTime;
    }

    private Trade CreateCorrectedOpenTrade(
        Order order,
        decimal signedNativeQuantity,
        decimal price,
        DateTime entryTime,
        decimal commission,
        decimal commissionReportingCurrency)
    {
        // The sign of the quantity sets the direction, and the trade stores its magnitude. For
        // example, −2 gives a short trade of quantity 2.
        if (signedNativeQuantity == decimal.Zero || price <= decimal.Zero)
            throw new InvalidDataException(
                "Broker-derived trade fill must have non-zero native quantity and positive price.");

        return new Trade(
            order.Symbol,
            signedNativeQuantity > decimal.Zero
                ? TradeDirection.Long
                : TradeDirection.Short,
            entryTime,
            price,
            Math.Abs(signedNativeQuantity),
            GetContractSize(order.Symbol))
        {
            EntryOrderId = order.Id,
            Tag = order.Label ?? order.Tag,
            Commission = commission,
            CommissionReportingCurrency = commissionReportingCurrency
        };
    }

    private static void RequireCommissionCurrencyRecovery(
        Trade? openTrade,
        Position position,
        Symbol symbol)
    {
        // The open trade must match the position exactly in direction, absolute quantity and entry
        // price.
        if (openTrade is null ||
            openTrade.Direction != (position.IsLong
                ? TradeDirection.Long
                : TradeDirection.Short) ||
            openTrade.Quantity != Math.Abs(position.Quantity) ||
            openTrade.EntryPrice != position.AveragePrice)
        {
            throw new InvalidDataException(
                $"Broker-received reduction for symbol {symbol} requires an exact matching open trade.");
        }
    }

    public bool RejectPendingOrderFromBroker(
        long orderId,
        string reason,
        DateTime rejectionTime)
    {
        // Only orders still held in cpd are rejected; otherwise false is returned with no change.
        if (!cpd.TryGetValue(
            orderId,
            out var order))
            return false;

        // The time is validated before anything is removed, so an invalid timestamp throws without
        // changing any state.
        rejectionTime = RequireNormalizedBrokerTime(
            order,
            rejectionTime);
        RemovePendingOrder(order, removeFromNettingIndex: false);
        cqs.Remove(orderId);
        var rejected = order.Reject(reason, rejectionTime);
        ReplaceOrder(orderId, rejected);
        // Rejection ends the order, which makes its tracked fill identities eligible for eviction.
        MarkAuthoritativeBrokerFillOrderTerminal(orderId);
        // The event carries the status the order had before rejection, and it is raised only after
        // all bookkeeping is done.
        RaiseOrderStateChanged(new OrderEvent(rejected, order.Status));
        return true;
    }

    public bool SynchronizeBrokerPosition(
        Symbol symbol,
        decimal signedQuantity,
        decimal entryPrice,
        DateTime timestamp)
        => SynchronizeBrokerPositionCore(
            symbol,
            signedQuantity,
            entryPrice,
            timestamp);

    public Trade? CloseHedgePositionFromBrokerSnapshot(
        long hedgePositionId,
        DateTime timestamp)
    {
        // Hedge position IDs must be positive. A missing hedge returns null, and an existing one
        // is closed for its full quantity.
        if (hedgePositionId <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(hedgePositionId));

        var hedge = coz.GetHedgePosition(
            hedgePositionId);
        return hedge is null
            ? null
            : CloseHedgePositionPendingResult(
                hedgePositionId,
                hedge.Quantity,
                timestamp);
    }
}
