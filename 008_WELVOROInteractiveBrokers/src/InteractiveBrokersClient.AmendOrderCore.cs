/*
 * Amends the limit and/or stop price of an existing broker order and returns the resulting
 * execution event. AmendOrderCoreAsync loads the order into a BrokerSession and refuses orders
 * linked as closes or not in accepted status. It merges the new prices with the current ones and
 * checks them against the order type, the contract and any protective orders on the same contract.
 * It then builds a JSON payload, sends it, waits for the order to reflect the change, and passes
 * the OrderReplaced event through ProcessExecution.
 */
using WELVORO.Core.LiveBroker;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// A null limitPrice or stopPrice keeps the order's current value. onRequestSent is handed to
    /// SendRequestAsync.
    /// </summary>
    private async Task<ProtoOAExecutionEvent> AmendOrderCoreAsync(long orderId, double? limitPrice, double? stopPrice, Action onRequestSent, CancellationToken cancellationToken)
    {
        BrokerSession session = new BrokerSession();
        session.NativeOrderId = orderId;
        // Orders that orderLinkStore maps back to an entry as a close are refused before the order
        // is even fetched.
        if (orderLinkStore.TryGetEntryIdForClose(session.NativeOrderId, out _))
        {
            throw new InvalidOperationException(Resources.Messages.Ml());
        }
        session.Order = await GetOrderAsync(session.NativeOrderId, cancellationToken);
        // An unknown order or one without trade data does not throw. A synthetic OrderRejected
        // event is reported, processed and returned instead.
        if (session.Order?.TradeData == null)
        {
            ReportOrderError(Resources.Messages.MM(), null);
            ProtoOAExecutionEvent rejected = new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderRejected,
                ErrorCode = Resources.Messages.MM(),
                Order = new ProtoOAOrder
                {
                    OrderId = session.NativeOrderId
                }
            };
            ProcessExecution(rejected);
            return rejected;
        }
        // Only accepted orders can be amended. Any other status throws.
        if (session.Order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
        {
            throw new InvalidOperationException(Resources.Messages.Mm());
        }
        double? currentLimitPrice = session.Order.HasLimitPrice ? session.Order.LimitPrice : null;
        double? currentStopPrice = session.Order.HasStopPrice ? session.Order.StopPrice : null;
        // For example, limitPrice 101.5 with stopPrice null on an order whose stop is 99 gives
        // Price 101.5 and StopPrice 99.
        session.Price = limitPrice ?? currentLimitPrice;
        session.StopPrice = stopPrice ?? currentStopPrice;
        string orderType = OrderTypeToCode(session.Order.OrderType, session.Price, session.StopPrice);
        ValidateOrderPrices(session.Order.OrderType, session.Price, session.StopPrice);
        PositionSnapshot contract = await GetContractAsync(session.Order.TradeData.SymbolId, cancellationToken);
        ValidateAssetClass(contract);
        ValidatePriceIncrement(contract, session.Price, session.StopPrice);
        // The volume-based order type check runs only while nothing has executed yet.
        if (session.Order.ExecutedVolume <= 0)
        {
            ValidateOrderType(session.Order.TradeData.Volume, contract, orderType);
        }
        // The order's own id is passed so it is excluded from the protective orders it is checked
        // against.
        Trading.OrderSnapshot[] protectiveOrders = CollectProtectiveOrders(contract.Conid, new long[] { session.NativeOrderId });
        if (protectiveOrders.Length != 0)
        {
            Trading.OrderSnapshot primaryProtection = protectiveOrders.FirstOrDefault(DelegateCache.Instance.MatchesPrimaryRole);
            Trading.OrderSnapshot secondaryProtection = protectiveOrders.FirstOrDefault(DelegateCache.Instance.MatchesSecondaryRole);
            // The reference level is the merged limit price, or the stop price when there is no
            // limit.
            ValidateProtectionLevels(contract, session.Order.TradeData.TradeSide, primaryProtection.Price, secondaryProtection.Price, session.Price ?? session.StopPrice);
        }
        // The ownership record matched by native order id supplies the client order id and the
        // outside-RTH flag.
        Trading.OrderOwnership request = positionsByKey.Values.FirstOrDefault(session.HasNativeOrderId);
        Dictionary<string, object> dictionary = new Dictionary<string, object>
        {
            [Resources.Messages.dF()] = AccountCode,
            [Resources.Messages.DG()] = contract.Conid,
            [Resources.Messages.fK()] = orderType,
            [Resources.Messages.dG()] = TradeSideToCode(session.Order.TradeData.TradeSide),
            [Resources.Messages.dl()] = FromProviderPrice(session.Order.TradeData.Volume, contract),
            [Resources.Messages.MN()] = orderLabelsById.TryGetValue(session.NativeOrderId, out string value) ? value : ResolveOrderTimeInForce(contract, orderType, null)
        };
        // The client order id falls back in order: ownership record, clientIdsByOrderId, trade
        // label, then a prefix plus the order id.
        dictionary[Resources.Messages.Fi()] = request?.ClientOrderId ?? (clientIdsByOrderId.TryGetValue(session.NativeOrderId, out string value2) ? value2 : null) ?? session.Order.TradeData.Label ?? $"{Resources.Messages.Ca()}{session.NativeOrderId}";
        if (request != null && request.OutsideRth)
        {
            dictionary[Resources.Messages.Mn()] = true;
        }
        PopulateContractPayload(contract, dictionary);
        // For this order type, the stop price is sent under the same key the other branch uses for
        // the limit price, and no second price key is added.
        if (string.Equals(orderType, Resources.Messages.Cu(), StringComparison.OrdinalIgnoreCase))
        {
            // Comparisons with a null price are false, so missing and non-positive prices are left
            // out of the payload.
            if (session.StopPrice > 0.0)
            {
                dictionary[Resources.Messages.Dl()] = session.StopPrice;
            }
        }
        else
        {
            if (session.Price > 0.0)
            {
                dictionary[Resources.Messages.Dl()] = session.Price;
            }
            if (session.StopPrice > 0.0)
            {
                dictionary[Resources.Messages.Dn()] = session.StopPrice;
            }
        }
        using JsonDocument document = await SendRequestAsync($"{Resources.Messages.MO()}{Uri.EscapeDataString(configuration.AccountCode)}{Resources.Messages.Mo()}{session.NativeOrderId}", dictionary, cancellationToken, onRequestSent);
        await HandleExecutionEventAsync(document.RootElement, cancellationToken);
        // Polls until the order satisfies session.MatchesOpenOrderProtection.
        ProtoOAOrder amendedOrder = await WaitForOrderAsync(session.NativeOrderId, session.MatchesOpenOrderProtection, Resources.Messages.MP(), cancellationToken);
        // The confirmed order becomes an OrderReplaced event, and ProcessExecution's result is
        // what the caller gets back.
        ProtoOAExecutionEvent protoOAExecutionEvent = await ReducePositionAsync(amendedOrder, ProtoOAExecutionType.OrderReplaced, cancellationToken);
        return ProcessExecution(protoOAExecutionEvent);
    }
}
