/*
 * Runs one relay client's connection. It registers the client in two shared dictionaries, then
 * reads text messages in a loop and checks each one. Each valid request starts as a background
 * task that is not awaited, so several requests from one client can run at once. An empty,
 * unparsable or invalid message aborts the connection, as does a new request arriving while 128
 * are still in flight. However the loop ends, the linked token is cancelled, outstanding request
 * tasks are awaited, the client is disconnected and then removed from both dictionaries.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

/// <summary>Relays WebSocket requests to the active broker and returns responses to the caller.</summary>
public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>Registers a relay client session and processes its requests until the connection closes.</summary>
    public async Task RunSessionAsync(BrokerRelayClientSession client, CancellationToken ct)
    {
        await LogRelayEventAsync("relay_client_connected", "Debug", "[services] Relay client connecting.", client.ConnectionId, null, null, null, null, null, null, null, null, null);
        connectedClientIds[client.ConnectionId] = 0;
        clients[client.ConnectionId] = client;
        // A linked source lets the finally block cancel in-flight requests even when the caller's
        // token is never cancelled.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pendingTasks = new ConcurrentDictionary<Task, byte>();
        // The session reads the in-flight request count on demand through this delegate, so it
        // always sees the current size of the set.
        client.PendingRequestCountProvider = () => pendingTasks.Count;
        try
        {
            try
            {
                while (!connectionCts.Token.IsCancellationRequested && client.IsOpen)
                {
                    string? message = await client.ReceiveTextAsync(connectionCts.Token);
                    // Null, empty or whitespace text counts as a protocol violation and ends the
                    // session.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        logger.LogWarning("Relay client {ConnectionId} sent an empty message; aborting connection.", client.ConnectionId);
                        client.Abort();
                        break;
                    }
                    LiveBrokerWsRequest? incomingRequest;
                    try
                    {
                        incomingRequest = LiveBrokerJson.Deserialize<LiveBrokerWsRequest>(message);
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning(exception, "Relay client {ConnectionId} sent a message that could not be parsed.", client.ConnectionId);
                        // The raw message is sanitized and cut to 2000 characters before it is
                        // written to the event log.
                        await LogRelayEventAsync("relay_request_rejected", "Warning", "[services] Relay request could not be parsed.", client.ConnectionId, null, null, null, null, null, exception.Message, null, null, Truncate(SanitizeForLog(message), 2000));
                        client.Abort();
                        break;
                    }
                    // A request needs the exact request type, compared ordinally and so
                    // case-sensitively, plus a non-blank RequestId and Operation.
                    if (incomingRequest == null
                        || !string.Equals(incomingRequest.Type, LiveBrokerMessageTypes.Request, StringComparison.Ordinal)
                        || string.IsNullOrWhiteSpace(incomingRequest.RequestId)
                        || string.IsNullOrWhiteSpace(incomingRequest.Operation))
                    {
                        logger.LogWarning("Relay client {ConnectionId} sent an invalid request.", client.ConnectionId);
                        await LogRelayEventAsync("relay_request_rejected", "Warning", "[services] Relay request rejected: type, request id and operation are required.", client.ConnectionId, null, null, null, null, null, null, null, null, null);
                        client.Abort();
                        break;
                    }
                    // This is checked before the new request starts. With 128 tasks already
                    // pending, the next request aborts the connection instead of waiting.
                    if (pendingTasks.Count >= 128)
                    {
                        logger.LogWarning("Relay client {ConnectionId} reached the pending request limit {Limit}.", client.ConnectionId, 128);
                        client.Abort();
                        break;
                    }
                    // The request is not awaited, so the loop keeps receiving while it runs.
                    Task request = ProcessRelayRequestAsync(client, incomingRequest, connectionCts.Token);
                    pendingTasks.TryAdd(request, 0);
                    // The task is added before the continuation is attached, so removal always
                    // follows the add even if the task has already finished.
                    // CancellationToken.None makes sure removal still runs after the connection
                    // token is cancelled.
                    _ = request.ContinueWith(completed => pendingTasks.TryRemove(completed, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (WebSocketException exception)
            {
                logger.LogInformation(exception, "Relay client {ConnectionId} disconnected.", client.ConnectionId);
            }
            catch (Exception exception)
            {
                // Besides general failures, this also catches OperationCanceledException that was
                // not caused by the caller's token.
                logger.LogWarning(exception, "Relay loop for {ConnectionId} failed.", client.ConnectionId);
            }
        }
        finally
        {
            // Cancelling first lets pending requests see cancellation, so the wait below can
            // finish.
            connectionCts.Cancel();
            try
            {
                try
                {
                    // Keys are copied into an array because completed tasks remove themselves from
                    // the set concurrently.
                    Task[] pending = pendingTasks.Keys.ToArray();
                    if (pending.Length > 0)
                    {
                        try
                        {
                            await Task.WhenAll(pending);
                        }
                        catch (Exception exception)
                        {
                            logger.LogWarning(exception, "Pending relay requests for {ConnectionId} ended with an error.", client.ConnectionId);
                        }
                    }
                    // Disconnection waits until requests have settled, and uses
                    // CancellationToken.None so the cancelled connection token cannot cut it
                    // short.
                    await DisconnectClientAsync(client, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Disconnecting relay client {ConnectionId} failed.", client.ConnectionId);
                }
            }
            finally
            {
                // Because this is in a finally block, the client always leaves both registries and
                // the disconnect event is logged, even if disconnecting throws.
                connectedClientIds.TryRemove(client.ConnectionId, out _);
                clients.TryRemove(client.ConnectionId, out _);
                await LogRelayEventAsync("relay_client_disconnected", "Debug", "[services] Relay client disconnected.", client.ConnectionId, null, null, null, null, null, null, null, null, null);
            }
        }
    }
}
