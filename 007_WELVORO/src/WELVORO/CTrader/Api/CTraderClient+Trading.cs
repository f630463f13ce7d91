/*
 * Builds and submits cTrader trade requests: closing a position, amending a position's stop-loss
 * and take-profit, and amending a pending order, each run through BrokerSubmissionGuard.RunAsync
 * with a flag saying whether the request is an exit. A static builder checks ids, volume, order
 * type and side for a new order, then places prices by order type. A stop-limit order is sent as a
 * stop price plus a slippage counted in whole symbol points. Entry protection is attached either
 * as absolute prices or as relative distances scaled by 100000 into longs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient
{
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default)
    {
        // The arguments are captured in a context object so the guard can invoke its
        // ClosePositionAsync2 method later; a null volume is passed through unchanged.
        var context = new ClosePositionContext
        {
            Client = this, CancelToken = cancellationToken, PositionId = positionId, Volume = volume
        };
        // markExitOrder is true only here, since closing a position is the one exit among these
        // submissions.
        return BrokerSubmissionGuard.RunAsync(context.ClosePositionAsync2, markExitOrder: true);
    }

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
    {
        // A clear flag wins over any supplied value, so a cleared level is sent as unset.
        var context = new AmendPositionContext
        {
            Client = this, CancelToken = cancellationToken, PositionId = positionId,
            StopLoss = clearStopLoss ? null : stopLoss, TakeProfit = clearTakeProfit ? null : takeProfit,
            ResetStops = clearStopLoss || clearTakeProfit
        };
        // markExitOrder is false because changing protective levels keeps the position open. With
        // clearStopLoss true and stopLoss 1.2, StopLoss is null and ResetStops is true.
        return BrokerSubmissionGuard.RunAsync(context.AmendPositionAsync, markExitOrder: false);
    }

    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default)
    {
        // The guard receives a lambda and an onSend callback that the lambda must invoke just
        // before the request goes out.
        return BrokerSubmissionGuard.RunAsync(
            async onSend =>
            {
                await RunAsync(cancellationToken);
                // The request carries no order type, so the order is read back from the broker.
                var reconcile = await ReconcileAsync(cancellationToken);
                // An order id the broker no longer reports fails here with InvalidDataException,
                // before onSend is called or anything is sent.
                var existing = reconcile.Order.FirstOrDefault(order => order.OrderId == orderId)
                    ?? throw new InvalidDataException($"cTrader reconciliation did not return order {orderId}.");
                // Symbol digits are fetched only for stop-limit orders, which need them to convert
                // a limit price into points; every other order type passes null.
                int? digits = existing.OrderType == ProtoOAOrderType.StopLimit
                    ? (await GetSymbolDetailsAsync(existing.TradeData.SymbolId, cancellationToken)).Digits
                    : null;
                var request = BuildAmendOrderRequest(configuration.AccountId, existing, limitPrice, stopPrice, digits);
                // Called after the lookups and request building, so a failure in any of them
                // leaves onSend uncalled.
                onSend();
                return await SendAsync<ProtoOAExecutionEvent>(request, ProtoOAPayloadType.ProtoOaAmendOrderReq, cancellationToken, 5, 1);
            },
            markExitOrder: false);
    }

    /// <summary>
    /// Validates every argument before building anything, so an invalid combination throws and no
    /// partial request is returned.
    /// </summary>
    internal static ProtoOANewOrderReq BuildNewOrderRequest(
        long ctidTraderAccountId,
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide tradeSide,
        long volume,
        double? limitPrice,
        double? stopPrice,
        int? symbolDigits,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null)
    {
        if (ctidTraderAccountId <= 0)
            throw new ArgumentOutOfRangeException(nameof(ctidTraderAccountId), ctidTraderAccountId, "The cTrader account id must be positive.");
        if (symbolId <= 0)
            throw new ArgumentOutOfRangeException(nameof(symbolId), symbolId, "The cTrader symbol id must be positive.");
        if (volume <= 0)
            throw new ArgumentOutOfRangeException(nameof(volume), volume, "Volume must be a positive cTrader native value.");
        // Only Limit, Stop and StopLimit pass this check; any other order type throws here.
        if (orderType is not (ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit))
            throw new ArgumentOutOfRangeException(nameof(orderType), orderType, "cTrader supports market, limit, stop, stop-limit, and market-range order constructors only.");
        if (tradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
            throw new ArgumentOutOfRangeException(nameof(tradeSide), tradeSide, "Only buy and sell trade sides are supported.");

        // Both prices are checked for finiteness and sign even when the order type later rejects
        // one of them.
        ValidatePriceArgument(limitPrice, nameof(limitPrice));
        ValidatePriceArgument(stopPrice, nameof(stopPrice));

        // Every new order is GoodTillCancel; the price fields are filled in by the switch below.
        var request = new ProtoOANewOrderReq
        {
            CtidTraderAccountId = ctidTraderAccountId,
            SymbolId = symbolId,
            OrderType = orderType,
            TradeSide = tradeSide,
            Volume = volume,
            TimeInForce = ProtoOATimeInForce.GoodTillCancel
        };

        switch (orderType)
        {
            case ProtoOAOrderType.Limit:
                // A limit order must carry a limit price and must not carry a stop price.
                if (!limitPrice.HasValue || stopPrice.HasValue)
                    throw new ArgumentException("A limit order requires a finite positive limit price and no stop price.");
                request.LimitPrice = limitPrice.Value;
                break;
            // The mirror of the limit case: a stop price is required and a limit price is refused.
            case ProtoOAOrderType.Stop:
                if (limitPrice.HasValue || !stopPrice.HasValue)
                    throw new ArgumentException("A stop order requires a finite positive stop price and no limit price.");
                request.StopPrice = stopPrice.Value;
                break;
            case ProtoOAOrderType.StopLimit:
                if (!limitPrice.HasValue || !stopPrice.HasValue)
                    throw new ArgumentException("A stop-limit order requires both a finite positive limit price and a finite positive stop price.");
                // The bounds are the same 0 to 15 range that ComputeSlippageInPoints enforces on
                // its own.
                if (symbolDigits is not (>= 0 and <= 15))
                    throw new ArgumentOutOfRangeException(nameof(symbolDigits), symbolDigits, "Symbol digits must be between 0 and 15 for a stop-limit order.");
                // The stop-limit limit price is not sent directly; it becomes SlippageInPoints,
                // its distance from the stop price.
                request.StopPrice = stopPrice.Value;
                request.SlippageInPoints = ComputeSlippageInPoints(tradeSide, stopPrice.Value, limitPrice.Value, symbolDigits.Value, nameof(limitPrice));
                break;
        }

        // Blank or whitespace-only labels and comments leave the field unset instead of sending
        // empty text.
        if (!string.IsNullOrWhiteSpace(label))
            request.Label = label;
        if (!string.IsNullOrWhiteSpace(comment))
            request.Comment = comment;

        // Passing true lets absolute-price protection be used for new orders.
        ApplyEntryProtection(request, entryProtection, true);

        return request;
    }

    private static void ApplyEntryProtection(
        ProtoOANewOrderReq request,
        BrokerEntryProtection? entryProtection,
        bool allowAbsolutePrices)
    {
        // A null protection leaves the request with no stop-loss or take-profit.
        if (entryProtection is null)
            return;

        entryProtection.EnsureValid();

        // Absolute levels are copied as prices after a decimal to double cast, and each side is
        // optional.
        if (entryProtection.Kind == BrokerEntryProtectionKind.AbsolutePrices)
        {
            if (!allowAbsolutePrices)
                throw new NotSupportedException("The cTrader NewOrderReq wire protocol has no documented native side-aware wide-stop compound field; native wide-stop submission is rejected instead of being synthesized from a stale quote.");
            if (entryProtection.StopLoss is { } absoluteStopLoss)
                request.StopLoss = (double)absoluteStopLoss;
            if (entryProtection.TakeProfit is { } absoluteTakeProfit)
                request.TakeProfit = (double)absoluteTakeProfit;
            return;
        }

        // Any kind other than the two handled here throws rather than being ignored.
        if (entryProtection.Kind != BrokerEntryProtectionKind.RelativeDistances)
            throw new NotSupportedException($"cTrader entry protection Kind={entryProtection.Kind} is not supported for new order requests.");

        // Relative distances go into the relative fields as scaled longs, so 0.0015 is sent as
        // 150.
        if (entryProtection.StopLoss is { } nativeStopLoss)
            request.RelativeStopLoss = ToScaledLong(nativeStopLoss, $"{nameof(entryProtection)}.{nameof(BrokerEntryProtection.StopLoss)}");
        if (entryProtection.TakeProfit is { } nativeTakeProfit)
            request.RelativeTakeProfit = ToScaledLong(nativeTakeProfit, $"{nameof(entryProtection)}.{nameof(BrokerEntryProtection.TakeProfit)}");
    }

    /// <summary>
    /// Scales a positive decimal by 100000 and requires the result to be a whole number that fits a
    /// long. For example, 0.00012 becomes 12, while 0.000015 becomes 1.5 and is rejected.
    /// </summary>
    internal static long ToScaledLong(decimal value, string paramName)
    {
        if (value <= 0m)
            throw new ArgumentOutOfRangeException(paramName, value, "Price must be finite and positive.");
        decimal native;
        // Decimal multiplication throws OverflowException near decimal's maximum; that is rethrown
        // as an argument error naming the parameter.
        try { native = value * 100000m; }
        catch (OverflowException) { throw new ArgumentOutOfRangeException(paramName, value, "Price cannot be represented as a positive System.Decimal cTrader relative distance."); }
        if (native != decimal.Truncate(native))
            throw new ArgumentOutOfRangeException(paramName, value, "Price must contain at most five decimal places for cTrader relative protections.");
        if (native > long.MaxValue)
            throw new ArgumentOutOfRangeException(paramName, value, "Price must contain at most five decimal places for cTrader relative protections.");
        return (long)native;
    }

    /// <summary>
    /// Turns the gap between stop and limit into whole points at the symbol's precision. For a buy
    /// with stop 1.1000, limit 1.1005 and 4 digits: 0.0005 / 0.0001 = 5 points.
    /// </summary>
    internal static int ComputeSlippageInPoints(
        ProtoOATradeSide tradeSide,
        double stopPrice,
        double limitPrice,
        int symbolDigits,
        string paramName)
    {
        if (tradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
            throw new ArgumentOutOfRangeException(nameof(tradeSide), tradeSide, "Only buy and sell trade sides are supported.");
        if (symbolDigits < 0 || symbolDigits > 15)
            throw new ArgumentOutOfRangeException(nameof(symbolDigits));

        ValidatePriceArgument(stopPrice, nameof(stopPrice));
        ValidatePriceArgument(limitPrice, paramName);

        // Both prices are converted to decimal so the division and the whole-number test below are
        // done in base-ten arithmetic.
        decimal stop = (decimal)stopPrice;
        decimal limit = (decimal)limitPrice;
        // A buy needs its limit above the stop and a sell needs it below, so equal prices are
        // refused for both sides.
        if (tradeSide == ProtoOATradeSide.Buy && limit <= stop)
            throw new ArgumentException("A buy stop-limit order requires a limit price above the stop price.", paramName);
        if (tradeSide == ProtoOATradeSide.Sell && limit >= stop)
            throw new ArgumentException("A sell stop-limit order requires a limit price below the stop price.", paramName);

        decimal denominator = PowerOfTen(-symbolDigits);
        decimal slippage = Math.Abs(limit - stop) / denominator;
        // With 4 digits, a distance of 0.00055 gives 5.5 points and is rejected instead of
        // rounded.
        if (slippage != decimal.Truncate(slippage))
            throw new ArgumentException(
                $"Stop-limit distance {Math.Abs(limit - stop)} is not a whole number of cTrader points at {symbolDigits} symbol digits. Provide a limit price whose distance is exact at the broker symbol precision.",
                paramName);
        if (slippage <= 0m || slippage > int.MaxValue)
            throw new ArgumentOutOfRangeException(paramName, limitPrice, "The stop-limit distance must be a positive number of points that fits the cTrader slippage field.");

        return (int)slippage;
    }

    /// <summary>
    /// Null means the price was not supplied and is accepted; NaN, infinities, zero and negatives
    /// throw.
    /// </summary>
    private static void ValidatePriceArgument(double? value, string paramName)
    {
        if (value.HasValue)
        {
            if (!double.IsFinite(value.Value) || value.Value <= 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Price values must be finite and positive.");
        }
    }

    /// <summary>
    /// Builds the power by repeated exact decimal multiply or divide by ten. For example, -4
    /// divides 1 four times, giving 0.0001, and 0 returns 1.
    /// </summary>
    private static decimal PowerOfTen(int power)
    {
        decimal result = 1m;
        if (power >= 0)
        {
            int exponent = 0;
            while (exponent < power)
            {
                result *= 10m;
                exponent++;
            }
        }
        else
        {
            int exponent = 0;
            while (exponent > power)
            {
                result /= 10m;
                exponent--;
            }
        }
        return result;
    }
}
