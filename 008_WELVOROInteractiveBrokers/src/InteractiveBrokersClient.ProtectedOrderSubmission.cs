/*
 * Submits an entry order together with optional stop-loss and take-profit child orders as one
 * request, then records how the broker linked them. ExecuteAsync first runs every local and
 * contract check, then holds the client's RequestGate for the whole send-and-record phase so that
 * order, position and link-store reads and writes are not interleaved with other gated requests. A
 * CompletionFilter carries the client order id, the chosen parent id and the completion flag
 * between the send, the error handling and the link parsing. Failures are sorted into not sent,
 * rejected or indeterminate, and the in-flight record in orderLinkStore is kept or removed to
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
    : WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
      WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
      WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
      WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate
{
    private sealed partial class ProtectedOrderSubmission
    {
        internal async Task<ProtoOAExecutionEvent> ExecuteAsync(Action onComplete)
        {
            // The filter is shared state for this one submission: ExpectedKey is set before
            // sending, ExpectedId after parsing, and IsCompleted decides how a failed send is
            // classified.
            var filter = new CompletionFilter();
            filter.OnComplete = onComplete;
            Broker.ThrowIfDisposed();
            if (Broker.configuration.CryptoOnly)
                throw new NotSupportedException(Resources.Messages.qN());
            EntryProtection.EnsureValid();
            if (EntryProtection.Kind != BrokerEntryProtectionKind.AbsolutePrices)
                throw new NotSupportedException(Resources.Messages.qn());
            TradeSideToCode(Side);
            if (OrderType != ProtoOAOrderType.Market)
                ValidateOrderPrices(OrderType, LimitPrice, StopPrice);

            // Everything after this point needs a live connection and the contract details; checks
            // that need neither have already run.
            await Broker.ConnectAsync(CancelToken).ConfigureAwait(false);
            PositionSnapshot contract = await Broker.GetContractAsync(Conid, CancelToken).ConfigureAwait(false);
            Broker.EnsureSupported(contract);
            ValidateAssetClass(contract);
            if (contract.AssetClass == AssetClass.Crypto)
                throw new NotSupportedException(Resources.Messages.qN());
            MarketClock.EnsureTradingAllowed(EnableExtendedHours, contract.SecType, contract.Currency, contract.Symbol, Broker.ExtendedHoursClock());
            long volume = ValidateVolume(Volume, contract);
            string orderTypeCode = OrderTypeToCode(OrderType, LimitPrice, StopPrice);
            ValidateOrderType(volume, contract, orderTypeCode);
            ValidatePriceIncrement(contract, LimitPrice, StopPrice);
            // The reference price is the limit price if set, else the stop price; for a market
            // order both are null, so no entry price is passed.
            Broker.ValidateProtectionLevels(
                contract,
                Side,
                (double?)EntryProtection.StopLoss,
                (double?)EntryProtection.TakeProfit,
                LimitPrice ?? StopPrice);

            // Released only in the finally at the end, so every throw below, including the
            // deliberate ones, frees the gate.
            await Broker.RequestGate.WaitAsync(CancelToken).ConfigureAwait(false);
            try
            {
                // Pending orders for this contract are flushed before reading open orders and
                // positions, so the checks below see current state.
                await Broker.FlushOrdersAsync(CancelToken, Conid).ConfigureAwait(false);
                IReadOnlyList<ProtoOAOrder> openOrders = await Broker.GetOpenOrdersAsync(CancelToken).ConfigureAwait(false);
                IReadOnlyList<ProtoOAPosition> positions = await Broker.GetPositionsAsync(CancelToken).ConfigureAwait(false);
                // SingleOrDefault throws if more than one position matches, rather than picking
                // one.
                ProtoOAPosition? position = positions.SingleOrDefault(MatchesPositionId);
                // An existing position on the opposite side blocks a new protected entry; a
                // same-side position or none is allowed.
                if (position?.TradeData != null && position.TradeData.TradeSide != Side)
                    throw new InvalidOperationException(Resources.Messages.qO());
                // Any open order this client owns that is not a protective order also blocks
                // submission.
                if (openOrders.Any(IsOwnedNonProtectiveOrder))
                    throw new InvalidOperationException(Resources.Messages.qo());

                filter.ExpectedKey = CreateClientOrderId(Label);
                decimal quantity = FromProviderPrice(volume, contract);
                // The in-flight record is written before sending so an interrupted or ambiguous
                // submission leaves a trace under the client order id; it is removed only when the
                // outcome is known.
                Broker.orderLinkStore.UpsertInFlight(filter.ExpectedKey, Conid, Resources.Messages.hm(), null);
                // While IsCompleted stays false, any failure in the send is handled as not sent.
                filter.IsCompleted = false;
                string timeInForce = ResolveOrderTimeInForce(contract, orderTypeCode, null);
                // Both children close the entry, so they use the opposite side and the same
                // quantity.
                ProtoOATradeSide protectionSide = OppositeTradeSide(Side);
                var entryPayload = new Dictionary<string, object>
                {
                    [Resources.Messages.dF()] = Broker.AccountCode,
                    [Resources.Messages.DG()] = Conid,
                    [Resources.Messages.fK()] = orderTypeCode,
                    [Resources.Messages.dG()] = TradeSideToCode(Side),
                    [Resources.Messages.dl()] = quantity,
                    [Resources.Messages.MN()] = timeInForce,
                    [Resources.Messages.Fi()] = filter.ExpectedKey,
                };
                if (LimitPrice.HasValue)
                    entryPayload[Resources.Messages.Dl()] = LimitPrice.Value;
                if (StopPrice.HasValue)
                {
                    // When the entry uses the same order-type code as the stop-loss child, the
                    // stop price goes into the field otherwise used for the limit price,
                    // overwriting a limit price set just above.
                    if (orderTypeCode == Resources.Messages.Cu())
                        entryPayload[Resources.Messages.Dl()] = StopPrice.Value;
                    else
                        entryPayload[Resources.Messages.Dn()] = StopPrice.Value;
                }

                var payloads = new List<Dictionary<string, object>> { entryPayload };
                var orderLinks = new List<(long, long?, string)>();
                // Each child points back to the entry through its client order id, and uses a
                // fixed time-in-force instead of the entry's resolved one.
                if (EntryProtection.StopLoss.HasValue)
                {
                    payloads.Add(new Dictionary<string, object>
                    {
                        [Resources.Messages.dF()] = Broker.AccountCode,
                        [Resources.Messages.DG()] = Conid,
                        [Resources.Messages.fK()] = Resources.Messages.Cu(),
                        [Resources.Messages.dG()] = TradeSideToCode(protectionSide),
                        [Resources.Messages.dl()] = quantity,
                        [Resources.Messages.Dl()] = (double)EntryProtection.StopLoss.Value,
                        [Resources.Messages.MN()] = Resources.Messages.Oc(),
                        [Resources.Messages.fT()] = filter.ExpectedKey,
                    });
                }
                if (EntryProtection.TakeProfit.HasValue)
                {
                    payloads.Add(new Dictionary<string, object>
                    {
                        [Resources.Messages.dF()] = Broker.AccountCode,
                        [Resources.Messages.DG()] = Conid,
                        [Resources.Messages.fK()] = Resources.Messages.Cv(),
                        [Resources.Messages.dG()] = TradeSideToCode(protectionSide),
                        [Resources.Messages.dl()] = quantity,
                        [Resources.Messages.Dl()] = (double)EntryProtection.TakeProfit.Value,
                        [Resources.Messages.MN()] = Resources.Messages.Oc(),
                        [Resources.Messages.fT()] = filter.ExpectedKey,
                    });
                }

                // All payloads go out in one request, entry first, then stop-loss, then
                // take-profit, whichever are present.
                try
                {
                    using JsonDocument document = await Broker.SendRequestAsync(
                        Resources.Messages.MO() + Uri.EscapeDataString(Broker.AccountCode) + Resources.Messages.Od(),
                        new Dictionary<string, object> { [Resources.Messages.fj()] = payloads.ToArray() },
                        CancelToken,
                        filter.Complete).ConfigureAwait(false);
                    // When no links come back, the response is still handed to the execution
                    // handler before throwing; that throw lands in the catch below and, since it
                    // is not an API exception, ends as indeterminate when IsCompleted is set.
                    orderLinks = ParseOrderLinks(document.RootElement);
                    if (orderLinks.Count == 0)
                    {
                        await Broker.HandleExecutionEventAsync(document.RootElement, CancelToken).ConfigureAwait(false);
                        throw new InvalidDataException(Resources.Messages.qP());
                    }
                }
                catch (Exception exception)
                {
                    // Order of checks matters: not-completed failures and rejections remove the
                    // in-flight record, while anything unclassified keeps it and becomes a
                    // mutation-indeterminate exception keyed by the client order id.
                    if (!filter.IsCompleted)
                    {
                        Broker.orderLinkStore.RemoveInFlight(filter.ExpectedKey);
                        LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
                        throw;
                    }
                    if (exception is LiveBrokerMutationIndeterminateException)
                        throw;
                    // Not-sent and rejection classification applies only when no links were
                    // parsed; once links exist, the outcome is treated as indeterminate.
                    if (orderLinks.Count == 0 && exception is InteractiveBrokersApiException apiException)
                    {
                        if (IsNotSentException(apiException))
                        {
                            Broker.orderLinkStore.RemoveInFlight(filter.ExpectedKey);
                            LiveBrokerExceptionData.MarkSubmissionNotSent(apiException);
                            throw;
                        }
                        if (LiveBrokerExceptionData.IsSubmissionRejected(apiException) || IsRefusalException(apiException))
                        {
                            Broker.orderLinkStore.RemoveInFlight(filter.ExpectedKey);
                            LiveBrokerExceptionData.MarkSubmissionRejected(apiException);
                            throw;
                        }
                    }
                    throw CreateMutationIndeterminateException(filter.ExpectedKey, exception);
                }

                (long, long?, string) parentLink = orderLinks.FirstOrDefault(filter.MatchesKey);
                // Parent choice: the link matching the client order id, else the first link
                // passing the cached flag predicate, else the first link. orderLinks[0] exists
                // here because an empty list always ends in a throw above.
                if (parentLink.Item1 <= 0)
                {
                    (long, long?, string) fallbackLink = orderLinks.FirstOrDefault(DelegateCache.Instance.GetFlag);
                    parentLink = fallbackLink.Item1 > 0 ? fallbackLink : orderLinks[0];
                }
                filter.ExpectedId = parentLink.Item1;
                Broker.orderLinkStore.UpsertLink(filter.ExpectedId, Conid, (int)Side, Label, Comment);
                Broker.RegisterClientOrderId(filter.ExpectedId, filter.ExpectedKey);
                Broker.orderLabelsById[filter.ExpectedId] = timeInForce;
                // Parent entries are cached with both flags false; child entries below use true
                // for both.
                Broker.orderCache[filter.ExpectedId] = new CachedOrderRequest(
                    Conid, Side, volume, OrderType, Label, Comment, Conid, false, false, null);

                // Child links follow payload order, so the stop-loss child comes first when present.
                int protectionIndex = 0;
                foreach ((long, long?, string) link in orderLinks.Where(filter.DiffersFromId))
                {
                    Broker.orderLinkStore.AddProtectionOrderId(filter.ExpectedId, Conid, (int)Side, link.Item1, Label, Comment);
                    // The stop-loss check short-circuits, so protectionIndex only advances when a
                    // stop-loss exists. With both children, the first gets Stop and the second
                    // Limit; with only a take-profit, it gets Limit.
                    ProtoOAOrderType protectionOrderType =
                        EntryProtection.StopLoss.HasValue && protectionIndex++ == 0
                            ? ProtoOAOrderType.Stop
                            : ProtoOAOrderType.Limit;
                    Broker.orderCache[link.Item1] = new CachedOrderRequest(
                        Conid, protectionSide, volume, protectionOrderType, Label, Comment, Conid, true, true, null);
                }

                // Example: entry plus stop-loss plus take-profit gives 3 payloads and 2 expected
                // children; if only 2 links came back and the store holds 1 protection id, the
                // in-flight record is rewritten with the parent id and the call ends as
                // indeterminate.
                int expectedProtectionCount = payloads.Count - 1;
                if (orderLinks.Count < payloads.Count &&
                    Broker.orderLinkStore.GetProtectionOrderIds(filter.ExpectedId).Length < expectedProtectionCount)
                {
                    Broker.orderLinkStore.UpsertInFlight(filter.ExpectedKey, Conid, Resources.Messages.hm(), filter.ExpectedId);
                    throw new LiveBrokerMutationIndeterminateException(
                        $"{Resources.Messages.qR()}{filter.ExpectedId}{Resources.Messages.qQ()}{orderLinks.Count}{Resources.Messages.qq()}{payloads.Count}{Resources.Messages.qp()}");
                }

                // Reached only when all expected children are accounted for, so the in-flight
                // record is no longer needed.
                Broker.orderLinkStore.RemoveInFlight(filter.ExpectedKey);
                ProtoOAOrder? order = await Broker.GetOrderAsync(filter.ExpectedId, CancelToken).ConfigureAwait(false);
                // If the broker lookup returns nothing, the locally tracked snapshot is used; the
                // order may still be null after this.
                if (order == null)
                    order = Broker.trackedOrders.TryGetValue(filter.ExpectedId, out TrackedOrderSnapshot? trackedOrder) ? trackedOrder.ProtoOrder : null;
                long[] protectionOrderIds = Broker.orderLinkStore.GetProtectionOrderIds(filter.ExpectedId);
                foreach (long protectionOrderId in protectionOrderIds)
                {
                    await Broker.GetOrderAsync(protectionOrderId, CancelToken).ConfigureAwait(false);
                    // Tracked child snapshots that have no positive parent id are rewritten to
                    // point at the entry order.
                    if (Broker.trackedOrders.TryGetValue(protectionOrderId, out TrackedOrderSnapshot? snapshot) && !(snapshot.ParentOrderId > 0))
                        Broker.trackedOrders[protectionOrderId] = snapshot with { ParentOrderId = filter.ExpectedId };
                }
                // Open orders are re-read for the refresh it performs; the returned list is not
                // used.
                await Broker.GetOpenOrdersAsync(CancelToken).ConfigureAwait(false);

                ProtoOAExecutionEvent? executionEvent = null;
                try
                {
                    // A non-market entry that is accepted and unfilled gets a locally built
                    // OrderAccepted event; every other case, including a null order, goes through
                    // SubmitOrderAsync.
                    if (OrderType != ProtoOAOrderType.Market &&
                        order != null &&
                        order.ExecutedVolume <= 0 &&
                        order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                    {
                        executionEvent = BuildExecutionEvent(order, ProtoOAExecutionType.OrderAccepted);
                    }
                    else
                    {
                        executionEvent = await Broker.SubmitOrderAsync(filter.ExpectedId, contract, Side, Label, Comment, CancelToken).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Runs even if building or submitting the event throws. Subscriptions are
                    // added only when ProtectionsEnabled is false: the entry when there is no
                    // event or it is still accepted, and every child order in all cases.
                    if (!Broker.ProtectionsEnabled)
                    {
                        if (executionEvent == null || executionEvent.Order?.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                            Broker.EnsureSubscription(filter.ExpectedId);
                        foreach (long protectionOrderId in protectionOrderIds)
                            Broker.EnsureSubscription(protectionOrderId);
                    }
                }

                return Broker.ProcessExecution(executionEvent);
            }
            finally
            {
                Broker.RequestGate.Release();
            }
        }
    }
}
