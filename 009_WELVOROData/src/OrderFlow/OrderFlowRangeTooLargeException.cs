namespace WELVORO.Data.OrderFlow;

/// <summary>
/// Thrown when a requested range exceeds WELVORO's maximum materialisation window (plan §5 /
/// §13). Callers should narrow the range or lower the detail level; WELVORO never silently
/// truncates a request.
/// </summary>
public sealed class OrderFlowRangeTooLargeException : Exception
{
    /// <summary>
    /// Only a message is carried, with no inner exception.
    /// </summary>
    public OrderFlowRangeTooLargeException(string message) : base(message) { }
}
