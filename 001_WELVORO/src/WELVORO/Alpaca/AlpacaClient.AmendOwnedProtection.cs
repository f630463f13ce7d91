/*
 * Places one protective exit order against an open position and returns its snapshot. It validates
 * the requested levels and quantity, takes the exit side opposite the position, and builds a
 * request dictionary whose fields depend on which of stop loss and take profit are set. A
 * ProtectionState is registered under the client order id before dispatch, and removed on failure.
 * On success it is also stored in pendingOrders by hashed order id, and rejected, expired,
 * cancelled or already filled orders are turned into exceptions.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private async Task<OrderSnapshot> AmendOwnedProtectionAsync(
        Position position,
        decimal quantity,
        ProtectionLevels protection,
        ProtectionMode? mode,
        CancellationToken cancellationToken,
        string label,
        string comment,
        long positionId)
    {
        _ = ToNanoUnits(quantity);

        // At least one level must be set; every later branch relies on this.
        if (!protection.StopLoss.HasValue && !protection.TakeProfit.HasValue)
            throw new InvalidOperationException(Resources.Messages.jV());

        // Short positions reject any fractional quantity, longs only when both levels are set. A
        // long of 1.5 with a stop alone passes, but with both levels it throws.
        if (position.IsShort)
        {
            if (HasFraction(quantity))
                throw new InvalidOperationException(Resources.Messages.jv());
        }
        else if (protection.StopLoss.HasValue && protection.TakeProfit.HasValue && HasFraction(quantity))
        {
            throw new InvalidOperationException(Resources.Messages.ln());
        }

        // A long yields Buy and exit Sell; a short the reverse. Levels are validated against the
        // position side, not the exit side.
        var positionSide = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        var exitSide = position.IsShort ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;
        ValidateProtectionLevels(positionSide, protection);

        // A blank or whitespace label or comment falls back to a resource prefix followed by the
        // symbol.
        var orderLabel = !string.IsNullOrWhiteSpace(label) ? label : Resources.Messages.cA() + position.Symbol;
        var orderComment = !string.IsNullOrWhiteSpace(comment) ? comment : Resources.Messages.ca() + position.Symbol;
        // The same client order id goes into the request and keys the subscription, tying later
        // events to this state.
        var clientOrderId = CreateClientOrderId(position.Symbol, orderComment, true);

        var payload = new Dictionary<string, object>
        {
            [Resources.Messages.D()] = position.Symbol,
            [Resources.Messages.N()] = FormatPrice(quantity),
            [Resources.Messages.k()] = FormatTradeSide(exitSide),
            [Resources.Messages.lL()] = HasFraction(quantity) ? Resources.Messages.lb() : Resources.Messages.lB(),
            [Resources.Messages.bt()] = clientOrderId
        };

        // With both levels, an extra field is set and WriteProtectionPayload writes both prices; a
        // single level writes one price under its own key.
        if (protection.StopLoss.HasValue && protection.TakeProfit.HasValue)
        {
            payload[Resources.Messages.bV()] = Resources.Messages.CR();
            payload[Resources.Messages.i()] = Resources.Messages.cC();
            WriteProtectionPayload(payload, protection);
        }
        else if (protection.StopLoss.HasValue)
        {
            payload[Resources.Messages.i()] = Resources.Messages.cb();
            payload[Resources.Messages.bT()] = FormatValidatedPrice(protection.StopLoss.Value);
        }
        else
        {
            payload[Resources.Messages.i()] = Resources.Messages.cC();
            payload[Resources.Messages.bs()] = FormatValidatedPrice(protection.TakeProfit.Value);
        }

        var state = new ProtectionState(
            orderLabel,
            orderComment,
            ResolveSymbolId(position.Symbol),
            exitSide,
            utcClock(),
            true,
            true,
            positionId);
        // Registered before the request is sent, so the state exists by the time any response
        // arrives.
        AddSubscription(clientOrderId, state);

        OrderSnapshot response;
        try
        {
            response = await DispatchPayloadAsync(payload, cancellationToken, mode, null).ConfigureAwait(false);
        }
        catch (AlpacaApiException exception) when (exception.IsIndeterminate)
        {
            // The outcome is unknown, so the subscription is kept in case the order was created.
            throw;
        }
        catch
        {
            // Removal happens only if the id still maps to this same state.
            RemoveSubscriptionIfMatches(clientOrderId, state);
            throw;
        }

        var order = ResolveOrderSnapshot(response, out _, false);
        var orderKey = HashOrderId(order.AlpacaOrderId);
        // Stored before the status checks, so the entry stays even when the checks below throw.
        pendingOrders[orderKey] = state;

        if (order.OrderStatus is ProtoOAOrderStatus.OrderStatusRejected
            or ProtoOAOrderStatus.OrderStatusExpired
            or ProtoOAOrderStatus.OrderStatusCancelled)
        {
            // A terminal status means no live protection exists, so the subscription is dropped.
            RemoveSubscriptionIfMatches(clientOrderId, state);
            throw new AlpacaApiException(
                $"{Resources.Messages.lO()}{position.Symbol}{Resources.Messages.lo()}{order.OrderStatus}{Resources.Messages.dy()}",
                null,
                null);
        }

        if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled)
        {
            var message = string.Concat(Resources.Messages.Cr(), position.Symbol, Resources.Messages.lP());
            LogFailure(Resources.Messages.lp(), message, null);
            throw new AlpacaApiException(message, null, null);
        }

        // Reached only for an order that is neither terminal nor filled.
        RecordPositionNote(position.Symbol, exitSide, orderKey, orderLabel, orderComment, order.UpdatedAtUtc);
        return order;
    }
}
