/*
 * Submits one order to the TWS session for the owning client, with the order's inputs held in
 * fields and run through ExecuteAsync. It connects, loads account currency and contract details,
 * and validates the contract, side and prices. For crypto-only market buys, it replaces the market
 * order with a marketable limit priced from the last bar close. Under the session gate and a
 * semaphore keyed by the owner's cache file path, it checks held volume for exits and crypto
 * sells, records and links the pending order, saves state, and sends the request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    private sealed partial class ExecutionResultHolder
    {
        internal InteractiveBrokersTwsClient owner;
        internal CancellationToken cancellationToken;
        internal long symbolId;
        internal ProtoOATradeSide tradeSide;
        internal ProtoOAOrderType orderType;
        /// <summary>
        /// ExecuteAsync can overwrite this with the derived crypto buy limit, so both the pending
        /// record and the payload carry that price.
        /// </summary>
        internal double? limitPrice;
        internal double? stopPrice;
        internal bool? outsideRegularHours;
        internal string timeInForce;
        internal bool isExit;
        internal string label;
        internal string comment;
        /// <summary>
        /// Raw order volume; it is normalized against the contract into the decimal quantity that
        /// is sent, while the exit check compares this raw value with the held position volume.
        /// </summary>
        internal long volume;

        internal async Task<ProtoOAExecutionEvent> ExecuteAsync(Action onSubmitted)
        {
            // The factory carries this holder and, once it is set, the contract, so its
            // BuildArguments can build the bar request arguments later.
            var arguments = new ArgumentFactory { ResultHolder = this };

            // Connection and account currency are awaited before the contract lookup, so a failure
            // in either stops the order before any state changes.
            await owner.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await owner.GetAccountCurrencyAsync(cancellationToken).ConfigureAwait(false);

            arguments.Contract = await owner.RequestContractDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
            ContractDetails contract = arguments.Contract;

            owner.ValidateSecurityType(contract);
            EnsureNotExpired(contract);

            // For one security type the owner is initialized before the order continues; another
            // type is refused outright below.
            if (contract.SecurityType == Resources.Messages.EI())
            {
                await owner.InitializeAsync(cancellationToken).ConfigureAwait(false);
            }

            if (contract.SecurityType == Resources.Messages.Df())
            {
                throw new NotSupportedException(Resources.Messages.RB());
            }

            // Only Buy and Sell pass; any other enum value throws before any pricing or state
            // work.
            if (tradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
            {
                throw new ArgumentException(Resources.Messages.Rb(), Resources.Messages.dG());
            }

            decimal quantity = NormalizeQuantity(contract, volume);

            ValidateOrderPrices(contract, orderType, limitPrice, stopPrice);
            // This result does not block the order; it is stored on the record and passed into the
            // payload.
            bool tradingAllowed = MarketClock.IsTradingAllowed(
                outsideRegularHours,
                contract.SecurityType,
                contract.Currency,
                contract.Name,
                orderType == ProtoOAOrderType.Limit,
                owner.ExtendedHoursClock());

            // In crypto-only mode the time in force comes from the crypto rules, given the market
            // flag, and is upper-cased. Otherwise a fixed resource value is used and the
            // timeInForce field is ignored.
            string resolvedTimeInForce = owner.configuration.CryptoOnly
                ? InteractiveBrokersCryptoRules.ResolveTimeInForce(orderType == ProtoOAOrderType.Market, timeInForce).ToUpperInvariant()
                : Resources.Messages.da();

            if (owner.configuration.CryptoOnly && orderType is not (ProtoOAOrderType.Market or ProtoOAOrderType.Limit))
            {
                throw new NotSupportedException(Resources.Messages.RC());
            }

            ProtoOAOrderType effectiveOrderType = orderType;
            // Crypto-only market buys become limit orders priced from the requested bars. For
            // example, if the last close is 100, the limit comes from MarketableBuyLimit with the
            // contract increment resolved at 100.
            if (owner.configuration.CryptoOnly && orderType == ProtoOAOrderType.Market && tradeSide == ProtoOATradeSide.Buy)
            {
                IReadOnlyList<object[]> bars = await owner.session.RequestAsync(
                    Resources.Messages.KN(),
                    new Func<int, object[]>(arguments.BuildArguments),
                    Resources.Messages.hi(),
                    Resources.Messages.iG(),
                    cancellationToken,
                    Resources.Messages.HS(),
                    false,
                    null,
                    60,
                    null,
                    true).ConfigureAwait(false);

                // Rows shorter than five columns or with a null in column 4 are skipped, and
                // LastOrDefault yields null when none remain, which throws below along with a
                // non-positive close.
                decimal? lastClose = bars
                    .Where(row => row.Length > 4 && row[4] is not null)
                    .Select(row => (decimal?)Convert.ToDecimal(row[4], CultureInfo.InvariantCulture))
                    .LastOrDefault();

                if (lastClose is not decimal close || close <= 0m)
                {
                    throw new InvalidDataException(Resources.Messages.Rc());
                }

                limitPrice = (double)InteractiveBrokersCryptoRules.MarketableBuyLimit(close, contract.Price.ResolveIncrement(close));
                // Only the payload uses the effective type; the pending record keeps the caller's
                // orderType.
                effectiveOrderType = ProtoOAOrderType.Limit;
            }

            using IDisposable lease = await owner.session.AcquireGateAsync(cancellationToken).ConfigureAwait(false);

            // Every order sharing the owner's cache file path waits here in turn; the finally
            // block releases the semaphore even if the send fails.
            SemaphoreSlim gate = symbolGates.GetOrAdd(owner.cacheFilePath, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                owner.RaiseMutationIndeterminate(symbolId);
                await owner.GetOpenDealIdsAsync(cancellationToken).ConfigureAwait(false);
                owner.RaiseMutationIndeterminate(symbolId);

                // Exits and crypto-only sells must not exceed what is held, so the opposite side's
                // position is looked up. With no match the held volume is 0: selling 5 against a
                // held buy of 3, or any positive volume with none, throws.
                if (isExit || (owner.configuration.CryptoOnly && tradeSide == ProtoOATradeSide.Sell))
                {
                    var lookup = new PositionLookup { Arguments = arguments };
                    IReadOnlyList<ProtoOAPosition> positions = await owner.GetPositionsAsync(cancellationToken).ConfigureAwait(false);
                    lookup.TradeSide = tradeSide == ProtoOATradeSide.Sell ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;

                    long heldVolume = positions.FirstOrDefault(lookup.MatchesSide)?.TradeData.Volume ?? 0L;
                    if (volume > heldVolume)
                    {
                        throw new InvalidOperationException(Resources.Messages.RD());
                    }
                }

                // The order id keys the pending record, the link and the request; the client order
                // id is a prefix plus a new GUID.
                int orderId = owner.session.NextOrderId();
                string clientOrderId = Resources.Messages.IB() + Guid.NewGuid().ToString(Resources.Messages.K());
                string action = tradeSide == ProtoOATradeSide.Buy ? Resources.Messages.eA() : Resources.Messages.dH();

                var record = new OrderRecord(
                    orderId,
                    symbolId,
                    clientOrderId,
                    label,
                    comment,
                    orderType,
                    Now,
                    true,
                    DateTime.UtcNow.Ticks,
                    Resources.Messages.hm(),
                    limitPrice,
                    stopPrice,
                    action,
                    quantity,
                    false,
                    isExit ? 0 : orderId,
                    0,
                    isExit ? Resources.Messages.ET() : Resources.Messages.Ib(),
                    Resources.Messages.cl(),
                    true,
                    isExit,
                    null,
                    tradingAllowed);

                owner.pendingOrders[orderId] = record;
                // Exits are tracked in flight by client order id, while entries are linked by
                // order id with the side cast to int, the label and the comment.
                if (isExit)
                {
                    owner.orderLinkStore.UpsertInFlight(clientOrderId, symbolId, Resources.Messages.hm(), orderId);
                }
                else
                {
                    owner.orderLinkStore.UpsertLink(orderId, symbolId, (int)tradeSide, label, comment);
                }

                // State is saved after the pending record and link are written and before the
                // request is sent.
                owner.SaveState();

                TwsObject payload = owner.BuildOrderPayload(orderId, clientOrderId, action, quantity, effectiveOrderType, limitPrice, stopPrice, resolvedTimeInForce, tradingAllowed);
                // The callback runs after the payload is built and before the send is awaited,
                // while both gates are still held.
                onSubmitted();

                // Returns the execution event from the send for this order id; the session lease
                // is disposed when the method ends.
                return await owner.SendRequestAsync(
                    orderId,
                    Resources.Messages.Kn(),
                    new object[] { orderId, contract.Request, payload },
                    cancellationToken,
                    null).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
