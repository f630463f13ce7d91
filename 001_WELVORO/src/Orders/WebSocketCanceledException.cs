/*
 * Wraps a receive cancellation under a fixed message, keeping the original exception and token.
 */
namespace Orders;

internal sealed class WebSocketCanceledException : System.OperationCanceledException
{
    public WebSocketCanceledException(System.OperationCanceledException inner, System.Threading.CancellationToken token) : base("WebSocket receive was cancelled.", inner, token)
    {
    }
}
