/*
 * A sealed Orders.WebSocketException subtype that only carries an error message.
 */
namespace WebSocketErrors;

internal sealed class WebSocketProtocolException : global::Orders.WebSocketException
{
    /// <param name="message">Error description.</param>
    public WebSocketProtocolException(string message) : base(message) { }
}
