/*
 * Reads JSON frames from a WebSocket connection and sorts each element by its type string.
 * AwaitStreamReplyAsync waits for the single reply element whose type equals the given symbol,
 * handing update-typed elements that arrive meanwhile to the ClientSession. RefreshAccountAsync
 * accepts only update-typed elements and feeds each one to HandleExecutionReport until cancelled.
 * Both methods validate, parse and enumerate frames in the same order, and both raise an exception
 * on an error element or an unexpected type.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;
using WebSocketErrors;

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
    /// <summary>
    /// The method has no timeout of its own, so it ends only by returning a reply or by throwing,
    /// including on cancellation or a close frame.
    /// </summary>
    private static async Task<JsonElement> AwaitStreamReplyAsync(IWebSocketConnection source, string symbol, ClientSession sink, CancellationToken cancellationToken)
    {
        while (true)
        {
            var message = await source.AcceptAsync(cancellationToken).ConfigureAwait(false);
            ValidateCloseMessage(message, Resources.Messages.Lq());
            // The document is disposed at the end of each loop pass, so nothing read from it may
            // outlive the pass unless it is cloned.
            using var document = ParseJsonDocument(message.Payload, Resources.Messages.LR());
            JsonElement? response = null;
            foreach (JsonElement element in EnumerateElements(document.RootElement, Resources.Messages.LR()))
            {
                // When this returns true, the out error text becomes the exception message and the
                // wait ends.
                if (TryReadSuccessPayload(element, out string error))
                {
                    throw new WebSocketProtocolException(error);
                }
                String type = GetOptionalMessageString(element, Resources.Messages.Lr());
                if (string.Equals(type, Resources.Messages.jf(), StringComparison.Ordinal))
                {
                    // Updates that arrive before the reply go to the sink and are not dropped.
                    sink.AddUpdate(GetRequiredElement(element, Resources.Messages.dt(), Resources.Messages.ce()));
                    continue;
                }
                if (!string.Equals(type, symbol, StringComparison.Ordinal))
                {
                    throw new WebSocketProtocolException(Resources.Messages.LT() + (type ?? Resources.Messages.jl()) + Resources.Messages.I());
                }
                // Only one reply element is accepted per frame. A second one throws rather than
                // replacing the first.
                if (response.HasValue)
                {
                    throw new WebSocketProtocolException(Resources.Messages.LS() + symbol + Resources.Messages.Ls());
                }
                // Clone keeps the element valid after the document is disposed.
                response = element.Clone();
            }
            // A frame holding only updates leaves response empty, so the loop reads the next
            // frame. Elements that follow the reply in the same frame are still handled before the
            // method returns.
            if (response.HasValue)
            {
                return response.Value;
            }
        }
    }

    private async Task RefreshAccountAsync(IWebSocketConnection source, CancellationToken cancellationToken)
    {
        // Cancellation is checked between frames, and AcceptAsync receives the same token.
        while (!cancellationToken.IsCancellationRequested)
        {
            var message = await source.AcceptAsync(cancellationToken).ConfigureAwait(false);
            ValidateCloseMessage(message, Resources.Messages.Lq());
            using var document = ParseJsonDocument(message.Payload, Resources.Messages.LR());
            foreach (JsonElement element in EnumerateElements(document.RootElement, Resources.Messages.LR()))
            {
                if (TryReadSuccessPayload(element, out string error))
                {
                    throw new WebSocketException(error);
                }
                String type = GetOptionalMessageString(element, Resources.Messages.Lr());
                // Here every element must be an update. Any other type stops the loop with an
                // exception.
                if (!string.Equals(type, Resources.Messages.jf(), StringComparison.Ordinal))
                {
                    throw new WebSocketException(string.Concat(Resources.Messages.Lt(), type ?? Resources.Messages.jl(), Resources.Messages.I()));
                }
                var update = GetRequiredElement(element, Resources.Messages.dt(), Resources.Messages.ce());
                // Reports are handled one at a time, in the order they appear in the frame.
                HandleExecutionReport(update);
            }
        }
    }
}
