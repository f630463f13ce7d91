/*
 * Fetches a single order by id and forces the client's streaming connection to re-establish.
 * ForceReconnectAsync clears the authenticated flag, then resubscribes, monitors the connection
 * and runs the receive loop before marking the stream authenticated again.
 * ForceReconnectMarketDataAsync skips the authentication handling and the receive loop, and sets
 * isConnected instead. Both refresh and run market data only when subscriptions exist.
 */
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private async Task<OrderSnapshot?> LoadOrderAsync(string orderId, System.Threading.CancellationToken cancellationToken)
    {
        var request = new SendRequestDraft { Query = orderId };
        // A null, empty or whitespace id returns null before any request is sent.
        if (string.IsNullOrWhiteSpace(request.Query))
            return null;
        var response = await SendWithRetryAsync(request.BuildSearchRequest, cancellationToken).ConfigureAwait(false);
        // A failed response yields null instead of throwing.
        if (!response.IsSuccess)
            return null;
        // An empty payload is swapped for a resource message so the parser always gets input.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.Cb() : response.Payload);
        return ParseOrder(document.RootElement, null, null, true);
    }

    public async Task ForceReconnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // Remembers whether the stream was authenticated, so the state reset below happens only
        // after an authenticated session.
        var wasAuthenticated = isStreamAuthenticated;
        isStreamAuthenticated = false;
        EnsureMarketDataSubscribed();
        await ResubscribeAsync().ConfigureAwait(false);
        await MonitorConnectionAsync().ConfigureAwait(false);
        if (wasAuthenticated)
            ResetState(new System.Net.WebSockets.WebSocketException(Resources.Messages.jw()));
        await RunReceiveLoopAsync(cancellationToken).ConfigureAwait(false);
        // Set only after the receive loop returns; if it throws, the flag stays false.
        isStreamAuthenticated = true;
        if (HasMarketDataSubscriptions)
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            await RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ForceReconnectMarketDataAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        EnsureMarketDataSubscribed();
        await ResubscribeAsync().ConfigureAwait(false);
        isConnected = true;
        // With no market data subscriptions, refresh and run are skipped.
        if (HasMarketDataSubscriptions)
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            await RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
