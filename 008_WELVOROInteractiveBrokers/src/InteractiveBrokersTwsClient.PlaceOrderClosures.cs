/*
 * These nested classes capture the arguments for amending an order and closing a position, so the
 * TWS client can run them later as async steps or predicates. An amend waits on the session gate
 * and then on a shared semaphore keyed by the client's cache file path. It then refreshes open
 * orders, rewrites the pending order record, saves it, and only after that sends the request.
 * ArgumentFactory builds a request argument array from a contract, and PositionLookup uses that
 * factory's result holder to match positions by id and side.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable,
    ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Holds the inputs for one amend. Client, CancelToken and OrderId must be set before
    /// AmendAsync runs, and a null price keeps the order's current value.
    /// </summary>
    private sealed class AmendOrderClosure
    {
        public InteractiveBrokersTwsClient Client = null!;
        public CancellationToken CancelToken;
        public long OrderId;
        public double? LimitPrice;
        public double? StopPrice;

        /// <summary>
        /// Takes two locks in a fixed order: first the session gate, then the per-path semaphore.
        /// The semaphore is released in finally even when validation throws, and the using block
        /// releases the session gate. The result is the execution event returned by
        /// SendRequestAsync.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> AmendAsync(Action onPlaced)
        {
            await Client.ConnectAsync(CancelToken).ConfigureAwait(false);
            using (await Client.session.AcquireGateAsync(CancelToken).ConfigureAwait(false))
            {
                // The dictionary is static, so every client instance that shares a cache file path
                // waits on the same one-slot semaphore.
                var gate = InteractiveBrokersTwsClient.symbolGates.GetOrAdd(Client.cacheFilePath, _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync(CancelToken).ConfigureAwait(false);
                try
                {
                    await Client.GetOpenDealIdsAsync(CancelToken).ConfigureAwait(false);
                    TrackedOrder order = Client.FindOrderById(OrderId);
                    // The order's contract is flagged as indeterminate before any type or price
                    // check. A rejected amend below still leaves this flag raised.
                    Client.RaiseMutationIndeterminate(new long?(order.Conid));
                    ContractDetails details = await Client.RequestContractDetailsAsync(order.Conid, CancelToken).ConfigureAwait(false);
                    var orderType = InteractiveBrokersTwsClient.ParseOrderType(order.Type);
                    string type = order.Type;
                    // Only three order types can be amended. Any other type throws here, before
                    // pendingOrders or the saved state are touched.
                    bool supported = type == Resources.Messages.Cv() || type == Resources.Messages.Cu() || type == Resources.Messages.fL();
                    if (!supported)
                    {
                        throw new InvalidOperationException($"{Resources.Messages.cJ()}{OrderId}{Resources.Messages.Rd()}{order.Type}{Resources.Messages.RE()}");
                    }

                    // A null override keeps the order's current price. For example, no limit
                    // price and a current limit of 101.5 sends 101.5 again.
                    double? limitPrice = LimitPrice ?? order.Limit;
                    double? stopPrice = StopPrice ?? order.Stop;
                    // Validation uses the merged prices, so an override is checked against the
                    // order's other existing price. For example, a new stop of 99 with no limit
                    // override is checked with the current limit.
                    InteractiveBrokersTwsClient.ValidateOrderPrices(details, orderType, limitPrice, stopPrice);

                    // The with copy keeps the stored record's reference and other fields. It marks
                    // the record as unresolved, with the amend marker and the current UTC ticks.
                    OrderRecord updated = Client.pendingOrders[order.NativeId] with
                    {
                        Type = orderType,
                        Quantity = order.Quantity,
                        ExpectedLimit = limitPrice,
                        ExpectedStop = stopPrice,
                        Transmit = true,
                        Unresolved = true,
                        Mutation = Resources.Messages.ho(),
                        Updated = DateTime.UtcNow.Ticks
                    };
                    Client.pendingOrders[order.NativeId] = updated;

                    Client.orderLinkStore.UpsertInFlight(updated.Reference, order.Conid, Resources.Messages.ho(), new long?((long)order.NativeId));
                    // The record is saved as unresolved before the request goes out. If the send
                    // fails, nothing here reverts it.
                    Client.SaveState();
                    TwsObject payload = Client.BuildOrderPayload(updated, orderType, limitPrice, stopPrice, order.Tif);
                    // onPlaced runs after the state is saved and before the send is awaited, so
                    // the caller is notified even when the send then fails.
                    onPlaced();
                    return await Client.SendRequestAsync(order.NativeId, Resources.Messages.Kn(), new object[3] { order.NativeId, details.Request, payload }, CancelToken, null).ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            }
        }
    }

    private sealed class ArgumentFactory
    {
        public ContractDetails Contract = null!;

        public ExecutionResultHolder ResultHolder = null!;

        /// <summary>
        /// Returns six fixed arguments: the given request id, the contract's request object, a
        /// resource string, true, false and null.
        /// </summary>
        internal object[] BuildArguments(int requestId)
        {
            return new object[6]
            {
                requestId,
                Contract.Request,
                Resources.Messages.cl(),
                true,
                false,
                null!
            };
        }
    }

    private sealed class PositionLookup
    {
        public ProtoOATradeSide TradeSide;

        public ArgumentFactory Arguments = null!;

        /// <summary>
        /// True only when the position id equals the holder's symbolId and the trade side equals
        /// TradeSide. Any other id gives false whatever the side.
        /// </summary>
        internal bool MatchesSide(ProtoOAPosition position)
        {
            if (position.PositionId == Arguments.ResultHolder.symbolId)
            {
                return position.TradeData.TradeSide == TradeSide;
            }

            return false;
        }
    }

    private sealed partial class ClosePositionClosure
    {
        public InteractiveBrokersTwsClient Client = null!;

        public CancellationToken CancelToken;

        public long PositionId;

        public long? Volume;

        public ProtoOATradeSide? TradeSide;

        public Func<ProtoOAPosition, bool>? PositionFilter;

        /// <summary>
        /// Matches on id only. Volume and TradeSide play no part here.
        /// </summary>
        internal bool MatchesPosition(ProtoOAPosition position)
        {
            return position.PositionId == PositionId;
        }
    }
}
