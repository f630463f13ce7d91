/*
 * Opens the market-data and account streaming sockets by exchanging JSON handshake messages over
 * an IWebSocketConnection. FetchJsonElementsAsync waits for an opening message, sends the API key
 * and secret, subscribes to the client's symbol lists and checks that the server confirmed exactly
 * those lists. PlaceOrderAsync sends the same credentials, checks the returned authorization
 * status, sends a second request and requires a single named stream in the reply. Any unexpected
 * reply ends either method with a WebSocketProtocolException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Orders;
using WebSocketErrors;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerLatestQuoteSource, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerProtectionResizePolicy, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerCapabilityGate, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe
    {
        /// <summary>
        /// Returns null when there are no symbols to subscribe to. Otherwise it returns the other
        /// JSON messages that arrived while it waited for the subscription reply, so the caller can
        /// still process them.
        /// </summary>
        private async Task<List<JsonElement>?> FetchJsonElementsAsync(IWebSocketConnection socket, CancellationToken cancellationToken)
        {
            using CancellationTokenSource authCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout applies only to the reads, which use authCancellation.Token. The sends
            // use the caller's token alone.
            authCancellation.CancelAfter(AuthTimeout);

            string[] symbols = GetAllSymbolNames();
            string[] ownedSymbols = GetOwnedSymbolNames();
            // With both lists empty the method returns before reading or sending anything, so the
            // socket is left unauthenticated.
            if (symbols.Length == 0 && ownedSymbols.Length == 0)
                return null;

            // The credentials are sent only after a first matching message arrives from the
            // server.
            await WaitForJsonMessageAsync(socket, IsMatchingJson, authCancellation.Token, null).ConfigureAwait(false);
            await socket.SendAsync(JsonSerializer.Serialize(new { action = Resources.Messages.jA(), key = apiConfiguration.ApiKey, secret = apiConfiguration.ApiSecret }), cancellationToken).ConfigureAwait(false);
            await WaitForJsonMessageAsync(socket, MatchesTypeAndStatus, authCancellation.Token, null).ConfigureAwait(false);

            await socket.SendAsync(SerializeRequest(Resources.Messages.ja(), symbols, ownedSymbols), cancellationToken).ConfigureAwait(false);
            var messages = new List<JsonElement>();
            // The messages list is passed in here so that messages arriving before the
            // subscription reply are collected rather than dropped.
            JsonElement subscription = await WaitForJsonMessageAsync(socket, MatchesType, authCancellation.Token, messages).ConfigureAwait(false);

            // The confirmed subscriptions are applied before they are checked, so this state is
            // already updated when the check below throws.
            ApplySubscriptions(subscription, new MarketDataBatch(symbols, ownedSymbols, Array.Empty<string>()));
            HashSet<string> confirmedSymbols = GetOptionalStringSet(subscription, Resources.Messages.am());
            HashSet<string> confirmedOwnedSymbols = GetOptionalStringSet(subscription, Resources.Messages.aN());
            HashSet<string> confirmedExtraSymbols = GetOptionalStringSet(subscription, Resources.Messages.dj());
            // The confirmed sets are sorted with ordinal order and compared with the requested
            // arrays, list by list. The third list must come back empty, because nothing was
            // requested for it.
            if (!AllArraysMatchIgnoreCase(
                    symbols,
                    confirmedSymbols.Order(StringComparer.Ordinal).ToArray(),
                    ownedSymbols,
                    confirmedOwnedSymbols.Order(StringComparer.Ordinal).ToArray(),
                    Array.Empty<string>(),
                    confirmedExtraSymbols.Order(StringComparer.Ordinal).ToArray()))
                throw new WebSocketProtocolException(Resources.Messages.jB());

            return messages;
        }

        private async Task PlaceOrderAsync(IWebSocketConnection socket, ClientSession session, CancellationToken cancellationToken)
        {
            await socket.SendAsync(JsonSerializer.Serialize(new { action = Resources.Messages.jA(), key = apiConfiguration.ApiKey, secret = apiConfiguration.ApiSecret }), cancellationToken).ConfigureAwait(false);

            using CancellationTokenSource authCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout starts after the credentials are sent, so it covers only the two awaited
            // replies.
            authCancellation.CancelAfter(AuthTimeout);

            JsonElement authorization = await AwaitStreamReplyAsync(socket, Resources.Messages.jb(), session, authCancellation.Token).ConfigureAwait(false);
            string status = GetRequiredMessageString(GetRequiredElement(authorization, Resources.Messages.dt(), Resources.Messages.jC()), Resources.Messages.y(), Resources.Messages.jC());
            // The status must equal the expected value exactly, including case. Otherwise the
            // received status is placed inside the exception message.
            if (!string.Equals(status, Resources.Messages.jc(), StringComparison.Ordinal))
                throw new WebSocketProtocolException(Resources.Messages.jD() + status + Resources.Messages.I());

            // This request is sent only after authorization succeeds. Its reply is read below
            // under the same timeout.
            await socket.SendAsync(Resources.Messages.jd(), cancellationToken).ConfigureAwait(false);

            JsonElement listening = await AwaitStreamReplyAsync(socket, Resources.Messages.jE(), session, authCancellation.Token).ConfigureAwait(false);
            List<string> streams = GetStringList(GetRequiredElement(listening, Resources.Messages.dt(), Resources.Messages.je()), Resources.Messages.jF());
            // The reply must list exactly one stream, and it must be the expected one. An empty
            // list, extra streams or a different name all throw.
            if (streams.Count != 1 || !string.Equals(streams[0], Resources.Messages.jf(), StringComparison.Ordinal))
                throw new WebSocketProtocolException(Resources.Messages.jG());
        }
    }
}
