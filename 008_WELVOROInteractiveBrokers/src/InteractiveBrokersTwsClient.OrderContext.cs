/*
 * Places a new entry order with optional take-profit and stop-loss children through the TWS client
 * for the symbol and side held in the order context. ExecuteAsync checks configuration,
 * protection, contract, trading hours and prices before it takes any lock. It then holds the
 * session gate and a static per-path semaphore while it checks existing positions and cancelled
 * orders. Inside those locks it builds the order records, links the protection ids to the entry
 * id, saves state, runs the caller's continuation and hands the records to
 * RunProtectionAmendAsync.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// TWS API <see cref="IInteractiveBrokersClient"/>, additionally
/// implementing <see cref="ILiveBrokerAccountValuesSource"/>,
/// <see cref="ILiveBrokerPositionUnrealizedPnlSource"/> and
/// <see cref="ILiveBrokerAccountPositions"/>.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial class OrderContext
    {
        /// <summary>
        /// The continuation runs while both locks are held, after state is saved and before the
        /// orders are handed on, so the caller sees the registered orders before any result
        /// returns.
        /// </summary>
        public async Task<ProtoOAExecutionEvent> ExecuteAsync(Action continuation)
        {
            if (Client.configuration.CryptoOnly) throw new NotSupportedException(Resources.Messages.RF());
            Protection.EnsureValid();
            // Only protection given as absolute prices is accepted; any other kind is rejected
            // even when EnsureValid passes.
            if (Protection.Kind != BrokerEntryProtectionKind.AbsolutePrices) throw new NotSupportedException(Resources.Messages.Rf());
            await Client.ConnectAsync(CancelToken).ConfigureAwait(false);
            await Client.GetAccountCurrencyAsync(CancelToken).ConfigureAwait(false);
            var contract = await Client.RequestContractDetailsAsync(SymbolId, CancelToken).ConfigureAwait(false);
            Client.ValidateSecurityType(contract);
            InteractiveBrokersTwsClient.EnsureNotExpired(contract);
            if (contract.SecurityType == Resources.Messages.Df()) throw new NotSupportedException(Resources.Messages.RG());
            MarketClock.EnsureTradingAllowed(EnableExtendedHours, contract.SecurityType, contract.Currency, contract.Name, Client.ExtendedHoursClock());
            // The side check runs only after the contract lookup, so a bad side still costs a
            // connection and contract request.
            if (TradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)) throw new ArgumentException(Resources.Messages.Rb(), Resources.Messages.dG());
            var amount = InteractiveBrokersTwsClient.NormalizeQuantity(contract, Volume);
            InteractiveBrokersTwsClient.ValidateOrderPrices(contract, OrderType, LimitPrice, StopPrice);
            // Market orders pass no reference price; otherwise the limit price is used, or the
            // stop price when the limit is null, e.g. a stop order with StopPrice 101.5 is checked
            // against 101.5.
            InteractiveBrokersTwsClient.ValidateBracketPrices(contract, TradeSide, Protection.StopLoss, Protection.TakeProfit, OrderType != ProtoOAOrderType.Market ? (decimal?)(LimitPrice ?? StopPrice) : null);
            using var lease = await Client.session.AcquireGateAsync(CancelToken).ConfigureAwait(false);
            // The semaphore is static and keyed by cacheFilePath, so every client instance sharing
            // that path is serialized here, not only this one.
            var gate = InteractiveBrokersTwsClient.symbolGates.GetOrAdd(Client.cacheFilePath, static _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(CancelToken).ConfigureAwait(false);
            try
            {
                var clientSession = new ClientSession { Session = this };
                Client.RaiseMutationIndeterminate(SymbolId);
                await Client.GetOpenDealIdsAsync(CancelToken).ConfigureAwait(false);
                Client.RaiseMutationIndeterminate(SymbolId);
                // Only the first position that MatchesPosition accepts is checked; a matching
                // position on the opposite side aborts the order rather than netting against it.
                var position = (await Client.GetPositionsAsync(CancelToken).ConfigureAwait(false)).FirstOrDefault(MatchesPosition);
                if (position is not null && position.TradeData.TradeSide != TradeSide) throw new InvalidOperationException(Resources.Messages.Rg());
                clientSession.Side = TradeSide == ProtoOATradeSide.Buy ? Resources.Messages.dH() : Resources.Messages.eA();
                // Any cancelled order id that the session matches as an open order blocks
                // placement.
                if (Client.cancelledOrderIds.Keys.Any(clientSession.IsMatchingOpenOrder)) throw new InvalidOperationException(Resources.Messages.qo());
                int orderId = Client.session.NextOrderId();
                // Both protective orders get this same group value, and a fresh GUID is made for
                // each call.
                var ocaGroup = Resources.Messages.pr() + Guid.NewGuid().ToString(Resources.Messages.K());
                var entryAction = TradeSide == ProtoOATradeSide.Buy ? Resources.Messages.eA() : Resources.Messages.dH();
                var exitAction = TradeSide == ProtoOATradeSide.Buy ? Resources.Messages.dH() : Resources.Messages.eA();
                var orders = new List<OrderRecord>
                {
                    new OrderRecord(orderId, SymbolId, Resources.Messages.IB() + Guid.NewGuid().ToString(Resources.Messages.K()), Label, Comment, OrderType, InteractiveBrokersTwsClient.Now, true, DateTime.UtcNow.Ticks, Resources.Messages.hm(), LimitPrice, StopPrice, entryAction, amount, false, orderId, 0, Resources.Messages.Ib(), Resources.Messages.cl(), false, false, null, false)
                };
                // Children are added take-profit first, then stop-loss; both use the entry id as
                // parent and the opposite action.
                if (Protection.TakeProfit.HasValue)
                    orders.Add(Client.CreatePendingOrder(orderId, orderId, SymbolId, exitAction, amount, Resources.Messages.CV(), (double)Protection.TakeProfit.Value, ocaGroup, Label, Comment, false));
                if (Protection.StopLoss.HasValue)
                    orders.Add(Client.CreatePendingOrder(orderId, orderId, SymbolId, exitAction, amount, Resources.Messages.CU(), (double)Protection.StopLoss.Value, ocaGroup, Label, Comment, false));
                // Only the last record is marked to transmit: with both children that is the
                // stop-loss at index 2, with one child that child, and with none the entry itself.
                orders[^1] = orders[^1] with { Transmit = true };
                // The link for the entry id is written before any protection id is added to it.
                Client.orderLinkStore.UpsertLink(orderId, SymbolId, (int)TradeSide, Label, Comment);
                foreach (var order in orders)
                {
                    // Records are keyed by Id, so an existing pending record with the same id is
                    // replaced.
                    Client.pendingOrders[order.Id] = order;
                    var role = order.Role;
                    if (role == Resources.Messages.CU() || role == Resources.Messages.CV())
                        Client.orderLinkStore.AddProtectionOrderId(orderId, SymbolId, (int)TradeSide, order.Id, Label, Comment);
                }
                Client.SaveState();
                continuation();
                return await Client.RunProtectionAmendAsync(contract, orders, CancelToken).ConfigureAwait(false);
            }
            finally
            {
                // The session lease is released by its using scope when the method exits, after
                // this semaphore has been released.
                gate.Release();
            }
        }
    }
}
