/*
 * Tells registered callbacks when a realtime client connects or leaves; HandleAsync calls
 * NotifyClientHandlers on connect and again from its finally block on leave.
 */
namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    private readonly List<Action<Guid, bool>> _clientHandlers = new();

    /// <summary>Calls the handler with a client's id each time a realtime client connects (true) or leaves (false).</summary>
    public void RegisterClientHandler(Action<Guid, bool> handler)
    {
        lock (_clientHandlers)
            _clientHandlers.Add(handler);
    }

    private void NotifyClientHandlers(Guid clientId, bool connected)
    {
        Action<Guid, bool>[] handlers;
        // Handlers run on a copy taken under the lock, so a handler can register another without
        // changing the list being walked.
        lock (_clientHandlers)
            handlers = _clientHandlers.ToArray();
        foreach (var handler in handlers)
        {
            try
            {
                handler(clientId, connected);
            }
            catch (Exception exception)
            {
                // A failing handler is logged and skipped so the remaining handlers still run.
                logger.LogWarning(exception, "A realtime client handler failed for {SocketId}", clientId);
            }
        }
    }
}
