/*
 * Places broker orders for two kinds of request and matches positions for closing. Each
 * ExecuteAsync connects, loads the contract for SymbolId, checks the volume against it, asks
 * MarketClock whether trading is allowed, places the order, and records it in orderCache under the
 * returned order id. It then obtains an execution event and subscribes to the order id when that
 * event shows the order as accepted. The event is returned through ProcessExecution.
 * PositionCloseContext picks out a position by id.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private sealed partial class ExecutionRequest
    {
        /// <summary>
        /// The order code starts as Resources.Messages.db() with no limit price. Only a crypto buy
        /// replaces both.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> ExecuteAsync(Action onOrderPlaced)
        {
            await Client.ConnectAsync(CancelToken);

            var instrument = await Client.GetContractAsync(SymbolId, CancelToken);
            // This check needs the contract, so it must run after GetContractAsync.
            var volume = ValidateVolume(Volume, instrument);
            var orderType = Resources.Messages.db();
            double? limitPrice = null;

            if (instrument.AssetClass == AssetClass.Crypto && TradeSide == ProtoOATradeSide.Buy)
            {
                // ClientOrderId is overwritten here and later passed to PlaceOrderAsync in the
                // slot where OrderSubmissionRequest passes TimeInForce.
                ClientOrderId = Resources.Messages.qL();
                InteractiveBrokersCryptoRules.ResolveTimeInForce(true, ClientOrderId);
                var referencePrice = await Client.GetUnrealizedPnlAsync(instrument, CancelToken);
                // The value from GetUnrealizedPnlAsync serves as the reference price. The price
                // increment used is the one found for that price.
                limitPrice = (double)InteractiveBrokersCryptoRules.MarketableBuyLimit(
                    referencePrice,
                    Client.FindPriceIncrement(instrument, referencePrice));
                orderType = Resources.Messages.Cv();
            }

            var tradingAllowed = MarketClock.IsTradingAllowed(
                EnableExtendedHours,
                instrument.SecType,
                instrument.Currency,
                instrument.Symbol,
                false,
                Client.ExtendedHoursClock());

            var orderId = await Client.PlaceOrderAsync(
                instrument,
                TradeSide,
                volume,
                orderType,
                limitPrice,
                null,
                Label,
                Comment,
                CancelToken,
                ClientOrderId,
                false,
                tradingAllowed,
                onOrderPlaced);

            // The cache entry is written after placement and before SubmitOrderAsync, keyed by the
            // id that PlaceOrderAsync returned.
            Client.orderCache[orderId] = new CachedOrderRequest(instrument.Conid, TradeSide, volume, ProtoOAOrderType.Market, Label, Comment, instrument.Conid, false, false, null);

            var execution = await Client.SubmitOrderAsync(orderId, instrument, TradeSide, Label, Comment, CancelToken);
            // If the execution has no Order, the null-conditional yields null and no subscription
            // is made.
            if (execution.Order?.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                Client.EnsureSubscription(orderId);

            return Client.ProcessExecution(execution);
        }
    }

    /// <summary>
    /// Fields are filled in by the caller before ExecuteAsync. TimeInForce is passed straight
    /// through to PlaceOrderAsync.
    /// </summary>
    private sealed class OrderSubmissionRequest
    {
        public ProtoOAOrderType OrderType;
        public double? LimitPrice;
        public double? StopPrice;
        public InteractiveBrokersClient Client;
        public CancellationToken CancelToken;
        public long SymbolId;
        public long Volume;
        public bool? EnableExtendedHours;
        public ProtoOATradeSide Side;
        public string Label;
        public string Comment;
        public string TimeInForce;

        internal async Task<ProtoOAExecutionEvent> ExecuteAsync(Action onOrderPlaced)
        {
            // Prices are checked before connecting, so a bad price combination fails without a
            // connection or contract lookup.
            ValidateOrderPrices(OrderType, LimitPrice, StopPrice);
            await Client.ConnectAsync(CancelToken);

            var instrument = await Client.GetContractAsync(SymbolId, CancelToken);
            // The increment check runs only after the contract is known, because it depends on the
            // instrument.
            ValidatePriceIncrement(instrument, LimitPrice, StopPrice);
            var volume = ValidateVolume(Volume, instrument);
            // The order code depends on which of the limit and stop prices are set, not on
            // OrderType alone.
            var orderType = OrderTypeToCode(OrderType, LimitPrice, StopPrice);

            // Unlike ExecutionRequest, the fifth argument here is true when the order code equals
            // Resources.Messages.Cv(), ignoring case.
            var tradingAllowed = MarketClock.IsTradingAllowed(
                EnableExtendedHours,
                instrument.SecType,
                instrument.Currency,
                instrument.Symbol,
                string.Equals(orderType, Resources.Messages.Cv(), StringComparison.OrdinalIgnoreCase),
                Client.ExtendedHoursClock());

            var orderId = await Client.PlaceOrderAsync(
                instrument,
                Side,
                volume,
                orderType,
                LimitPrice,
                StopPrice,
                Label,
                Comment,
                CancelToken,
                TimeInForce,
                false,
                tradingAllowed,
                onOrderPlaced);

            var request = new CachedOrderRequest(instrument.Conid, Side, volume, OrderType, Label, Comment, instrument.Conid, false, false, null);
            Client.orderCache[orderId] = request;

            // The wait uses the AcceptAllOrders predicate. The order it returns decides whether a
            // broker execution is still needed.
            var order = await Client.WaitForOrderAsync(orderId, DelegateCache.Instance.AcceptAllOrders, Resources.Messages.ql(), CancelToken);

            ProtoOAExecutionEvent execution;
            // For example, an accepted order with ExecutedVolume 0 gets a locally built
            // OrderAccepted event. An accepted order with ExecutedVolume 100, or an order in any
            // other status, goes through SubmitOrderAsync.
            if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted || order.ExecutedVolume > 0L)
                execution = await Client.SubmitOrderAsync(orderId, instrument, Side, Label, Comment, CancelToken);
            else
                execution = BuildExecutionEvent(order, ProtoOAExecutionType.OrderAccepted);

            if (execution.Order?.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                Client.EnsureSubscription(orderId);

            return Client.ProcessExecution(execution);
        }
    }

    private sealed partial class PositionCloseContext
    {
        public InteractiveBrokersClient Client;
        public long? PositionId;
        public CancellationToken CancelToken;
        /// <summary>
        /// MatchesPosition compares against TargetPositionId, not the nullable PositionId. If it is
        /// left unset, only a position whose id is 0 matches.
        /// </summary>
        public long TargetPositionId;
        public ProtoOATradeSide? Side;
        public Func<ProtoOAPosition, bool> PositionFilter;

        /// <summary>
        /// Matches on position id only; Side and PositionFilter play no part here.
        /// </summary>
        internal bool MatchesPosition(ProtoOAPosition position)
        {
            return position.PositionId == TargetPositionId;
        }
    }
}
