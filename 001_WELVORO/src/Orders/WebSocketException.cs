namespace Orders;

/// <summary>Base exception type for WebSocket client errors.</summary>
internal class WebSocketException : System.Exception
{
    /// <param name="message">Error description.</param>
    public WebSocketException(string message) : base(message) { }
    /// <inheritdoc/>
    public WebSocketException(string message, System.Exception innerException) : base(message, innerException) { }
}
