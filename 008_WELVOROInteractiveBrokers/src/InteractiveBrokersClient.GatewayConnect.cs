/*
 * Gets a gateway session and keeps order and connection state in step.
 * GetPythonGatewaySessionAsync warms up the session, then posts a request and builds session info
 * from the stored cookie header, or from a token in the response when no cookie header exists.
 * AmendVolumeAsync saves an ownership record with its native order id, then updates the in-memory
 * maps and the link store. ConnectAsync works under connectLock and checks the stream flags before
 * and after taking it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        /// <summary>
        /// The warm-up runs before the connect request. The result is null when neither a cookie
        /// header nor a token is available.
        /// </summary>
        public async Task<InteractiveBrokersGatewaySessionInfo> GetPythonGatewaySessionAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            await WarmUpSessionAsync(cancellationToken).ConfigureAwait(false);
            return await ConnectGatewayAsync(false, cancellationToken).ConfigureAwait(false);
        }

        private async Task<InteractiveBrokersGatewaySessionInfo> ConnectGatewayAsync(bool forceRefresh, CancellationToken cancellationToken)
        {
            // The parsed response is disposed when the method returns, so values must be read from
            // it before then.
            using var document = await SendOptionsRequestAsync(HttpMethod.Post, Resources.Messages.Mq(), null, cancellationToken, forceRefresh, false, null);
            // The token is read from either of two keys and may be null.
            var token = ReadOptionalString(document.RootElement, new[] { Resources.Messages.MR(), Resources.Messages.Mr() });
            var cookieHeader = BuildCookieHeader();
            // A cookie header built from stored cookies wins, and the token is used only when that
            // header is blank.
            if (string.IsNullOrWhiteSpace(cookieHeader) && !string.IsNullOrWhiteSpace(token))
            {
                cookieHeader = string.Concat(Resources.Messages.MS(), token.Trim());
            }

            return string.IsNullOrWhiteSpace(cookieHeader)
                ? null
                : new InteractiveBrokersGatewaySessionInfo(cookieHeader, configuration.CsrfToken, token, DateTime.UtcNow);
        }

        private async Task AmendVolumeAsync(Trading.OrderOwnership request, long orderId)
        {
            // The copy clears Unresolved and sets NativeOrderId, and the original request is left
            // unchanged.
            var pendingOrder = request with { Unresolved = false, NativeOrderId = orderId };

            // The record is saved before any map is touched, so a failed save leaves memory
            // unchanged. CancellationToken.None keeps the save from being cancelled.
            await ownershipStore.SaveAsync(pendingOrder, CancellationToken.None).ConfigureAwait(false);
            positionsByKey[pendingOrder.ClientOrderId] = pendingOrder;
            RegisterClientOrderId(orderId, pendingOrder.ClientOrderId);
            orderCache[orderId] = ToProtectedOrder(pendingOrder);
            orderLabelsById[orderId] = pendingOrder.TimeInForce;

            // Closing orders record their close conid and follow-up. Other orders upsert a link
            // with side, label and comment.
            if (request.IsClosingOrder)
            {
                orderLinkStore.SetCloseConid(orderId, request.SymbolId);
                orderLinkStore.AssignFollowUp(request.ClientOrderId, orderId);
            }
            else
            {
                orderLinkStore.UpsertLink(orderId, request.SymbolId, request.Side, request.Label, request.Comment);
            }

            // In-flight entries are removed by both client id and native id once the links exist.
            orderLinkStore.RemoveInFlight(request.ClientOrderId);
            orderLinkStore.RemoveInFlightByNativeOrderId(orderId);
        }

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            IsDisposed = true;
            if (StreamsStarted && !ReconnectPending)
            {
                await StopAsync(cancellationToken);
                return;
            }

            await connectLock.WaitAsync(cancellationToken);
            try
            {
                ThrowIfDisposed();
                // The check is repeated because the flags may change while waiting for the lock.
                if (StreamsStarted && !ReconnectPending)
                {
                    await StopAsync(cancellationToken);
                    return;
                }

                // This remembers whether a reconnect was pending before both flags are reset.
                var wasConnected = ReconnectPending;
                StreamsStarted = false;
                ReconnectPending = false;
                await WaitForReadyAsync(cancellationToken, true, false);
                // Instrument caches are cleared only after a reconnect, so conids are looked up
                // again.
                if (wasConnected)
                {
                    instrumentsByConid.Clear();
                    conidByCacheKey.Clear();
                }

                StreamsStarted = true;
                await StopAsync(cancellationToken);
            }
            finally
            {
                // The lock is released in finally, so a cancellation or exception cannot leave it
                // held.
                connectLock.Release();
            }
        }
    }
}
