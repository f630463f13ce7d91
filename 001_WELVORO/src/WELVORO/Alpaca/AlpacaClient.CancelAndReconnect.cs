/*
 * Cancels the broker order linked to a position and reconnects or first authenticates the client's
 * stream. CancelOrderAsync looks up the broker order id for the position and registers a waiter
 * before sending the cancel request. It then waits for the order update and turns the resolved
 * snapshot into an execution event. ReconnectAsync holds orderGate for its whole body, so it never
 * overlaps other work that takes the same gate.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long positionId, CancellationToken cancellationToken = default)
    {
        var alpacaOrderId = GetAlpacaOrderId(positionId, false);
        // A blank or missing order id yields an error event, and no cancel request is sent.
        if (string.IsNullOrWhiteSpace(alpacaOrderId))
        {
            return CreateOrderErrorEvent(positionId, Resources.Messages.jg());
        }

        // The waiter is registered before the request goes out, so an update that arrives during
        // the send still has a waiter. The using declaration disposes the waiter on every exit,
        // including cancellation and exceptions.
        using var waiter = RegisterOrderWaiter(positionId);
        await SendCancelRequestAsync(alpacaOrderId, cancellationToken, null).ConfigureAwait(false);
        var order = await WaitForOrderUpdateAsync(waiter, Resources.Messages.jH(), Resources.Messages.jh(), cancellationToken).ConfigureAwait(false);
        var snapshot = ResolveOrderSnapshot(order, out _, false);
        return ToExecutionEvent(snapshot, null, default(ProtectionLevels));
    }

    private async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        ValidateCredentials();
        // isDisposed is checked a second time after the wait, because the client can be disposed
        // while this call is queued on the gate.
        await orderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);
            // An already authenticated stream skips the account check. It reruns the receive loop
            // and RunAsync, and refreshes only when market data subscriptions exist.
            if (isStreamAuthenticated)
            {
                await RunReceiveLoopAsync(cancellationToken).ConfigureAwait(false);
                await RunAsync(cancellationToken).ConfigureAwait(false);

                if (HasMarketDataSubscriptions)
                {
                    await RefreshAsync(cancellationToken).ConfigureAwait(false);
                }

                return;
            }

            using var document = await GetJsonAsync(Resources.Messages.jJ(), null, cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new AlpacaApiException(Resources.Messages.jj());
            var status = GetRequiredString(root, Resources.Messages.y(), Resources.Messages.jK());
            // The status comparison ignores case. A null status is replaced by fallback text in
            // the exception message.
            if (!string.Equals(status, Resources.Messages.jk(), StringComparison.OrdinalIgnoreCase)) throw new AlpacaApiException(string.Concat(Resources.Messages.jL(), status ?? Resources.Messages.jl(), Resources.Messages.dy()));
            var tradingBlocked = RequireBooleanProperty(root, Resources.Messages.jM());
            var accountBlocked = RequireBooleanProperty(root, Resources.Messages.jm());
            var transfersBlocked = RequireBooleanProperty(root, Resources.Messages.jN());
            // Any single blocked flag aborts the call, and the message reports all three values.
            if (tradingBlocked || accountBlocked || transfersBlocked)
            {
                throw new AlpacaApiException($"{Resources.Messages.jn()}{tradingBlocked}{Resources.Messages.jO()}{accountBlocked}{Resources.Messages.jo()}{transfersBlocked}{Resources.Messages.dy()}");
            }

            ObjectDisposedException.ThrowIf(isDisposed, this);
            await RunReceiveLoopAsync(cancellationToken).ConfigureAwait(false);

            // Both flags are set only after every check and the receive loop call succeed. A throw
            // leaves them unchanged, and the finally block still releases the gate.
            isStreamAuthenticated = true;
            isConnected = true;
        }
        finally
        {
            orderGate.Release();
        }
    }
}
