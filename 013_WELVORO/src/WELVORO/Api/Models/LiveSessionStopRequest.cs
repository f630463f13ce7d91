namespace WELVORO.Api.Models;

/// <summary>The optional body of a live session stop: the reason noted in the log.</summary>
public sealed class LiveSessionStopRequest
{
    public string? Reason { get; init; }
}
