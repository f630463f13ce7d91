/*
 * Confirms order ownership records against pending executions and opens the client's connections.
 * SendProtoOrderAsync matches a client order id to a stored ownership record and a pending
 * execution for the same symbol. It saves a resolved copy carrying the native order id, then
 * updates the in-memory maps. SendExecutionEventAsync sends an execution event's order down that
 * path. ConnectAsync holds two locks while it runs the session, the market data step and the web
 * socket connection.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Resources;
using BinanceResources = global::Resources.BinanceResources;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource, IDisposable
{
    private async Task SendProtoOrderAsync(string clientOrderId, ProtoOAOrder order)
    {
        // An unknown client order id throws before anything is read or written.
        if (!streamsByKey.TryGetValue(clientOrderId, out var ownership))
            throw new BinanceApiException(BinanceResources.StringTable.ResourceText258(), 0, 0, null, false, null);

        // The pending execution is found by the order's id and must name the same symbol as the
        // ownership record, or the same error is thrown.
        if (!pendingExecutions.TryGetValue(order.OrderId, out var pending) || pending.Item1 != ownership.Symbol)
            throw new BinanceApiException(BinanceResources.StringTable.ResourceText258(), 0, 0, null, false, null);

        // Changes go to a copy, so if the save throws, the map keeps the old unresolved record.
        var updated = ownership with { Unresolved = false, NativeOrderId = pending.Item2 };

        // Saving happens before either map changes, so a failed save leaves both maps as they
        // were.
        await OrderOwnershipStore.SaveAsync(updated, CancellationToken.None).ConfigureAwait(false);
        streamsByKey[clientOrderId] = updated;
        orderIdsByClientId.TryRemove(clientOrderId, out _);
    }

    private async Task<ProtoOAExecutionEvent> SendExecutionEventAsync(string clientOrderId, ProtoOAExecutionEvent executionEvent)
    {
        // A null Order throws before any lookup; otherwise the event is returned unchanged.
        await SendProtoOrderAsync(
                clientOrderId,
                executionEvent.Order ?? throw new BinanceApiException(BinanceResources.StringTable.ResourceText259(), 0, 0, null, false, null))
            .ConfigureAwait(false);
        return executionEvent;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ValidateCredentials();
        // The locks are taken as subscribeLock then adjustmentLock2 and released in reverse order
        // by the finally blocks.
        await subscribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await adjustmentLock2.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A started client that has not faulted returns at once, while a faulted one
                // reconnects.
                if (isStarted && !faultRaised)
                    return;

                await RunSessionAsync(cancellationToken).ConfigureAwait(false);
                if (!marketStreamsStarted)
                {
                    await ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
                    // The flag is set only after success, so a failed market data step is retried
                    // on the next call.
                    marketStreamsStarted = true;
                }

                await ConnectWebSocketAsync(cancellationToken, true).ConfigureAwait(false);
            }
            finally
            {
                adjustmentLock2.Release();
            }
        }
        finally
        {
            subscribeLock.Release();
        }
    }

    public async Task ConnectMarketDataAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isClosed, this);
        await GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        // This flag is set only after symbols load, and a closed client throws first.
        userStreamReady = true;
    }
}
