using System;

namespace Orders;

/// <summary>Thrown when an operation is invalid for the connection's current state.</summary>
internal sealed class WebSocketStateException : InvalidOperationException
{
    /// <param name="message">Description of the invalid state.</param>
    public WebSocketStateException(string message) : base(message) { }
}
