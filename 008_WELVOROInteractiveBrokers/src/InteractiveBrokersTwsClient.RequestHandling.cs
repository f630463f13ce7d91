/*
 * Routes each incoming TWS message, identified by its code string, to the handler that updates
 * quotes, trade prints, PnL, positions, executions or order state. Market-data-type changes and
 * connection closes clear cached bid and ask under each subscription's lock. Error messages always
 * raise a quote fault first; they may then restart the message pump, mark a pending placement as
 * indeterminate, or resolve a pending ack as a rejection and persist the corrected order record.
 * Any exception thrown while handling a message is logged and fails both the matching session
 * requests and every outstanding execution ack.
 */
using System;
using System.IO;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private void HandleRequest(string code, object?[] args)
    {
        try
        {
            switch (code)
            {
                // Cases are matched with when guards, so they are tested in order and the first
                // guard equal to the code wins; an unmatched code does nothing.
                case var _ when code == IBApi.IncomingMessage.MarketDataType:
                    {
                        if (marketDataStates.TryGetValue(ValueReader.ToInt(args[0]), out var sub))
                            lock (sub) { sub.MarketDataType = ValueReader.ToInt(args[1]); sub.Bid = default; sub.Ask = default; }
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.TickPrice:
                    {
                        HandleSpotUpdate(args);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.TickByTick:
                    {
                        RaiseTradePrintBatch(args);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.PnlSingle:
                    {
                        HandlePositionPnlUpdate(args);
                        break;
                    }
                // Both position message kinds share one handler that receives only the first
                // argument.
                case var _ when code == IBApi.IncomingMessage.Position:
                case var _ when code == IBApi.IncomingMessage.PositionMulti:
                    {
                        HandlePositionUpdate(args[0]);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.ExecDetails:
                    {
                        HandleExecutionDetail(ValueReader.ToInt(args[0]), args[1], args[2]);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.OrderStatus:
                    {
                        ApplyExecutionStatus(args);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.OpenOrder:
                    {
                        // Open orders carry their id in the first argument and pass false;
                        // completed orders below pass true instead.
                        ApplyExecutionReport(args[1], args[2], args[3], ValueReader.ToInt(args[0]), false);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.CompletedOrder:
                    {
                        // The id passed for a completed order is read from the contract's
                        // ContractId member and becomes 0 when that member is null.
                        ApplyExecutionReport(args[0], args[1], args[2], ValueReader.ToInt(ValueReader.ReadMember(args[1], IBApi.ContractField.ContractId) ?? 0), true);
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.ConnectionClosed:
                    {
                        // A closed stream fails every pending ack with an IOException, so awaiting
                        // callers do not wait for acks that cannot arrive.
                        cancelledOrderIds.Clear();
                        foreach (var pending in pendingExecutions.Values)
                            pending.TrySetException(new IOException("IBKR open-order stream closed before an ack arrived."));
                        foreach (var state in marketDataStates.Values)
                            lock (state) { state.Bid = default; state.Ask = default; }
                        break;
                    }
                case var _ when code == IBApi.IncomingMessage.Error:
                    {
                        var (id, errorCode, message) = TwsSession.ParseHeader(args);
                        RaiseQuoteFault(id, errorCode, message);
                        // Error code 1101 restarts the message pump after the quote fault has been
                        // raised.
                        if (errorCode == 1101)
                            RunMessagePumpAsync();
                        // Code 103 is handled this way only when the id has both a pending ack and
                        // a pending order whose mutation is Place.
                        if (errorCode == 103
                            && pendingExecutions.TryGetValue(id, out var duplicate)
                            && pendingOrders.TryGetValue(id, out var duplicateOrder)
                            && duplicateOrder.Mutation == IBApi.Mutation.Place)
                        {
                            // The ack fails with an indeterminate-outcome exception rather than a
                            // rejection; the break skips the rejection path, so the pending order
                            // record is left unchanged.
                            duplicate.TrySetException(new LiveBrokerMutationIndeterminateException(string.Concat("IBKR order mutation outcome is indeterminate: ", message, ".")));
                            orderErrorEventHandler?.Invoke(this, new ProtoOAOrderErrorEvent
                            {
                                OrderId = id,
                                ErrorCode = "IBKR103",
                                Description = message,
                            });
                            break;
                        }
                        // Errors with no pending ack for this id, or that IsSupportedContract does
                        // not accept, stop after the quote fault.
                        if (!pendingExecutions.TryGetValue(id, out var pendingAck) || !IsSupportedContract(errorCode, message))
                            break;
                        if (pendingOrders.TryGetValue(id, out var order))
                        {
                            // For a Modify, the limit and stop are taken from the tracked broker
                            // order, so the record keeps the prices still live at the broker; when
                            // no broker order is tracked, the existing expectations stay.
                            var tracked = order.Mutation == IBApi.Mutation.Modify && brokerOrdersById.TryGetValue(id, out var brokerOrder) ? brokerOrder : null;
                            // Unresolved is cleared in every case, but Rejected is set only for a
                            // Place; a failed modify leaves the order itself standing.
                            pendingOrders[id] = order with
                            {
                                Unresolved = false,
                                ExpectedLimit = tracked != null ? tracked.Limit : order.ExpectedLimit,
                                ExpectedStop = tracked != null ? tracked.Stop : order.ExpectedStop,
                                Updated = DateTime.UtcNow.Ticks,
                                Rejected = order.Mutation == IBApi.Mutation.Place,
                            };
                            // The in-flight link is removed before SaveState, so the persisted
                            // state no longer lists this order id as in flight.
                            orderLinkStore.RemoveInFlightByNativeOrderId(id);
                            SaveState();
                        }
                        var rejected = new ProtoOAExecutionEvent
                        {
                            ExecutionType = ProtoOAExecutionType.OrderRejected,
                            ErrorCode = $"IBKR{errorCode}: {message}",
                        };
                        // The ack completes normally with an OrderRejected event carrying the code
                        // and message, so the awaiting caller receives a result rather than an
                        // exception.
                        pendingAck.TrySetResult(rejected);
                        orderErrorEventHandler?.Invoke(this, new ProtoOAOrderErrorEvent
                        {
                            OrderId = id,
                            ErrorCode = $"IBKR{errorCode}",
                            Description = message,
                        });
                        break;
                    }
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, WellKnownProviderMessages.HandleMessageFailedCode, code);
            // One failing message fails the session requests matched by code and arguments, and it
            // also fails every pending execution ack, not only the one tied to this message.
            session.FailMatchingRequests(code, args, ex);
            foreach (var pending in pendingExecutions.Values)
                pending.TrySetException(ex);
        }
    }
}
