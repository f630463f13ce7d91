/*
 * Turns an order update with fill data into the execution, deal and position messages this client
 * queues. ProcessFill runs under syncRoot. It first checks whether the fill matches a deal already
 * held in dealsById, then lets ApplyExecutionUpdate decide whether the update counts. Only after
 * that does it build and enqueue an execution event. ComputePositionUpdate derives the net
 * quantity and average entry price from the order's wire JSON and the per-symbol snapshot in
 * orderProtections, with a separate rule set when UseCrypto is on.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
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
    /// <summary>
    /// Starts from the generic order-to-execution conversion, then overrides the execution type
    /// from the event name. When a position delta is given, it also attaches a position and a deal
    /// and records the inventory adjustment, so each call with a delta has that side effect.
    /// </summary>
    private ProtoOAExecutionEvent BuildExecutionEvent(
        string eventName,
        OrderSnapshot order,
        PositionChange? positionDelta,
        JsonElement orderWire,
        string executionIdentity,
        DateTime updatedAtUtc)
    {
        var execution = ToExecutionEvent(order, null, default);

        // Names are checked in this order. Only the two rejection names set an error code, the
        // upper-cased event name.
        if (eventName == Resources.Messages.J())
        {
            execution.ExecutionType = ProtoOAExecutionType.OrderFilled;
        }
        else if (eventName == Resources.Messages.j())
        {
            execution.ExecutionType = ProtoOAExecutionType.OrderPartialFill;
        }
        else if (eventName == Resources.Messages.Z())
        {
            execution.ExecutionType = ProtoOAExecutionType.OrderCancelled;
        }
        else if (eventName == Resources.Messages.bZ())
        {
            execution.ExecutionType = ProtoOAExecutionType.OrderReplaced;
        }
        else if (eventName == Resources.Messages.cp() || eventName == Resources.Messages.cQ())
        {
            execution.ExecutionType = ProtoOAExecutionType.OrderRejected;
            execution.ErrorCode = eventName.ToUpperInvariant();
        }
        else
        {
            // Any name not matched above is reported as accepted, with the error code cleared.
            execution.ExecutionType = ProtoOAExecutionType.OrderAccepted;
            execution.ErrorCode = string.Empty;
        }

        if (positionDelta.HasValue)
        {
            execution.Position = BuildPosition(order, positionDelta.Value);
            execution.Deal = BuildDeal(order, positionDelta.Value.SymbolId, orderWire, updatedAtUtc);
            RecordInventoryAdjustment(order, positionDelta.Value, execution.Deal, executionIdentity, updatedAtUtc);
        }

        return execution;
    }

    /// <summary>
    /// Quantity and average price are read as positive decimals from the wire JSON, not from the
    /// snapshot. Volume and FilledVolume both hold that fill quantity in nano units, and all three
    /// timestamps share updatedAtUtc in milliseconds.
    /// </summary>
    private ProtoOADeal BuildDeal(OrderSnapshot order, long positionId, JsonElement orderWire, DateTime updatedAtUtc)
    {
        var filledQuantity = GetPositiveDecimal(orderWire, Resources.Messages.N(), Resources.Messages.cO());
        var filledAveragePrice = GetPositiveDecimal(orderWire, Resources.Messages.o(), Resources.Messages.cO());
        var fillVolume = ToNanoUnits(filledQuantity);
        var fillTimestamp = new DateTimeOffset(updatedAtUtc).ToUnixTimeMilliseconds();
        var orderId = HashOrderId(order.AlpacaOrderId);
        // The deal id is hashed from the order id combined with the order's filled quantity, not
        // from the event. Two reports of one order at the same filled quantity therefore get the
        // same DealId, which TryResolvePendingFill relies on.
        var stableExecutionIdentity = BuildSymbolKey(order.AlpacaOrderId, order.FilledQuantity);

        return new ProtoOADeal
        {
            DealId = HashOrderId(stableExecutionIdentity),
            OrderId = orderId,
            PositionId = positionId,
            SymbolId = positionId,
            TradeSide = order.Side,
            Volume = fillVolume,
            FilledVolume = fillVolume,
            ExecutionPrice = (double)filledAveragePrice,
            ExecutionTimestamp = fillTimestamp,
            UtcLastUpdateTimestamp = fillTimestamp,
            CreateTimestamp = fillTimestamp,
            DealStatus = ProtoOADealStatus.Filled,
        };
    }

    /// <summary>
    /// The broker's net quantity is taken as the position after the fill. The position before it is
    /// inferred by removing the signed fill, e.g. net 15 after a buy of 5 gives 10.
    /// </summary>
    private PositionChange ComputePositionUpdate(JsonElement orderWire, OrderSnapshot order, DateTime updatedAtUtc)
    {
        var filledQuantity = GetPositiveDecimal(orderWire, Resources.Messages.N(), Resources.Messages.cO());
        var filledAveragePrice = GetPositiveDecimal(orderWire, Resources.Messages.o(), Resources.Messages.cO());
        var signedNetQuantity = ParseDecimal(orderWire, Resources.Messages.co(), Resources.Messages.cO());
        var signedFillQuantity = order.Side == ProtoOATradeSide.Buy ? filledQuantity : -filledQuantity;
        var previousNetQuantity = signedNetQuantity - signedFillQuantity;
        var symbolId = ResolveSymbolId(order.Symbol);

        // The stored snapshot for the symbol is used as the "before" state, and may be absent.
        PositionSnapshot? before = orderProtections.TryGetValue(symbolId, out var stored) ? stored : null;

        if (UseCrypto)
        {
            // In crypto mode the prior quantity comes from the snapshot, 0 if none, not from the
            // wire. The leftover of net change minus fill is handed to ApplyCryptoFees.
            previousNetQuantity = before.HasValue ? before.Value.NetQuantity : 0m;
            ApplyCryptoFees(order, updatedAtUtc, signedFillQuantity, signedNetQuantity - previousNetQuantity - signedFillQuantity);

            // Crypto positions may not go short, a buy may not shrink the position, and a sell may
            // not grow it.
            if (signedNetQuantity < 0m)
                throw new WebSocketException(Resources.Messages.cq());

            if (order.Side == ProtoOATradeSide.Buy && signedNetQuantity < previousNetQuantity)
                throw new WebSocketException(Resources.Messages.cq());

            if (order.Side == ProtoOATradeSide.Sell && signedNetQuantity > previousNetQuantity)
                throw new WebSocketException(Resources.Messages.cq());
        }
        else if (before.HasValue && before.Value.NetQuantity != previousNetQuantity)
        {
            // Outside crypto mode the inferred prior quantity must equal the stored one; the
            // message carries both values.
            throw new WebSocketException(
                $"{Resources.Messages.cR()}{order.Symbol}{Resources.Messages.cr()}{previousNetQuantity}{Resources.Messages.cS()}{before.Value.NetQuantity}{Resources.Messages.By()}");
        }

        decimal averageEntryPrice;
        if (signedNetQuantity == 0m)
        {
            averageEntryPrice = 0m;
        }
        else if (previousNetQuantity == 0m || Math.Sign(signedNetQuantity) != Math.Sign(previousNetQuantity))
        {
            // A position that opens from flat or flips sign takes the fill price, e.g. 10 long,
            // sell 15, net -5 gives the fill price.
            averageEntryPrice = filledAveragePrice;
        }
        else if (Math.Abs(signedNetQuantity) > Math.Abs(previousNetQuantity))
        {
            if (!before.HasValue)
                throw new WebSocketException(Resources.Messages.cs() + order.Symbol + Resources.Messages.cT());

            // Growing the same side blends prices, e.g. 10 at 100 plus 5 at 110 gives 1550 / 15 =
            // 103.33. Crypto mode weights the new part by the net change instead of the fill
            // quantity.
            averageEntryPrice = ((Math.Abs(previousNetQuantity) * before.Value.AverageEntryPrice) + ((UseCrypto ? signedNetQuantity - previousNetQuantity : filledQuantity) * filledAveragePrice)) / Math.Abs(signedNetQuantity);
        }
        else
        {
            if (!before.HasValue)
                throw new WebSocketException(Resources.Messages.ct() + order.Symbol + Resources.Messages.cT());

            // Shrinking without flipping keeps the stored average, e.g. 10 long, sell 4, net 6
            // keeps the old price.
            averageEntryPrice = before.Value.AverageEntryPrice;
        }

        var state = new PositionSnapshot(signedNetQuantity, averageEntryPrice);
        // The prior quantity travels with the change only in crypto mode.
        return new PositionChange(symbolId, signedNetQuantity, state, UseCrypto ? previousNetQuantity : null);
    }

    private ProtoOAPosition BuildPosition(OrderSnapshot order, PositionChange delta)
    {
        // The side follows the sign of the net quantity, and zero counts as Buy.
        var tradeSide = delta.NetQuantity < 0m ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;

        // A flat result is reported as closed, with zero price and volume.
        if (delta.NetQuantity == 0m)
        {
            return new ProtoOAPosition
            {
                PositionId = delta.SymbolId,
                PositionStatus = ProtoOAPositionStatus.PositionStatusClosed,
                Price = 0d,
                UtcLastUpdateTimestamp = new DateTimeOffset(order.UpdatedAtUtc).ToUnixTimeMilliseconds(),
                TradeData = new ProtoOATradeData
                {
                    SymbolId = delta.SymbolId,
                    TradeSide = tradeSide,
                    Volume = 0,
                    Label = ResolveOrderLabel(order),
                    Comment = GetOrderComment(order),
                },
            };
        }

        return new ProtoOAPosition
        {
            PositionId = delta.SymbolId,
            PositionStatus = ProtoOAPositionStatus.PositionStatusOpen,
            Price = (double)delta.State.AverageEntryPrice,
            UtcLastUpdateTimestamp = new DateTimeOffset(order.UpdatedAtUtc).ToUnixTimeMilliseconds(),
            TradeData = BuildTradeData(
                delta.SymbolId,
                tradeSide,
                ToNanoUnits(decimal.Abs(delta.NetQuantity)),
                ResolveOrderLabel(order),
                GetOrderComment(order)),
        };
    }

    /// <summary>
    /// Returns false when ApplyExecutionUpdate rejects the update. isNewFill is true only when an
    /// execution event was actually enqueued.
    /// </summary>
    private bool ProcessFill(
        OrderSnapshot order,
        string eventName,
        DateTime updatedAtUtc,
        string executionIdentity,
        JsonElement orderWire,
        out bool isNewFill)
    {
        isNewFill = false;

        lock (syncRoot)
        {
            // A fill matching a held deal reuses its precomputed delta. The two flags passed on
            // tell ApplyExecutionUpdate which case applies.
            var isPendingFill = TryResolvePendingFill(order, eventName, updatedAtUtc, orderWire, out var pendingDelta, out var pendingDealId);
            if (!ApplyExecutionUpdate(order, eventName, updatedAtUtc, executionIdentity, orderWire, pendingDelta, !isPendingFill, isPendingFill, out var appliedDelta))
                return false;

            // The held deal is dropped once its update has been applied.
            if (isPendingFill)
                dealsById.Remove(pendingDealId);

            TrackOrderWithLegs(order);

            // These two event names update tracking but emit no execution event.
            var skipEvent = eventName == Resources.Messages.cL() || eventName == Resources.Messages.cl();
            if (skipEvent)
                return true;

            var execution = BuildExecutionEvent(eventName, order, appliedDelta, orderWire, executionIdentity, updatedAtUtc);
            // A fill resolved from a held deal is tagged with this error code and sent without a
            // position.
            if (isPendingFill)
            {
                execution.ErrorCode = Resources.Messages.cU();
                execution.Position = null;
            }

            EnqueueExecution(execution);
            isNewFill = true;
            return true;
        }
    }

    /// <summary>
    /// Applies only to the two names BuildExecutionEvent maps to OrderFilled and OrderPartialFill.
    /// It returns false when no deal with the same DealId is held.
    /// </summary>
    private bool TryResolvePendingFill(
        OrderSnapshot order,
        string eventName,
        DateTime updatedAtUtc,
        JsonElement orderWire,
        out PositionChange? positionDelta,
        out long dealId)
    {
        positionDelta = null;
        dealId = 0L;

        if (eventName != Resources.Messages.J() && eventName != Resources.Messages.j())
            return false;

        var symbolId = ResolveSymbolId(order.Symbol);
        // The candidate record is built exactly as a new deal would be, so its DealId can be
        // looked up directly.
        var record = ToDealRecord(BuildDeal(order, symbolId, orderWire, updatedAtUtc), Resources.Messages.cu());

        if (!dealsById.TryGetValue(record.DealId, out var pending))
            return false;

        // A held deal with the same id but different contents is treated as an error rather than
        // replaced.
        if (pending != record)
            throw new WebSocketException($"{Resources.Messages.cV()}{record.DealId}{Resources.Messages.cv()}");

        var signedNetQuantity = ParseDecimal(orderWire, Resources.Messages.co(), Resources.Messages.cO());

        decimal averageEntryPrice;
        // The average price is 0 when flat. It is kept when the stored net quantity already equals
        // the new one, and otherwise taken from the wire.
        if (signedNetQuantity == 0m)
            averageEntryPrice = 0m;
        else if (orderProtections.TryGetValue(symbolId, out var before) && before.NetQuantity == signedNetQuantity)
            averageEntryPrice = before.AverageEntryPrice;
        else
            averageEntryPrice = GetPositiveDecimal(orderWire, Resources.Messages.o(), Resources.Messages.cO());

        positionDelta = new PositionChange(symbolId, signedNetQuantity, new PositionSnapshot(signedNetQuantity, averageEntryPrice), null);
        dealId = record.DealId;
        return true;
    }
}
