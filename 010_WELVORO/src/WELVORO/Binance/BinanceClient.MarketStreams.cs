/*
 * Opens a market-data websocket for each group number that lacks an open one, and subscribes it to
 * the symbols mapped to that group. Symbols are first assigned to groups; each reconnected socket
 * is stored in marketSocket for group 0 or in shardSockets otherwise, then gets a receive loop and
 * a subscribe command.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task ConnectMarketStreamsAsync(CancellationToken cancellationToken)
    {
        foreach (var symbol in marketSubscriptions.Keys)
        {
            AssignShard(symbol);
        }

        // Group 0 is always included, so the main socket connects even when no symbol maps to it;
        // values {2,1,2} give groups 0, 1, 2.
        var groups = clientOrderIds.Values.Append(0).Distinct().Order().ToArray();
        foreach (var group in groups)
        {
            // Only groups whose socket is not open are reconnected, so repeated calls keep live
            // connections.
            if (GetShardSocket(group)?.State == WebSocketState.Open)
                continue;

            GetShardSocket(group)?.Dispose();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationSource.Token);
            // The 15-second limit applies to creating and connecting the socket. It is linked to
            // the caller's token and the client's own cancellation source.
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            var connector = MarketSocketConnector;
            var socket = connector == null ? CreateSocket() : await connector(connectCts.Token).ConfigureAwait(false);
            try
            {
                await socket.ConnectAsync(new Uri(apiConfiguration.ResolveWebSocketUrl()), connectCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // On a failed connect, the new socket is disposed and the exception rethrown, so
                // later groups are not attempted in this call.
                socket.Dispose();
                throw;
            }

            if (group != 0)
                shardSockets[group] = socket;
            else
                marketSocket = socket;

            // The receive loop is started but not awaited, so it runs alongside the subscription
            // below.
            _ = ReceiveMarketMessagesAsync(socket);
            var symbols = this.clientOrderIds.Where(w => this.clientOrderIds[w.Key] == group).Select(s => s.Key).ToArray();
            if (symbols.Length > 0)
                await SendCommandAsync(Resources.StringTable.ResourceText262(), symbols, cancellationToken, socket).ConfigureAwait(false);
        }
    }
}
