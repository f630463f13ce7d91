/*
 * Runs the receive loops for two WebSocket connections, each reading JSON documents until
 * cancellation is requested or the socket leaves the Open state. The market loop settles pending
 * acknowledgements by message id and sends other payloads to HandleStreamMessage. The user loop
 * sends payloads to ProcessMessage. On a receive failure other than OutOfMemoryException, each
 * loop fails its waiting work and raises fault events. Only the market loop starts a reconnect.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource, IDisposable
{
    /// <summary>
    /// A message with an integer id is treated as an acknowledgement and never reaches
    /// HandleStreamMessage. It is skipped if no pending entry matches, and either of two error
    /// properties fails it. On failure, nothing happens if the client is closed or IsStaleSocket
    /// returns false. Otherwise the socket is aborted, lastMessageTicks is bumped, every pending
    /// ack fails, and depth books are reset. ReconnectMarketStreamsAsync is not awaited, so the
    /// loop returns immediately.
    /// </summary>
    private async Task ReceiveMarketMessagesAsync(System.Net.WebSockets.ClientWebSocket socket) { try { while (!cancellationSource.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open) { using var document = await ReceiveJsonAsync(socket, cancellationSource.Token).ConfigureAwait(false); var root = document.RootElement; if (root.TryGetProperty(StringTable.ResourceText323(), out var idElement) && idElement.TryGetInt64(out var id)) { if (!pendingAcks.TryGetValue(id, out var ack)) continue; if (root.TryGetProperty(StringTable.ResourceText347(), out _) || root.TryGetProperty(StringTable.ResourceText348(), out _)) ack.TrySetException(new WELVORO.Binance.BinanceApiException(StringTable.ResourceText349(), 0, 0, null, false, null)); else ack.TrySetResult(true); continue; } if (root.TryGetProperty(StringTable.ResourceText350(), out var data)) { root = data; } HandleStreamMessage(root); } } catch (System.Exception exception) when (!(exception is OutOfMemoryException)) { if (isClosed || !IsStaleSocket(socket)) return; socket.Abort(); System.Threading.Interlocked.Increment(ref lastMessageTicks); logger?.LogWarning(StringTable.ResourceText351(), exception.GetType().Name); foreach (var ack in pendingAcks.Values) ack.TrySetException(new System.IO.IOException(StringTable.ResourceText352())); foreach (var book in depthBooks.Values) book.Reset(); marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault { Code = StringTable.ResourceText353(), Description = StringTable.ResourceText354(), OccurredAtUtc = clock() }); _ = ReconnectMarketStreamsAsync(); } }
    /// <summary>
    /// Failure handling runs only while the failed socket is still marketSocket2, so a replaced
    /// socket's error is ignored. Clearing isStarted and faultRaised lets a later start run again.
    /// Every tracked order fails before the order-error and market-data fault events are raised,
    /// and no reconnect is attempted.
    /// </summary>
    private async Task ReceiveUserMessagesAsync(System.Net.WebSockets.ClientWebSocket socket) { try { while (!cancellationSource.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open) { using var document = await ReceiveJsonAsync(socket, cancellationSource.Token).ConfigureAwait(false); var root = document.RootElement; if (root.TryGetProperty(StringTable.ResourceText355(), out var inner)) root = inner; ProcessMessage(root); } } catch (System.Exception exception) when (!(exception is OutOfMemoryException)) { if (isClosed || socket != marketSocket2) return; isStarted = false; faultRaised = false; logger?.LogWarning(StringTable.ResourceText356(), exception.GetType().Name); foreach (var tracker in ordersByClientId.Values) tracker.Fail(new WELVORO.Binance.BinanceApiException(StringTable.ResourceText357(), 0, 0, null, false, null)); orderErrorEventHandler?.Invoke(this, new ProtoOAOrderErrorEvent { ErrorCode = StringTable.ResourceText108(), Description = StringTable.ResourceText358() }); marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault { Code = StringTable.ResourceText359(), Description = StringTable.ResourceText358(), OccurredAtUtc = clock() }); } }
}
