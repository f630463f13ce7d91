/*
 * Places market and pending orders for a position by checking that the client is not disposed,
 * validating input and passing the request to one of three dispatch paths. Market orders without
 * protection go to DispatchMarketOrder, and pending orders go to DispatchPendingOrder. Market
 * orders carrying a stop loss or take profit go to PlaceProtectedMarketOrderAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long positionId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, bool? isReduceOnly = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // No symbol name is passed here (null), unlike PlaceOrderAsync, which forwards its symbol
        // to the same dispatcher.
        return await DispatchPendingOrder(positionId, orderType, side, volume, limitPrice, stopPrice, label, comment, null, cancellationToken, isReduceOnly);
    }

    public async Task<ProtoOAExecutionEvent> PlaceOrderAsync(string symbolName, ProtoOAOrderType orderType, long positionId, ProtoOATradeSide side, long volume, double? stopLoss, double? takeProfit, string? comment, string? label, CancellationToken cancellationToken)
    {
        // This check runs before ThrowIfDisposed, so a blank symbol raises ArgumentException even
        // on a disposed client.
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            throw new ArgumentException(Resources.Messages.OB(), Resources.Messages.Ob());
        }

        ThrowIfDisposed();

        if (orderType == ProtoOAOrderType.Market)
        {
            // Market orders skip the pending-type check, and reduce-only is left unset (null) on
            // this path.
            return await DispatchMarketOrder(positionId, side, volume, comment, label, symbolName, cancellationToken, null).ConfigureAwait(false);
        }

        // Only Stop and StopLimit count as pending here; any other non-market type, Limit
        // included, throws NotSupportedException.
        var isPendingType = orderType is ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit;
        if (!isPendingType)
        {
            throw new NotSupportedException(Resources.Messages.OC());
        }

        return await DispatchPendingOrder(positionId, orderType, side, volume, stopLoss, takeProfit, comment, label, symbolName, cancellationToken, null).ConfigureAwait(false);
    }

    public async Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long positionId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, double? stopLoss = null, double? takeProfit = null, bool? isReduceOnly = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // A stop loss or a take profit alone is enough to take the protected path; the doubles
        // become decimal absolute prices.
        if (stopLoss.HasValue || takeProfit.HasValue)
        {
            var protection = BrokerEntryProtection.AbsolutePrices((decimal?)stopLoss, (decimal?)takeProfit);
            return await PlaceProtectedMarketOrderAsync(positionId, side, volume, protection, label, comment, isReduceOnly, cancellationToken);
        }

        // With no protection requested, the order is dispatched with a null symbol name.
        return await DispatchMarketOrder(positionId, side, volume, label, comment, null, cancellationToken, isReduceOnly);
    }
}
