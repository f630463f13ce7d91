namespace WELVORO.Api.Models;

/// <summary>Sends the order that a stale quote holds back on a monitored account's symbol.</summary>
public sealed class LiveStaleQuoteOverrideSendRequest
{
    public long? OrderId { get; init; }
    public string? Reason { get; init; }
}
